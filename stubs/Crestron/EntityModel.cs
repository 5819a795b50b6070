// Stand-in for the home-automation host's driver SDK (entity model): setup values and setup errors.
using System.Collections.Generic;

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    /// <summary>A value the host hands a driver: a string or a boolean.</summary>
    public struct DriverEntityValue
    {
        public string StringValue { get; }
        public bool? BoolValue { get; }

        public DriverEntityValue(string value) { StringValue = value; BoolValue = null; }
        public DriverEntityValue(bool value) { StringValue = null; BoolValue = value; }

        public override string ToString()
        {
            return BoolValue.HasValue ? (BoolValue.Value ? "true" : "false") : StringValue ?? string.Empty;
        }
    }
}

namespace Crestron.DeviceDrivers.EntityModel
{
    /// <summary>The errors a setup step returns: field id to error text.</summary>
    public class ConfigurationItemErrors : Dictionary<string, string>
    {
    }
}
