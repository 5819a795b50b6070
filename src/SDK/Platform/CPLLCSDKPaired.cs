/*
 * Wraps relay devices as the things a host shows. A common base keeps the platform, the device and
 * its labels. A switch drives the relay closed or open. A binary sensor fires only its listed
 * events and keeps named display values, and reports both through the platform. The sensor's
 * settings object keeps boolean settings the host may change, plus saved strings; applySettings
 * passes the host's values into it and then raises onApplied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>A device the platform hands on to the host, with its caption and category.</summary>
    public abstract class CPLLCSDKPairedDevice
    {
        /// <summary>
        /// Used to hand event and display lines to platform.report.
        /// </summary>
        protected readonly CPLLCSDKPlatform platform;
        /// <summary>
        /// Null unless debug is set, so tracing is off by default; setConsole can change it later.
        /// </summary>
        protected Action<string> onConsole;

        protected CPLLCSDKPairedDevice(CPLLCSDKPlatform platform, SOLNOTECRelayDevice device, bool debug, string name, string help, string uxCategory)
        {
            this.platform = platform;
            Device = device;
            Name = name;
            Help = help;
            UxCategory = uxCategory;
            if (debug)
                onConsole = platform.toConsole;
        }

        public SOLNOTECRelayDevice Device { get; }
        public string Name { get; }
        public string Help { get; }
        public string UxCategory { get; }
        public abstract string Kind { get; }

        internal void setConsole(Action<string> console)
        {
            onConsole = console;
        }

        internal static string describe(SOLNOTECBaseDevice device)
        {
            // For example, a relay named Door with ID 5, available and on, reads "Door (5)
            // available on". A device that is not a relay gets no on/off word.
            return string.Format("{0} ({1}) {2}{3}", device.Name, device.ID, device.isAvailable ? "available" : "unavailable",
                device is SOLNOTECRelayDevice relay ? relay.isOn ? " on" : " off" : string.Empty);
        }

        public override string ToString()
        {
            // Puts Kind in front, so a switch reads "switch Door (5) available on".
            return Kind + " " + describe(Device);
        }
    }

    /// <summary>A relay device as an on/off switch: on closes it, off opens it.</summary>
    public class CPLLCSDKPairedSwitch : CPLLCSDKPairedDevice
    {
        public CPLLCSDKPairedSwitch(CPLLCSDKPlatform platform, SOLNOTECRelayDevice device, bool debug, string name, string help, string uxCategory,
            List<string> events, List<KeyValuePair<string, string>> displays, Action<CPLLCSDKPairedSwitch> boot)
            : base(platform, device, debug, name, help, uxCategory)
        {
            // Runs last, after every field is set, so boot sees a complete object.
            boot?.Invoke(this);
        }

        public override string Kind { get { return "switch"; } }

        public void setOn(bool on)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKPairedSwitch.setOn({0}, {1})", Device.Name, on));
            if (on)
                Device.setClose();
            else
                Device.setOpen();
        }
    }

    /// <summary>
    /// A relay device's state as a binary sensor, with the events it fires, the values it displays
    /// and its settings (nd).
    /// </summary>
    public class CPLLCSDKPairedBinarySensor : CPLLCSDKPairedDevice
    {
        public Action<CPLLCSDKPairedBinarySensor> onApplied;
        readonly List<string> events;
        readonly Dictionary<string, string> displays = new Dictionary<string, string>();

        public CPLLCSDKPairedBinarySensor(CPLLCSDKPlatform platform, SOLNOTECRelayDevice sensor, bool debug, string name, string help, string uxCategory,
            string eventsCategory, string displaysCategory, List<string> events, List<KeyValuePair<string, string>> displays, Action<CPLLCSDKPairedBinarySensor> boot)
            : base(platform, sensor, debug, name, help, uxCategory)
        {
            EventsCategory = eventsCategory;
            DisplaysCategory = displaysCategory;
            // The event list is held as given. A null list means no events, and deviceEvent then
            // always returns false.
            this.events = events ?? new List<string>();
            // Later keys win, so a duplicate key keeps its last value.
            foreach (KeyValuePair<string, string> display in displays ?? new List<KeyValuePair<string, string>>())
                this.displays[display.Key] = display.Value;
            boot?.Invoke(this);
        }

        public override string Kind { get { return "motion sensor"; } }
        public SOLNOTECRelayDevice Sensor { get { return Device; } }
        public CPLLCSDKSettings nd { get; } = new CPLLCSDKSettings();
        public string EventsCategory { get; }
        public string DisplaysCategory { get; }
        /// <summary>
        /// Both getters return copies; Displays copies under the same lock that setDisplay takes.
        /// </summary>
        public List<string> Events { get { return events.ToList(); } }
        public Dictionary<string, string> Displays { get { lock (displays) return new Dictionary<string, string>(displays); } }

        /// <summary>Fires one of the sensor's events; false when it has no such event.</summary>
        public bool deviceEvent(string name)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKPairedBinarySensor.deviceEvent({0}, {1})", Sensor.Name, name));
            // Names must match exactly, case included; an unknown name is not reported.
            if (!events.Contains(name))
                return false;
            platform.report(string.Format("event: {0}: {1}", Sensor.Name, name));
            return true;
        }

        public void setDisplay(string name, string value)
        {
            lock (displays)
                displays[name] = value;
            // The report is sent after the lock is released, whether or not the value changed.
            platform.report(string.Format("display: {0}: {1} = {2}", Sensor.Name, name, value));
        }

        /// <summary>The host applies the sensor's settings.</summary>
        public void applySettings(IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke("CPLLCSDKPairedBinarySensor.applySettings: " + Sensor.Name);
            nd.receive(values);
            // Runs after nd has taken the values, so the handler reads the new settings.
            onApplied?.Invoke(this);
        }
    }

    /// <summary>A paired device's settings: those the host shows, and saved values it keeps.</summary>
    public class CPLLCSDKSettings
    {
        readonly object sync = new object();
        /// <summary>
        /// The current value of each boolean setting, starting at its default.
        /// </summary>
        readonly Dictionary<string, bool> booleans = new Dictionary<string, bool>();
        readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        /// <summary>
        /// The ids that the last receive accepted; cleared on each call.
        /// </summary>
        readonly HashSet<string> received = new HashSet<string>();

        /// <summary>Captions of the settings the host shows, by id.</summary>
        public Dictionary<string, string> Captions { get; } = new Dictionary<string, string>();

        public void addBoolean(string id, string caption, string help, bool show, bool defaultValue, bool readOnly)
        {
            lock (sync)
            {
                // A hidden setting still gets a value but no caption, so the host does not show
                // it.
                if (show)
                    Captions[id] = readOnly ? caption + " (read only)" : caption;
                booleans[id] = defaultValue;
            }
        }

        public void addSaved(string id, string defaultValue)
        {
            lock (sync)
                saved[id] = defaultValue;
        }

        internal void receive(IDictionary<string, DriverEntityValue?> values)
        {
            lock (sync)
            {
                received.Clear();
                // Only known ids with a boolean value are taken. For example, a value for an
                // unknown id, or a string value, is skipped and does not count as received.
                foreach (KeyValuePair<string, DriverEntityValue?> value in values.Where(value => booleans.ContainsKey(value.Key) && value.Value?.BoolValue != null))
                {
                    booleans[value.Key] = value.Value.Value.BoolValue.Value;
                    received.Add(value.Key);
                }
            }
        }

        /// <summary>Whether the last settings the host applied held this one.</summary>
        public bool wasReceived(string id)
        {
            lock (sync)
                return received.Contains(id);
        }

        public bool getBool(string id)
        {
            lock (sync)
                return booleans.TryGetValue(id, out bool value) && value;
        }

        public string getSaved(string id, string defaultValue)
        {
            lock (sync)
                return saved.TryGetValue(id, out string value) ? value : defaultValue;
        }

        public void storeSaved(string id, string value, Action done)
        {
            lock (sync)
                saved[id] = value;
            // done runs after the value is stored and the lock is released, so it may read the
            // setting back.
            done?.Invoke();
        }
    }
}
