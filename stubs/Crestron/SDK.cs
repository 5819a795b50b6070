// Stand-in for the home-automation host's driver SDK (Crestron.DeviceDrivers.SDK): the entry point
// the host loads a driver through, and the controller it then drives. Only what the driver calls.
using System;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace Crestron.DeviceDrivers.SDK
{
    /// <summary>What the host hands a driver it creates.</summary>
    public class DriverControllerCreationArgs
    {
        public string DriverName { get; set; } = string.Empty;
    }

    /// <summary>The resources of a driver's implementation, found from the creation arguments.</summary>
    public class DriverImplementationResources
    {
        public string DriverName { get; private set; }
        public Type ImplementationType { get; private set; }

        public static DriverImplementationResources FromCreationArgs(DriverControllerCreationArgs args, Type type)
        {
            return new DriverImplementationResources { DriverName = args?.DriverName ?? string.Empty, ImplementationType = type };
        }
    }

    /// <summary>A driver's controller; the host reaches its setup through ConfigurationController.</summary>
    public abstract class DriverController : IDisposable
    {
        public DataDrivenConfigurationController ConfigurationController { get; protected set; }

        public virtual void Dispose() { }
    }

    /// <summary>The class the host instantiates to create the driver's controller.</summary>
    public abstract class DriverAssemblyEntryPoint
    {
        public abstract DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args);
    }

    /// <summary>Names a driver assembly's entry point class.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class DriverAssemblyEntryPointAttribute : Attribute
    {
        public Type EntryPointType { get; }

        public DriverAssemblyEntryPointAttribute(Type entryPointType)
        {
            EntryPointType = entryPointType;
        }
    }
}
