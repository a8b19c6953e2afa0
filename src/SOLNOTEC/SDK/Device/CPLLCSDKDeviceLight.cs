/*
 * Publishes a light on an extension: a property for each value the light's capabilities allow, and
 * actions that set the value and pass the request to the light. Update pushes the light's current
 * values to the host; only values that changed are told.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceLight : IDisposable
    {
        public const string onlineKey = "online", powerKey = "power", levelKey = "level", kelvinKey = "kelvin", hueKey = "hue", saturationKey = "saturation";
        public const string onAction = "on", offAction = "off", rgbAction = "rgb";

        /// <summary>Every property and action key Link may add.</summary>
        public static readonly string[] PropertyKeys = { onlineKey, powerKey, levelKey, kelvinKey, hueKey, saturationKey };
        public static readonly string[] ActionKeys = { onAction, offAction, levelKey, kelvinKey, hueKey, saturationKey, rgbAction };

        private readonly CPLLCSDKPlatformExtension extension;
        private readonly SOLNOTECLightDevice light;
        private readonly List<Action> updates = new List<Action>();
        private volatile bool disposed;

        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public CPLLCSDKDeviceLight(CPLLCSDKPlatformExtension extension, SOLNOTECLightDevice light)
        {
            this.extension = extension;
            this.light = light;
            extension.Settings.hasUi = true;
        }

        public void Link()
        {
            onConsole?.Invoke("Link " + light.Name);

            lock (updates)
            {
                updates.Clear();

                publish(onlineKey, "Online", () => light.isAvailable);
                publish(powerKey, "Power", () => light.isOn);
                request(onAction, v => light.setOn());
                request(offAction, v => light.setOff());

                // Level, hue and saturation are shown and requested in percent and degrees.
                if (light.isDimmable)
                {
                    publish(levelKey, "Level", () => (long) Math.Round(light.I * 100));
                    request(levelKey, v => { light.I = v / 100; light.setI(); });
                }

                if (light.isCCT)
                {
                    publish(kelvinKey, "Colour temperature", () => (long) light.T);
                    request(kelvinKey, v => { light.T = (int) v; light.setT(); });
                }

                if (light.isColor)
                {
                    publish(hueKey, "Hue", () => (long) Math.Round(light.H * 360));
                    publish(saturationKey, "Saturation", () => (long) Math.Round(light.S * 100));
                    request(hueKey, v => { light.H = v / 360; light.setH(); });
                    request(saturationKey, v => { light.S = v / 100; light.setS(); });
                    // One value 0xRRGGBB.
                    request(rgbAction, v => { long rgb = (long) v; light.R = (int) (rgb >> 16 & 255); light.G = (int) (rgb >> 8 & 255); light.B = (int) (rgb & 255); light.setRGB(); });
                }
            }

            extension.Entity.RaiseDefinitionChangedEvent();
        }

        public void Update()
        {
            lock (updates)
            {
                foreach (Action update in updates)
                    update();
            }
        }

        private void publish<T>(string key, string label, Func<T> read)
        {
            SOLNOTECProperty<T> property = new SOLNOTECProperty<T>(extension, key, null, null, null, null, true, false, false, null, null, null, null, label) { Value = read() };
            extension.Properties[key] = property;
            updates.Add(() =>
            {
                T value = read();
                if (!EqualityComparer<T>.Default.Equals(property.Value, value)) property.Value = value;
            });
        }

        private void request(string key, Action<double> send)
        {
            extension.Actions[key] = value =>
            {
                onConsole?.Invoke("Action " + key + " " + value);
                if (disposed) return;
                try
                {
                    send(Convert.ToDouble(value?.Value ?? 0, CultureInfo.InvariantCulture));
                }
                catch (Exception e)
                {
                    onException?.Invoke("Action " + key, e);
                }
            };
        }

        /// <summary>The light's actions do nothing from here on.</summary>
        public void Dispose()
        {
            disposed = true;
        }
    }
}
