/*
 * The host's part, and no more: creates the Elgato platform as the home-control host would, applies
 * the configuration given on the command line, lists each paired light with its values as they
 * arrive and change, and invokes a light's actions from commands read on standard input.
 *
 *   dotnet run --project example -- [--address 127.0.0.2[:9123][,...]] [--poll 30] [--debug] [--mdns 127.0.0.1]
 *
 * Commands: list | <n> on | off | toggle | identify | level <0-100> | kelvin <K> | hue <0-360>
 *           | saturation <0-100> | rgb <r> <g> <b> | quit
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Elgato.Platform;
using SOLNOTEC.Support;

internal static class Program
{
    private static readonly List<BaseDriverEntity> lights = new List<BaseDriverEntity>();

    private static int Main(string[] args)
    {
        Dictionary<string, DriverEntityValue?> values = new Dictionary<string, DriverEntityValue?>();
        // DNS-SD stays on this machine unless another interface address is given.
        SOLNOTECMdns.InterfaceAddress = "127.0.0.1";
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--address": values["address"] = new DriverEntityValue(args[++i]); break;
                case "--poll": values["pollingSeconds"] = new DriverEntityValue(int.Parse(args[++i])); break;
                case "--debug": values["debug"] = new DriverEntityValue(true); break;
                case "--mdns": SOLNOTECMdns.InterfaceAddress = args[++i]; break;
                default: Console.Error.WriteLine("Unknown option " + args[i]); return 2;
            }
        }

        DriverImplementationResources resources = new DriverImplementationResources() { RegisterDevice = paired };
        using (Platform platform = new Platform(new DriverControllerCreationArgs(), resources))
        {
            foreach (var field in platform.getForm().Fields)
                Console.WriteLine("Setting " + field.Key + " (" + field.Label + ") default '" + field.Default + "'" + (field.Max > 0 ? " from " + field.Min + " to " + field.Max : string.Empty));

            platform.ErrorsReported += errors => print("Errors", errors);
            print("Applied", platform.ApplyConfiguration(DataDrivenConfigurationController.ApplyConfigurationAction.Apply, "link", values));

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                try
                {
                    command(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
                }
                catch (Exception e)
                {
                    Console.WriteLine("Command failed: " + e.Message);
                }
            }
        }
        Console.WriteLine("Platform disposed");
        return 0;
    }

    private static void paired(BaseDriverEntity light)
    {
        int n;
        lock (lights)
        {
            lights.Add(light);
            n = lights.Count;
        }
        Console.WriteLine("Paired light " + n + ": " + describe(light));
        light.ValueChanged += key => Console.WriteLine("Light " + n + ": " + key + " = " + light.GetValues()[key]);
        light.DefinitionChanged += () => Console.WriteLine("Light " + n + " changed: " + describe(light));
    }

    private static string describe(BaseDriverEntity light)
    {
        return string.Join(", ", light.GetValues().Select(v => v.Key + "=" + v.Value)) + " | actions: " + string.Join(" ", light.GetCommands());
    }

    private static void print(string what, ConfigurationItemErrors errors)
    {
        Console.WriteLine(what + ": " + (errors == null || errors.Count == 0 ? "no errors" : string.Join("; ", errors.Select(e => (e.Key == string.Empty ? "" : e.Key + ": ") + e.Value))));
    }

    private static void command(string[] words)
    {
        if (words.Length == 0) return;
        if (words[0] == "list")
        {
            lock (lights)
                for (int i = 0; i < lights.Count; i++) Console.WriteLine("Light " + (i + 1) + ": " + describe(lights[i]));
            return;
        }

        BaseDriverEntity light;
        lock (lights) light = lights[int.Parse(words[0]) - 1];
        DriverEntityValue? value = null;
        if (words[1] == "rgb")
            value = new DriverEntityValue((long.Parse(words[2]) << 16) | (long.Parse(words[3]) << 8) | long.Parse(words[4]));
        else if (words.Length > 2)
            value = new DriverEntityValue(double.Parse(words[2], System.Globalization.CultureInfo.InvariantCulture));
        light.Invoke(words[1], value);
    }
}
