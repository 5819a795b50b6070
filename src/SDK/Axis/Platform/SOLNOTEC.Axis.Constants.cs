/*
 * Marks EntryPoint as the assembly's driver entry, through which the host asks for the controller.
 * The controller is a Platform built from the creation arguments and the resources tied to the
 * Platform type. The rest of this part of Platform holds fixed strings: the setup step name, the
 * ids, captions and defaults of the user properties, and the labels of the camera device's parts.
 */
using Crestron.DeviceDrivers.SDK;

[assembly: DriverAssemblyEntryPoint(typeof(SOLNOTEC.SDK.Axis.Platform.EntryPoint))]

namespace SOLNOTEC.SDK.Axis.Platform
{
    /// <summary>The host loads the driver here.</summary>
    public class EntryPoint : DriverAssemblyEntryPoint
    {
        public override DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args)
        {
            return new Platform(args, DriverImplementationResources.FromCreationArgs(args, typeof(Platform)));
        }
    }

    public partial class Platform
    {
        public const string StepAxis = "Axis";

        /// <summary>
        /// This id is stored with the setup. Its caption says an empty value starts discovery, and
        /// several addresses may be separated by comma, semicolon or space.
        /// </summary>
        public const string AXIS_PROPERTY_COLON_PORTS = "AxisColonPorts";
        public const string AXIS_PROPERTY_AXIS_COLON_PORTS_CAPTION = "Camera addresses (IP or IP:port, separated by comma, semicolon or space; empty to discover)";
        public const string AXIS_PROPERTY_AXIS_COLON_PORTS_DEFAULT_VALUE = "";
        public const string AXIS_PROPERTY_USERNAME = "AxisUsername";
        public const string AXIS_PROPERTY_USERNAME_CAPTION = "Camera username";
        /// <summary>
        /// The default camera login name; the default password is empty.
        /// </summary>
        public const string AXIS_PROPERTY_USERNAME_DEFAULT_VALUE = "root";
        public const string AXIS_PROPERTY_PASSWORD = "AxisPassword";
        public const string AXIS_PROPERTY_PASSWORD_CAPTION = "Camera password";
        public const string AXIS_PROPERTY_PASSWORD_DEFAULT_VALUE = "";
        /// <summary>
        /// The Crestron Home login is separate from the camera login and, per its caption, is used
        /// for auto add.
        /// </summary>
        public const string AXIS_PROPERTY_CREST_HOME_USERNAME = "CrestronHomeUsername";
        public const string AXIS_PROPERTY_CREST_HOME_USERNAME_CAPTION = "Crestron Home username (for auto add)";
        public const string AXIS_PROPERTY_CREST_HOME_USERNAME_DEFAULT_VALUE = "";
        public const string AXIS_PROPERTY_CREST_HOME_PASSWORD = "CrestronHomePassword";
        public const string AXIS_PROPERTY_CREST_HOME_PASSWORD_CAPTION = "Crestron Home password";
        public const string AXIS_PROPERTY_CREST_HOME_PASSWORD_DEFAULT_VALUE = "";

        /// <summary>
        /// The same values as the platform's shared constants, under Axis names.
        /// </summary>
        public const string AXIS_ERROR_IP_ADDRESS = SDK_SOLNOTEC_ERROR_IP_ADDRESS;
        public const string AXIS_ERROR_USERNAME_PASSWORD = SDK_SOLNOTEC_ERROR_USERNAME_PASSWORD;

        public const string AXIS_DEVICE_ON_BUTTON_NAME = "Mute";
        public const string AXIS_DEVICE_ON_BUTTON_HELP = "Mutes the camera through its privacy input";
        public const string AXIS_DEVICE_ON_BUTTON_CATEGORY = "Camera";
        public const string AXIS_DEVICE_MOTION_NAME = "Motion";
        public const string AXIS_DEVICE_MOTION_HELP = "The camera's motion state and events";
        public const string AXIS_DEVICE_MOTION_CATEGORY = "Motion Sensor";
        public const string AXIS_DEVICE_TV_URL_NAME = "Stream";
        public const string AXIS_DEVICE_LIVE_JPG_URL_NAME = "Snapshot";
        public const string AXIS_DEVICE_AUTO_ADD_CAPTION = "Auto add to Crestron Home";
        public const string AXIS_DEVICE_AUTO_ADD_LONG_HELP = "Adds the camera to Crestron Home with its stream and snapshot links";
        /// <summary>
        /// The prefix ends with a space and the suffix begins with one, so each stays apart from
        /// the text it is joined to.
        /// </summary>
        public const string AXIS_DEVICE_AUTO_ADD_NAME_PREFIX = "Axis ";
        public const string AXIS_DEVICE_AUTO_ADD_NAME_SUFFIX = " Camera";
    }
}
