// Stand-in for the home-automation host (a program): loads a driver through its entry point,
// drives its setup page and paired devices from typed commands, and prints what the driver reports.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.SimplSharp;
using SOLNOTEC.SDK.Platform;

namespace StandIn.Home
{
    public class StandInHost : IDisposable
    {
        public const string Commands = "commands: fields, set FIELD [VALUE], validate, execute, devices, on N, off N, autoadd N on|off, debug on|off, quit";
        public Action<string> Print = Console.WriteLine;
        readonly Dictionary<string, string> values = new Dictionary<string, string>();
        DriverController controller;
        CPLLCSDKPlatform platform;
        List<CPLLCIOItem> items = new List<CPLLCIOItem>();

        public DriverController Controller { get { return controller; } }

        /// <summary>Loads the driver assembly and creates its controller through its entry point.</summary>
        public void Load(string assemblyPath)
        {
            Assembly driver = Assembly.LoadFrom(assemblyPath);
            Type entryType = driver.GetCustomAttribute<DriverAssemblyEntryPointAttribute>().EntryPointType;
            DriverAssemblyEntryPoint entry = (DriverAssemblyEntryPoint)Activator.CreateInstance(entryType);
            ErrorLog.Sink = text => Print(text);
            controller = entry.CreateDriverControllerInstance(new DriverControllerCreationArgs { DriverName = driver.GetName().Name });
            platform = controller as CPLLCSDKPlatform;
            if (platform != null)
                platform.onHost = text => Print("driver: " + text);
            if (controller.ConfigurationController?.Definition is CPLLCIOArgs args)
                items = args.Definition.Items;
            foreach (CPLLCIOItem item in items.Where(item => !item.IsLink))
                values[item.Id] = item.Value ?? string.Empty;
            Print("loaded " + controller.GetType().FullName);
        }

        /// <summary>Runs one typed command; false on quit.</summary>
        public bool Command(string line)
        {
            string[] word = (line ?? "quit").Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            string verb = word.Length > 0 ? word[0] : string.Empty;
            int index = word.Length > 1 && int.TryParse(word[1], out int n) ? n : -1;
            switch (verb)
            {
                case "": return true;
                case "quit": return false;
                case "fields":
                    foreach (CPLLCIOItem item in items)
                        Print(item.IsLink ? string.Format("{0} [{1}] {2}", item.Step, item.Caption, item.Default)
                            : string.Format("{0} {1} ({2}) = \"{3}\"", item.Step, item.Id, item.Caption, item.Secret && values[item.Id] != string.Empty ? "********" : values[item.Id]));
                    return true;
                case "set" when word.Length > 1 && values.ContainsKey(word[1]):
                    values[word[1]] = word.Length > 2 ? word[2] : string.Empty;
                    return true;
                case "validate":
                case "execute":
                    apply(verb == "validate" ? DataDrivenConfigurationController.ApplyConfigurationAction.Validate : DataDrivenConfigurationController.ApplyConfigurationAction.Execute);
                    return true;
                case "devices":
                    List<CPLLCSDKPairedDevice> devices = platform.PairedDevices;
                    for (int i = 0; i < devices.Count; i++)
                    {
                        Print(i + ": " + devices[i]);
                        if (devices[i] is CPLLCSDKPairedBinarySensor sensor)
                            Print(string.Format("   events: {0}; displays: {1}; settings: {2}", string.Join(", ", sensor.Events),
                                string.Join(", ", sensor.Displays.Select(display => display.Key + "=" + display.Value)),
                                string.Join(", ", sensor.nd.Captions.Select(caption => caption.Value + "=" + sensor.nd.getBool(caption.Key)))));
                    }
                    return true;
                case "on":
                case "off":
                    if (device(index) is CPLLCSDKPairedSwitch button)
                        button.setOn(verb == "on");
                    else
                        Print("no switch " + index);
                    return true;
                case "autoadd" when word.Length > 2:
                    if (device(index) is CPLLCSDKPairedBinarySensor motion)
                        motion.applySettings(motion.nd.Captions.Keys.ToDictionary(key => key, key => (DriverEntityValue?)new DriverEntityValue(word[2] == "on")));
                    else
                        Print("no sensor " + index);
                    return true;
                case "debug" when word.Length > 1:
                    platform.setDebug(word[1] == "on");
                    return true;
            }
            Print("unknown command: " + line + "; " + Commands);
            return true;
        }

        CPLLCSDKPairedDevice device(int index)
        {
            List<CPLLCSDKPairedDevice> devices = platform.PairedDevices;
            return index >= 0 && index < devices.Count ? devices[index] : null;
        }

        void apply(DataDrivenConfigurationController.ApplyConfigurationAction action)
        {
            string step = items.FirstOrDefault()?.Step ?? string.Empty;
            Dictionary<string, DriverEntityValue?> sent = items.Where(item => !item.IsLink && item.Step == step)
                .ToDictionary(item => item.Id, item => (DriverEntityValue?)new DriverEntityValue(values[item.Id]));
            ConfigurationItemErrors errors = controller.ConfigurationController.ApplyConfigurationItems(action, step, sent);
            if (errors == null || errors.Count == 0)
                Print(action + " " + step + ": no errors");
            else
                foreach (KeyValuePair<string, string> error in errors)
                    Print(string.Format("{0} {1}: setup error on {2}: {3}", action, step, error.Key, error.Value));
        }

        public void Dispose()
        {
            controller?.Dispose();
            Print("driver disposed");
        }
    }
}
