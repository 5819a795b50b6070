// Stand-in for the home-automation host's driver SDK (SDK entity model): the setup controller the
// host calls to validate and execute a setup step.
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public abstract class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction
        {
            Validate,
            Execute
        }

        /// <summary>The driver's description of its setup steps and fields.</summary>
        public object Definition { get; protected set; }

        public abstract ConfigurationItemErrors ApplyConfigurationItems(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);
    }

    [Obsolete("Derive from DataDrivenConfigurationController")]
    public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        readonly Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply;
        readonly Action<string> onStepShown;
        readonly Action onClosed;

        public DelegateDataDrivenConfigurationController(object definition,
            Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply,
            Action<string> onStepShown,
            Action onClosed)
        {
            Definition = definition;
            this.apply = apply;
            this.onStepShown = onStepShown;
            this.onClosed = onClosed;
        }

        public override ConfigurationItemErrors ApplyConfigurationItems(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onStepShown?.Invoke(stepId);
            ConfigurationItemErrors errors = apply(action, stepId, values);
            if (action == ApplyConfigurationAction.Execute && (errors == null || errors.Count == 0))
                onClosed?.Invoke();
            return errors;
        }
    }
}
