/*
 * Connects the installer's configuration to a single SOLNOTECElgato controller. The constructor
 * first declares the address field and the polling setting, then routes the controller's callbacks
 * to this platform's handlers. When a link step is applied and no devices exist yet, the addresses
 * are checked and a background link is started. That link is keyed by the address text and the
 * poll time. Each device the controller reports is then paired as its own Extension.
 */
using System;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.SDK.Platform.Interfaces;
using static SOLNOTEC.SDK.Platform.CommonChecks;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using System.Collections.Generic;
using static SOLNOTEC.Debug.Console;

namespace SOLNOTEC.SDK.Elgato.Platform
{
	public class Platform : CPLLCSDKPlatform
	{
		/// <summary>
		/// The one controller shared by linking, debug output and disposal; Dispose releases it
		/// before the base platform.
		/// </summary>
		private readonly SOLNOTECElgato elgato = new SOLNOTECElgato();

		/// <summary>
		/// The fields must be defined before the subscriptions, and exceptions are reported rather
		/// than thrown, so a failure can leave the platform partly set up.
		/// </summary>
		public Platform(Crestron.DeviceDrivers.EntityModel.DriverControllerCreationArgs args, DriverImplementationResources resources) : base(args, resources, platformDevice, ReferenceAssemblyFile, ReferenceAssemblyName)
		{

			try
			{

				definePlatform();

				defineSubscriptions();

			}
			catch (Exception e)
			{
				onException(ExtendFunctionWithClass("Platform"), e);
			}
		}

		private static SOLNOTECBaseDevice platformDevice = new SOLNOTECBaseDevice
		{
			Name = "Elgato Stream Deck",
			URL = "Elgato Stream Deck"
		};

		public override void Dispose()
		{

			onConsole?.Invoke("Platform:Dispose");

			elgato.Dispose();

			base.Dispose();

		}

		protected override void handleDebug()
		{

			onConsole?.Invoke("Platform:handleDebug");

			base.handleDebug();

			// Passes the current console delegate again after the base call, so the controller
			// logs through the same sink as the platform.
			elgato.setConsole(onConsole);

		}

		private void definePlatform()
		{

			onConsole?.Invoke("Platform:definePlatform");

			beginPlatform(true);

			// Set the configuration for the device discovery

			getForm().addString(linkKey, connectionType.ipAddrList.ToString(), "IP Address if Elgato Plugin", string.Empty, false, false);
			getForm().errorsOn(ReferenceTag.HostAddress, linkKey);
			getForm().addPollingSeconds(30, 30, 3600, pollTimeKey, null);

			endPlatform();

		}

		private void defineSubscriptions()
		{

			onConsole?.Invoke("Platform:defineSubscriptions");

			elgato.onException = onException;

			elgato.onError = onError;

			elgato.onInvalidIP = invalidIPAddress;

			elgato.onAdd = add;

			elgato.onUpdate = onUpdate;

			elgato.onBegin = linkBegun;

			elgato.onEnd = linkEnded;

			elgato.setConsole(onConsole);

		}

		protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue?> values)
		{

			onConsole?.Invoke($"{ExtendFunctionWithClass("Platform")}:{action}:stepId={stepId}");

			try
			{

				// The default step neither saves values nor starts a link.
				if (stepId == "#default")
				{

					// Do nothing for the default step.

					return default;

				}

				// Call the base class to save the new values

				base.ApplyConfigurationItems(action, stepId, values);

				// Start the link in the background.

				if (isLinkStep(action, stepId) && getDevices().Count == 0)
				{

					// Set these again because they are about to change.

					var linkAddress = getForm().getString(linkKey).Trim();

					// A link is only attempted when getDevices() is empty and every address passes the
					// check.
					if (getForm().checkAddresses(linkKey, getDevices(), true))
					{

						// The host address contains a valid IP address or address:port combination

						var ipAddresses = getForm().getAddresses(linkKey);

						var platformPollTime = getForm().getPollingSeconds(null);

						var linkValueKey = $"{linkAddress}:{platformPollTime}";

						if (linkValueKey != linkedKey)
						{

							// current linked value is different from what we would previously, restart the link
							linkInBackground(linkValueKey, () => linkTo(ipAddresses, platformPollTime));

						}

					}

				}

			}
			catch (Exception e)
			{
				onException(ExtendFunctionWithClass("ApplyConfigurationItems"), e);
			}


			// Reached after an exception too, so a result is always returned.
			return handleApplyConfigurationItemsReturn();

		}

		private void linkTo(List<string> elgatoAddresses, int pollTime)
		{

			onConsole?.Invoke($":{ExtendFunctionWithClass("Platform")}:{string.Join(", ", elgatoAddresses)}:{pollTime}");

			try
			{

				// The poll time is set before Link so the new link uses it.
				elgato.pollingSeconds = pollTime;

				elgato.Link(elgatoAddresses);

			}
			catch (Exception e)
			{
				onException(ExtendFunctionWithClass("onLink"), e);
			}

		}

		private void add(SOLNOTECBaseDevice dev)
		{

			onConsole?.Invoke(":" + ExtendFunctionWithClass("Platform") + ":Adding:" + dev.ID + " => " + dev.Name);

			try
			{

				// pairDevice receives a factory; onAdd only ever delivers an ElgatoLight.
				pairDevice(dev, () => new Extension.Extension(this, (ElgatoLight)dev));

			}
			catch (Exception e)
			{
				onException(ExtendFunctionWithClass("add"), e);
			}

		}
	}
}
