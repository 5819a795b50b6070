/*
 * Keeps a driver platform's configuration state and routes its log lines. ApplyConfigurationItems
 * records every applied field in Inputs with a Changed flag. Subclasses flag bad fields into
 * Outputs through invalidOption, and handleApplyConfigurationItemsReturn turns Outputs into the
 * errors handed back, or null when there are none. Console lines travel from onConsole through
 * toConsole and report to onHost, but only after setDebug has turned debug on; errors go to the
 * Crestron ErrorLog through toError. The paired map, locked on itself, records established
 * devices, and a snapshot of it lets handleDebug pass the console delegate to each one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.SimplSharp;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>A field's value as the host last applied it, and whether that apply changed it.</summary>
    public class CPLLCValue
    {
        public string Value { get; set; } = string.Empty;
        /// <summary>
        /// Every apply resets this to false, then sets it to true when that apply brought a new key
        /// or a value that differs from the stored one, so it only ever describes the latest apply.
        /// </summary>
        public bool Changed { get; set; }
    }

    /// <summary>
    /// A driver platform: its setup page, the paired devices it establishes, and what it reports to
    /// the host (onHost).
    /// </summary>
    public class CPLLCSDKPlatform : DriverController
    {
        public const string StepPassword = "Password";
        public const string SDK_SOLNOTEC_BINARY_ONOFF = "SOLNOTEC_OnOff";
        public const string SDK_SOLNOTEC_AUTO_ADD_AUTO_ADD_SAVED = "SOLNOTEC_AutoAddSaved";
        public const string SDK_SOLNOTEC_ERROR_IP_ADDRESS = "Invalid IP address, use IP or IP:port";
        public const string SDK_SOLNOTEC_ERROR_USERNAME_PASSWORD = "Invalid username/password";

        /// <summary>
        /// Null until setDebug(true); every caller uses ?.Invoke, so console lines are dropped
        /// while debug is off.
        /// </summary>
        public Action<string> onConsole;
        public Action<string> onError;
        /// <summary>The host's side: each line the driver reports to it.</summary>
        public Action<string> onHost;
        /// <summary>
        /// A subclass assigns this; invalidIPAddress and invalidUsernamePassword call it without a
        /// null check, while handleDebug skips it when it is null.
        /// </summary>
        protected CPLLCIO ioSetup;
        /// <summary>
        /// Entries persist across applies, so a field missing from a later apply keeps its old
        /// value with Changed false.
        /// </summary>
        protected readonly Dictionary<string, CPLLCValue> Inputs = new Dictionary<string, CPLLCValue>();
        /// <summary>Field to the error shown on it.</summary>
        protected readonly Dictionary<string, string> Outputs = new Dictionary<string, string>();
        readonly Dictionary<SOLNOTECBaseDevice, CPLLCSDKPairedDevice> paired = new Dictionary<SOLNOTECBaseDevice, CPLLCSDKPairedDevice>();
        readonly string name;

        public CPLLCSDKPlatform(DriverControllerCreationArgs args, DriverImplementationResources resources, SOLNOTECBaseDevice definition, string name, string id)
        {
            this.name = name;
            onError = toError;
        }

        protected bool isDebugInProperty { get; private set; }
        protected Dictionary<string, string> inError { get { return Outputs; } }

        /// <summary>The devices handed on to the host, in the order established.</summary>
        public List<CPLLCSDKPairedDevice> PairedDevices { get { lock (paired) return paired.Values.ToList(); } }

        /// <summary>The host's debug property: on makes every part write its console lines.</summary>
        public void setDebug(bool on)
        {
            isDebugInProperty = on;
            onConsole = on ? toConsole : null;
            // This must run after onConsole changes, or ioSetup and the paired devices keep the
            // previous delegate.
            handleDebug();
        }

        protected virtual void handleDebug()
        {
            onConsole?.Invoke(name + ".handleDebug");
            if (ioSetup != null)
                ioSetup.onConsole = onConsole;
            foreach (CPLLCSDKPairedDevice device in PairedDevices)
                device.setConsole(onConsole);
        }

        public void toConsole(string text)
        {
            report(text);
        }

        public void toError(string text)
        {
            ErrorLog.Error(text);
        }

        internal void report(string text)
        {
            onHost?.Invoke(text);
        }

        public void onException(string where, Exception e)
        {
            // Exception.ToString adds the type, message and stack trace, giving lines such as
            // "platform.connect: System.TimeoutException: ...".
            toError(string.Format("{0}.{1}: {2}", name, where, e));
        }

        protected void onUpdate(SOLNOTECBaseDevice device)
        {
            report("updated: " + CPLLCSDKPairedDevice.describe(device));
        }

        protected void onEnd()
        {
            report("setup done");
        }

        /// <summary>Stores the applied values, marks which changed, and clears the errors.</summary>
        protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            // Errors from the previous apply are dropped first, so only fields flagged after this
            // point are reported.
            Outputs.Clear();
            foreach (CPLLCValue input in Inputs.Values)
                input.Changed = false;
            // A null set of values is treated as empty: the flags are reset and the result is
            // null.
            foreach (KeyValuePair<string, DriverEntityValue?> entry in values ?? new Dictionary<string, DriverEntityValue?>())
            {
                string value = entry.Value?.ToString() ?? string.Empty;
                // Example: with 80 stored, applying 80 gives Changed false and applying 443 gives
                // true; a key seen for the first time also gives true.
                Inputs[entry.Key] = new CPLLCValue { Value = value, Changed = !Inputs.TryGetValue(entry.Key, out CPLLCValue old) || old.Value != value };
            }
            // Outputs was just cleared, so this base call returns null; an override that validates
            // after calling it must call handleApplyConfigurationItemsReturn again to report what
            // it flagged.
            return handleApplyConfigurationItemsReturn();
        }

        protected ConfigurationItemErrors handleApplyConfigurationItemsReturn()
        {
            if (Outputs.Count == 0)
                return null;
            ConfigurationItemErrors errors = new ConfigurationItemErrors();
            foreach (KeyValuePair<string, string> error in Outputs)
                errors[error.Key] = error.Value;
            return errors;
        }

        protected void invalidOption(string field, string text)
        {
            onConsole?.Invoke(string.Format("{0}.invalidOption({1}, {2})", name, field, text));
            Outputs[field] = text;
        }

        protected void invalidIPAddress()
        {
            // This goes to ioSetup, not to Outputs, so the ConfigurationItemErrors result does not
            // carry it.
            ioSetup.setError(SDK_SOLNOTEC_ERROR_IP_ADDRESS);
        }

        protected void invalidUsernamePassword()
        {
            ioSetup.setError(SDK_SOLNOTEC_ERROR_USERNAME_PASSWORD);
        }

        protected bool filterPairedDevice(SOLNOTECBaseDevice device)
        {
            lock (paired)
                return paired.ContainsKey(device);
        }

        protected CPLLCSDKPairedDevice pairedDevice(SOLNOTECBaseDevice device)
        {
            lock (paired)
                return paired.TryGetValue(device, out CPLLCSDKPairedDevice found) ? found : null;
        }

        /// <summary>Pairs the device and hands it on to the host.</summary>
        protected void establishPairedDevice(CPLLCSDKPairedDevice pairedDevice, SOLNOTECBaseDevice device, string uxCategory)
        {
            // Establishing a device that is already paired replaces its entry; the report runs
            // outside the lock.
            lock (paired)
                paired[device] = pairedDevice;
            report(string.Format("added: {0} [{1}]", pairedDevice, uxCategory));
        }

        public override void Dispose()
        {
            onConsole?.Invoke(name + ".Dispose");
            base.Dispose();
        }
    }
}
