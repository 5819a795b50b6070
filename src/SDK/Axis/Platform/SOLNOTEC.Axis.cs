/*
 * Drives an Axis camera platform and mirrors each camera's motion as a paired binary sensor that
 * can optionally be added to Crestron Home. Configuration passes through ApplyConfigurationItems,
 * which links the Crestron Home account, validates the camera address list and login, and queues
 * cameraLink on the thread pool. The camera object reports back through deviceAdd, deviceUpdate,
 * cameraEvent and cameraMotion, which keep a cached relay device per camera ID in step with it.
 * When a sensor's auto-add toggle disagrees with its saved code, the Crestron Home add or remove
 * runs on incomingVSQueue. savePending counts the adds in flight, and saveSettings holds each
 * camera's last pushed URL and credential string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.SimplSharp;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.Support;

namespace SOLNOTEC.SDK.Axis.Platform
{
    public partial class Platform : CPLLCSDKPlatform
    {
        /// <summary>
        /// Created in setupDevices and used from the configuration thread, the thread pool and
        /// camera callbacks; Dispose and handleDebug tolerate it being null.
        /// </summary>
        private SOLNOTECAxis axCamera;
        /// <summary>
        /// Set true only when the last validateTCP passed; deviceAdd then calls onEnd, and
        /// ApplyConfigurationItems skips revalidation unless the camera fields changed.
        /// </summary>
        private volatile bool bInitializing;
        /// <summary>
        /// Set first in Dispose so a cameraLink already running on the thread pool returns before
        /// or after its Link call.
        /// </summary>
        private volatile bool bPleaseStop;
        /// <summary>
        /// Serializes axCamera.Link, since two configuration passes can each queue a cameraLink.
        /// </summary>
        private readonly Object Lock = new Object();
        private readonly SOLNOTECCrestronHomeSetup chomeSetup = new SOLNOTECCrestronHomeSetup();
        /// <summary>
        /// Runs the queued Crestron Home add, remove and modify actions one at a time; TryEnqueue
        /// can refuse, and callers treat that as overflow and retry later.
        /// </summary>
        private readonly PCQueue<Action> incomingVSQueue = new PCQueue<Action>("incomingVSQueue", ThreadPriority.Normal, 100);
        /// <summary>
        /// Camera ID to the comma-joined stream URL, snapshot URL, username and password last
        /// pushed to Crestron Home; motionSaveDo compares against it.
        /// </summary>
        private readonly Dictionary<String, String> saveSettings = new Dictionary<string, string>();
        /// <summary>
        /// Camera ID to the number of queued auto-add requests; an entry is removed when its count
        /// reaches zero.
        /// </summary>
        private readonly Dictionary<String, int> savePending = new Dictionary<string, int>();
        /// <summary>
        /// Camera ID to the relay device that represents that camera's motion; lock this dictionary
        /// before any access.
        /// </summary>
        private readonly Dictionary<String, SOLNOTECRelayDevice> motionDevices = new Dictionary<String, SOLNOTECRelayDevice>();
        private static SOLNOTECBaseDevice myDefinition = new SOLNOTECBaseDevice() { Name = "Axis", URL = "https://www.axis.com/products/axis-companion" };

        public Platform(DriverControllerCreationArgs args, DriverImplementationResources resources) : base(args, resources, myDefinition, myDefinition.Name, "SOLNOTEC.SDK.Axis.Platform")
        {
            // Failures are reported through onException so the constructor does not throw;
            // configuration is built before the devices are wired.
            try
            {
                setupConfiguration();
                setupDevices();
            }
            catch (Exception e)
            {
                onException("Platform", e);
            }
        }

        /// <summary>
        /// Stops in order: the stop flag, then the queue, then the cloud link, then the camera,
        /// then the base platform.
        /// </summary>
        public override void Dispose()
        {
            if (onConsole != null)
                onConsole("Axis.Platform.Dispose: Shutting down platform");

            bPleaseStop = true;
            incomingVSQueue.Stop(false);
            incomingVSQueue.Dispose();
            chomeSetup.Dispose();
            axCamera?.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Passes the current console delegate down to the camera, the cloud setup and the queue
        /// after the base class updates it.
        /// </summary>
        protected override void handleDebug()
        {
            if (onConsole != null)
                onConsole("Axis.Platform.handleDebug");

            base.handleDebug();
            axCamera?.setConsole(onConsole);
            chomeSetup.onConsole = onConsole;
            incomingVSQueue.onConsole = onConsole;
        }

        private void setupConfiguration()
        {
            if (onConsole != null)
                onConsole("Axis.Platform.setupConfiguration");

            // Builds the configuration dialog in order: one Axis step, a link to the product page,
            // then the address list and two credential pairs. The password fields pass extra flags
            // not used by the other fields.
            ioSetup = new CPLLCIO(Inputs, Outputs);

            if (isDebugInProperty)
                ioSetup.onConsole = toConsole;
            ioSetup.onException = onException;

            ioSetup.addStep(StepAxis);
            ioSetup.addLM(myDefinition.URL);
            ioSetup.addString(AXIS_PROPERTY_COLON_PORTS, AXIS_PROPERTY_AXIS_COLON_PORTS_CAPTION, AXIS_PROPERTY_AXIS_COLON_PORTS_DEFAULT_VALUE);
            ioSetup.addString(AXIS_PROPERTY_USERNAME, AXIS_PROPERTY_USERNAME_CAPTION, AXIS_PROPERTY_USERNAME_DEFAULT_VALUE);
            ioSetup.addString(AXIS_PROPERTY_PASSWORD, AXIS_PROPERTY_PASSWORD_CAPTION, AXIS_PROPERTY_PASSWORD_DEFAULT_VALUE, string.Empty, false, true);
            ioSetup.addString(AXIS_PROPERTY_CREST_HOME_USERNAME, AXIS_PROPERTY_CREST_HOME_USERNAME_CAPTION, AXIS_PROPERTY_CREST_HOME_USERNAME_DEFAULT_VALUE);
            ioSetup.addString(AXIS_PROPERTY_CREST_HOME_PASSWORD, AXIS_PROPERTY_CREST_HOME_PASSWORD_CAPTION, AXIS_PROPERTY_CREST_HOME_PASSWORD_DEFAULT_VALUE, string.Empty, false, true);
            // Ties each error ID to the fields it marks, so an invalid address highlights the
            // address list and a failed login highlights both camera credentials.
            ioSetup.errorsOn(AXIS_ERROR_IP_ADDRESS,
                AXIS_PROPERTY_COLON_PORTS);
            ioSetup.errorsOn(AXIS_ERROR_USERNAME_PASSWORD,
                AXIS_PROPERTY_USERNAME, AXIS_PROPERTY_PASSWORD);

            CPLLCIO.fillIn(ioSetup.Args.Definition.Items);

#pragma warning disable 618
            ConfigurationController = new DelegateDataDrivenConfigurationController(
                ioSetup.Args,
                ApplyConfigurationItems,
                null,
                null);
            ioSetup.ConfigurationController = ConfigurationController;
#pragma warning restore 618
        }

        private void setupDevices()
        {
            if (onConsole != null)
                onConsole("Axis.Platform.setupDevices");

            axCamera = new SOLNOTECAxis();
            axCamera.setConsole(onConsole);
            axCamera.onException = onException;
            axCamera.onError = onError;
            axCamera.onAdd = deviceAdd;
            axCamera.onUpdate = deviceUpdate;
            axCamera.onCameraEvent = cameraEvent;
            axCamera.onMotion = cameraMotion;
            axCamera.onInvalidLogin = pleaseIgnore_InvalidUsernamePassword;

            chomeSetup.onConsole = onConsole;
            chomeSetup.onException = onException;
            chomeSetup.onError = toError;

            incomingVSQueue.onConsole = onConsole;
            incomingVSQueue.onException = onException;
            incomingVSQueue.onDequeued = action => action();
        }

        /// <summary>
        /// Returns the errors collected during the pass through
        /// handleApplyConfigurationItemsReturn; exceptions are logged, not thrown.
        /// </summary>
        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            if (onConsole != null)
                onConsole(string.Format("{0}.ApplyConfigurationItems: action=\"{1}\", stepId=\"{2}\"", myDefinition.Name, action, stepId));

            try
            {
                // The password step is acknowledged with no errors and is not passed to the base
                // class.
                if (stepId == StepPassword)
                {
                    return null; //ignore
                }

                base.ApplyConfigurationItems(action, stepId, values);
                // The cloud link is refreshed on every other step, before the camera checks.
                validateAndConnectCloud();

                // Because && binds tighter than ||, this runs for Validate on any step, or for
                // Execute on the Axis step only, and only when no field is already in error.
                if ((action == DataDrivenConfigurationController.ApplyConfigurationAction.Validate ||
                    action == DataDrivenConfigurationController.ApplyConfigurationAction.Execute && stepId == StepAxis) &&
                    inError.Count == 0)
                {
                    if (!bInitializing || fieldsHaveChanges()) //account for setup dialog again
                    {
                        ValidateTCP result = validateTCP();
                        // A login that could not be checked (null) counts as Passed, so
                        // bInitializing becomes true.
                        bInitializing = result == ValidateTCP.Passed;
                        // A login failure still queues cameraLink; only an address format failure
                        // or an empty username stops it.
                        if (result != ValidateTCP.FailedIPAddressFormat)
                            ThreadPool.QueueUserWorkItem(cameraLink);
                    }
                }
            }
            catch (Exception e)
            {
                onException("ApplyConfigurationItems", e);
            }

            return handleApplyConfigurationItemsReturn();
        }

        private void validateAndConnectCloud()
        {
            if (onConsole != null)
                onConsole("Axis.Platform.validateAndConnectCloud");

            // Link is called with the current values even when they have not changed; the login
            // check below runs only when a login exists and a Crestron Home field changed.
            chomeSetup.Link(
                string.Empty,
                ioSetup.getString(AXIS_PROPERTY_CREST_HOME_USERNAME),
                ioSetup.getString(AXIS_PROPERTY_CREST_HOME_PASSWORD));
            if (!chomeSetup.hasLogin || 
                !(new string[] {AXIS_PROPERTY_CREST_HOME_USERNAME, AXIS_PROPERTY_CREST_HOME_PASSWORD}).Any(isPropertyWithChange))
                return;

            // Three outcomes: true boots every sensor's auto-add, false marks the Crestron Home
            // password field invalid, and null only writes to the error log.
            bool? bLogin = chomeSetup.checkLogin(10);
            if (bLogin == true)
            {
                motionBootAll();
            }

            if (bLogin == false)
                invalidOption(AXIS_PROPERTY_CREST_HOME_PASSWORD, "Invalid Crestron Home username/password");
            else if (bLogin == null)
                ErrorLog.Error("SOLNOTEC.SDK.Axis.Platform.addManualCamera: Unable to contact Crestron\'s Cloud Service");
        }

        private enum ValidateTCP
        {
            Passed,
            FailedUserNameOrPassword,
            FailedIPAddressFormat
        }

        /// <summary>
        /// True when the address list or either camera credential was edited in this dialog pass.
        /// </summary>
        private bool fieldsHaveChanges()
        {
            if (onConsole != null)
                onConsole("Axis.Platform.fieldsHaveChanges");

            return new string[] { AXIS_PROPERTY_COLON_PORTS, AXIS_PROPERTY_USERNAME, AXIS_PROPERTY_PASSWORD }.Any(isPropertyWithChange);
        }

        private string[] getAxisColonPorts()
        {
            if (onConsole != null)
                onConsole("Axis.Platform.getAxisColonPorts");

            return (ioSetup.getString(AXIS_PROPERTY_COLON_PORTS) ?? string.Empty).Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private ValidateTCP validateTCP()
        {
            if (onConsole != null)
                onConsole("Axis.Platform.validateTCP");

            foreach (var cameraColonPort in getAxisColonPorts())
            {
                var values = cameraColonPort.Split(new char[] { ':' });
                if (values.Length > 2 || values[0].Split(new char[] { '.' }).Length != 4 || !IPAddress.TryParse(values[0], out _) ||
                    values.Length == 2 && (!int.TryParse(values[1], out int value) || value <= 0 || value > 65535))
                {
                    invalidIPAddress();
                    return ValidateTCP.FailedIPAddressFormat;
                }
            }

            // An empty username returns the address format result, so no cameraLink is queued for
            // it.
            string user = (ioSetup.getString(AXIS_PROPERTY_USERNAME) ?? string.Empty).Trim();
            if (user == string.Empty)
            {
                invalidOption(AXIS_PROPERTY_USERNAME, "Username can\'t be empty");
                return ValidateTCP.FailedIPAddressFormat;
            }

            // Only an explicit false fails; a null from an unreachable camera falls through to
            // Passed.
            bool? bLogin = axCamera.checkLogin(getAxisColonPorts(), user, ioSetup.getString(AXIS_PROPERTY_PASSWORD) ?? string.Empty);
            if (bLogin == false)
            {
                invalidUsernamePassword();
                return ValidateTCP.FailedUserNameOrPassword;
            }

            return ValidateTCP.Passed;
        }

        /// <summary>
        /// Runs on a thread pool thread and rechecks the stop flag before and after the blocking
        /// Link call.
        /// </summary>
        private void cameraLink()
        {
            if (onConsole != null)
                onConsole("cameraLink");

            try
            {
                if (bPleaseStop)
                    return;

                lock (Lock)
                {
                    axCamera.Link(getAxisColonPorts(), (ioSetup.getString(AXIS_PROPERTY_USERNAME) ?? string.Empty).Trim(), ioSetup.getString(AXIS_PROPERTY_PASSWORD) ?? string.Empty);
                }

                if (bPleaseStop)
                    return;

                onEnd();

                // Once linked, each camera's URLs and credentials are compared with the last
                // values pushed to Crestron Home.
                foreach (var camera in axCamera.Cameras)
                    motionSaveDo(camera);
            }
            catch (Exception e)
            {
                onException("cameraLink", e);
            }
        }

        private void deviceAdd(SOLNOTECBaseDevice device)
        {
            if (onConsole != null)
                onConsole("Axis.Platform.deviceAdd: device.ID=" + device.ID + ", device.Name=" + device.Name);

            try
            {
                // Any device that is not an AxisCamera is ignored.
                if (!(device is AxisCamera camera))
                    return;

                // The motion relay is created or refreshed before pairing, so it exists even if
                // its sensor is filtered out.
                SOLNOTECRelayDevice motion = motionDevice(camera);

                if (!filterPairedDevice(camera))
                {
                    // The paired switch takes over the camera, so the camera's own polling is
                    // turned off.
                    camera.hasPolling = false;

                    CPLLCSDKPairedSwitch switchButton = new CPLLCSDKPairedSwitch(
                        this,
                        camera,
                        isDebugInProperty,
                        AXIS_DEVICE_ON_BUTTON_NAME,
                        AXIS_DEVICE_ON_BUTTON_HELP,
                        AXIS_DEVICE_ON_BUTTON_CATEGORY,
                        null,
                        null,
                        null);

                    establishPairedDevice(switchButton, camera, switchButton.UxCategory);
                }

                if (!filterPairedDevice(motion))
                {
                    // The sensor is seeded with the camera's events and its current stream and
                    // snapshot URLs; motionBoot adds the auto-add toggle and its saved code.
                    CPLLCSDKPairedBinarySensor sensor = new CPLLCSDKPairedBinarySensor(
                        this,
                        motion,
                        isDebugInProperty,
                        AXIS_DEVICE_MOTION_NAME,
                        AXIS_DEVICE_MOTION_HELP,
                        AXIS_DEVICE_MOTION_CATEGORY,
                        AXIS_DEVICE_ON_BUTTON_CATEGORY,
                        AXIS_DEVICE_ON_BUTTON_CATEGORY,
                        camera.events(),
                        samples(camera),
                        motionBoot);
                    // Each apply on the sensor re-runs the auto-add comparison.
                    sensor.onApplied = motionSaveCompare;
                    establishPairedDevice(sensor, motion, sensor.UxCategory);
                }

                if (bInitializing)
                    onEnd();
            }
            catch (Exception e)
            {
                onException("AxisPlatform.deviceAdd", e);
            }
        }

        /// <summary>
        /// Returns the one relay per camera ID and creates it on first use; its ID is the camera ID
        /// with "456" appended, which unwrapMotion strips. Every call copies the camera's current
        /// state into it.
        /// </summary>
        private SOLNOTECRelayDevice motionDevice(AxisCamera camera)
        {
            if (onConsole != null)
                onConsole("Axis.Platform.motionDevice: camera=" + camera.Name);

            lock (motionDevices)
            {
                if (!motionDevices.TryGetValue(camera.ID, out SOLNOTECRelayDevice motion))
                {
                    motion = new SOLNOTECRelayDevice()
                    {
                        ID = camera.ID + "456",
                        isReadOnly = true,
                        hasPolling = false
                    };
                    motionDevices[camera.ID] = motion;
                }
                motionSetup(camera, motion);

                return motion;
            }
        }

        private void motionSetup(AxisCamera camera, SOLNOTECRelayDevice motion)
        {
            if (onConsole != null)
                onConsole(string.Format("{0}.motionSetup: camera=\"{1}\", camera.isMotion={2}", myDefinition.Name, camera.Name, camera.isMotion));

            motion.Name = camera.Name + " Motion";
            motion.Manufacturer = camera.Manufacturer;
            motion.Model = camera.Model;
            motion.SerialNumber = camera.SerialNumber;

            motion.isAvailable = camera.isAvailable;
            // Motion maps to isOn and to an Open state; no motion maps to Closed.
            motion.isOn = camera.isMotion;
            motion.state = camera.isMotion ? SOLNOTECMoveState.Open : SOLNOTECMoveState.Closed;
        }

        /// <summary>
        /// Cameras without a motion relay are skipped; onUpdate is called outside the dictionary
        /// lock.
        /// </summary>
        private void motionUpdate(AxisCamera camera)
        {
            if (onConsole != null)
                onConsole(string.Format("{0}.motionUpdate: camera={1}, camera.isMotion={2}", myDefinition.Name, camera.Name, camera.isMotion));

            try
            {
                SOLNOTECRelayDevice motion;

                lock (motionDevices)
                {
                    if (!motionDevices.TryGetValue(camera.ID, out motion))
                        return;
                    motionSetup(camera, motion);
                }
                onUpdate(motion);
            }
            catch (Exception e)
            {
                onException("SOLNOTECAxisShowTime.motionUpdate", e);
            }
        }

        private void deviceUpdate(SOLNOTECBaseDevice device)
        {
            if (onConsole != null)
                onConsole("Axis.Platform.deviceUpdate: device.Name=" + device.Name);

            // Every device is forwarded first; the motion relay, sensor URL displays and Crestron
            // Home entry are refreshed for cameras only.
            onUpdate(device);

            if (!(device is AxisCamera camera))
                return;

            motionUpdate(camera);

            CPLLCSDKPairedBinarySensor sensor = sensorOfCamera(camera);
            sensor?.setDisplay(AXIS_DEVICE_TV_URL_NAME, camera.StreamUri);
            sensor?.setDisplay(AXIS_DEVICE_LIVE_JPG_URL_NAME, camera.SnapshotUri);

            motionSaveDo(camera);
        }

        private CPLLCSDKPairedBinarySensor sensorOfCamera(AxisCamera camera)
        {
            if (onConsole != null)
                onConsole("Axis.Platform.sensorOfCamera: camera.Name=" + camera.Name);

            SOLNOTECRelayDevice motion;
            lock (motionDevices)
            {
                if (!motionDevices.TryGetValue(camera.ID, out motion))
                    return null;
            }

            // Null when the camera has no relay or the relay has no paired binary sensor.
            return pairedDevice(motion) as CPLLCSDKPairedBinarySensor;
        }

        private AxisCamera unwrapMotion(SOLNOTECRelayDevice motion)
        {
            if (onConsole != null)
                onConsole("Axis.Platform.unwrapMotion: motion.ID=" + motion?.ID);

            // A null relay gives an empty ID, and an ID without the suffix is searched as it
            // stands; null comes back when nothing matches or axCamera is null.
            string id = motion?.ID ?? string.Empty;

            if (id.EndsWith("456"))
                id = id.Substring(0, id.Length - 3);
            return axCamera?.Cameras.Find(match => match.ID == id);
        }

        private List<KeyValuePair<string, string>> samples(AxisCamera camera)
        {
            if (onConsole != null)
                onConsole("Axis.Platform.samples: camera.Name=" + camera.Name);

            return new List<KeyValuePair<string, string>>{
                new KeyValuePair<string, string>(AXIS_DEVICE_TV_URL_NAME, camera.StreamUri),
                new KeyValuePair<string, string>(AXIS_DEVICE_LIVE_JPG_URL_NAME, camera.SnapshotUri) };
        }

        private void cameraEvent(AxisCamera camera, string eventName)
        {
            if (onConsole != null)
                onConsole("Axis.Platform.cameraEvent: camera=" + camera.Name + "," + eventName);

            try
            {
                CPLLCSDKPairedBinarySensor sensor = sensorOfCamera(camera);
                // Without a sensor the event is dropped and acted stays false.
                bool acted = sensor != null && sensor.deviceEvent(eventName);

                if (onConsole != null)
                    onConsole(string.Format("{0}.cameraEvent: camera={1}, event={2}, acted={3}", myDefinition.Name, camera.Name, eventName, acted));
            }
            catch (Exception e)
            {
                onException("SOLNOTECAxisShowTime.deviceEvents", e);
            }
        }

        /// <summary>
        /// The isMotion argument is unused; the state is read again from the camera.
        /// </summary>
        private void cameraMotion(AxisCamera camera, bool isMotion)
        {
            motionUpdate(camera);
        }

        private void motionBoot(CPLLCSDKPairedBinarySensor sensor)
        {
            if (onConsole != null)
                onConsole("Axis.Platform.motionBoot: device.Name=" + sensor.Sensor.Name);

            // Adds the auto-add on/off field and an empty slot for the code that Crestron Home
            // returns.
            sensor.nd.addBoolean(SDK_SOLNOTEC_BINARY_ONOFF, AXIS_DEVICE_AUTO_ADD_CAPTION, AXIS_DEVICE_AUTO_ADD_LONG_HELP, true, false, false);
            sensor.nd.addSaved(SDK_SOLNOTEC_AUTO_ADD_AUTO_ADD_SAVED, string.Empty);
        }

        private void motionSaveCompare(CPLLCSDKPairedBinarySensor sensor)
        {
            if (onConsole != null)
                onConsole("Axis.Platform.motionSaveCompare: device.Name=" + sensor.Sensor.Name);

            // Does nothing until the toggle has been received from the sensor.
            if (!sensor.nd.wasReceived(SDK_SOLNOTEC_BINARY_ONOFF))
                return;

            AxisCamera camera = unwrapMotion(sensor.Sensor);
            bool wantAutoAdd = sensor.nd.getBool(SDK_SOLNOTEC_BINARY_ONOFF);
            
            string autoCode = sensor.nd.getSaved(SDK_SOLNOTEC_AUTO_ADD_AUTO_ADD_SAVED, string.Empty) ?? string.Empty;
            // Skips when the camera is gone, or when the toggle already matches whether a code is
            // saved and no add is pending. Toggle on with an empty code queues an add; toggle on
            // with a code but one add pending queues again, and motionSaveReplace then finds the
            // code and does nothing.
            if (camera == null || wantAutoAdd == (autoCode != string.Empty) && !isSaving(camera))
                return;

            // Adds need a Crestron Home login; validateAndConnectCloud calls motionBootAll after a
            // good login, which retries this.
            if (wantAutoAdd && !chomeSetup.hasLogin)
            {
                ErrorLog.Error(string.Format(
                    "SOLNOTEC.SDK.Axis.Platform.motionSaveCompare: Handling in Crestron Home sensor \"{0}\" auto add.  No Crestron Home login, will try again",
                    camera.Name));
                return;
            }

            // Counted before enqueueing so isSaving is already true when the action runs.
            if (wantAutoAdd)
                lock (savePending)
                    savePending[camera.ID] = savePending.ContainsKey(camera.ID) ? savePending[camera.ID] + 1 : 1;

            if (!incomingVSQueue.TryEnqueue(() => motionSaveReplace(camera, wantAutoAdd)))
            {
                // A refused enqueue undoes the count made just above.
                if (wantAutoAdd)
                    lock (savePending)
                        if (savePending.ContainsKey(camera.ID) && --savePending[camera.ID] <= 0)
                            savePending.Remove(camera.ID);
                ErrorLog.Error(string.Format(
                    "SOLNOTEC.SDK.Axis.Platform.motionSaveCompare: Handling in Crestron Home sensor \"{0}\" auto add.  Queueing Overflow, will try again",
                    camera.Name));
            }
        }

        /// <summary>
        /// Copies the relays under the lock, then compares each paired sensor outside it, since the
        /// comparison takes other locks and can enqueue work.
        /// </summary>
        private void motionBootAll()
        {
            if (onConsole != null)
                onConsole("Axis.Platform.motionBoot");

            List<SOLNOTECRelayDevice> motionsToBoot;
            lock (motionDevices)
                motionsToBoot = motionDevices.Values.ToList();

            foreach (SOLNOTECRelayDevice motion in motionsToBoot)
            {
                CPLLCSDKPairedBinarySensor sensor = pairedDevice(motion) as CPLLCSDKPairedBinarySensor;
                if (sensor != null)
                    motionSaveCompare(sensor);
            }
        }

        /// <summary>
        /// Runs on the queue thread. The toggle and saved code are read again here, so a stale
        /// queued request that no longer applies does nothing. queuedAutoAdd is the wantAutoAdd
        /// value that was queued, so only adds decrement savePending, matching the increment in
        /// motionSaveCompare.
        /// </summary>
        private void motionSaveReplace(AxisCamera camera, bool queuedAutoAdd)
        {
            if (onConsole != null)
                onConsole(string.Format("{0}.motionSaveReplace: camera={1}, queuedAutoAdd={2}", myDefinition.Name, camera.Name, queuedAutoAdd));

            CPLLCSDKPairedBinarySensor sensor;
            string code, autocode;
            bool wantAutoAdd;
             
            try
            {
                sensor = sensorOfCamera(camera);
                if (sensor == null)
                    return;

                wantAutoAdd = sensor.nd.getBool(SDK_SOLNOTEC_BINARY_ONOFF);
                autocode = sensor.nd.getSaved(SDK_SOLNOTEC_AUTO_ADD_AUTO_ADD_SAVED, string.Empty) ?? string.Empty;
                 
                if (wantAutoAdd && autocode == string.Empty)
                {
                    // The source is captured before the add, so motionSaveDo sees no change right
                    // after a successful add.
                    string stored = deviceSaveSource(camera);
                    code = chomeSetup.addManualCamera(sensor.Sensor.ID, deviceSaveName(camera), camera.StreamUri, camera.SnapshotUri, loginUserName(),loginPassword());
                    // A null code means the add did not happen; nothing is stored and the finally
                    // block still releases the pending count.
                    if (code == null)
                        return;
                    lock (saveSettings)
                        saveSettings[camera.ID] = stored;
                    (sensorOfCamera(camera) ?? sensor).nd.storeSaved(
                        SDK_SOLNOTEC_AUTO_ADD_AUTO_ADD_SAVED, 
                        code, 
                        null);
                    if (onConsole != null)
                        onConsole("Axis.Platform.motionSaveReplace: camera=" + camera.Name + " added, code=" + code);
                }
                else if (!wantAutoAdd && autocode != string.Empty)
                {
                    // If the remove fails, the saved code is kept so a later comparison can try
                    // again.
                    if (!chomeSetup.removeDevice(autocode))
                        return;

                    lock (saveSettings)
                        saveSettings.Remove(camera.ID);
                    (sensorOfCamera(camera) ?? sensor).nd.storeSaved(
                        SDK_SOLNOTEC_AUTO_ADD_AUTO_ADD_SAVED,
                        string.Empty,
                        null);

                    if (onConsole != null)
                        onConsole("Axis.Platform.motionSaveReplace: camera=" + camera.Name + " removed, code=" + autocode);
                }
            }
            catch (Exception e)
            {
                onException("SOLNOTECAxisShowTime.motionSaveReplace", e);
            }
            finally
            {
                // Only queued adds were counted, so only they are released, even when the action
                // returned early or threw.
                if (queuedAutoAdd)
                    lock (savePending)
                        if (savePending.ContainsKey(camera.ID) && --savePending[camera.ID] <= 0)
                            savePending.Remove(camera.ID);
            }
        }

        private bool isSaving(AxisCamera camera)
        {
            lock (savePending)
                return savePending.ContainsKey(camera.ID);
        }

        private string loginUserName()
        {
            return (ioSetup.getString(AXIS_PROPERTY_USERNAME) ?? string.Empty).Trim();
        }

        private string loginPassword()
        {
            return ioSetup.getString(AXIS_PROPERTY_PASSWORD) ?? string.Empty;
        }

        private string deviceSaveSource(AxisCamera camera)
        {
            // Any change to the stream URL, snapshot URL, username or password changes this
            // string, which motionSaveDo uses to detect a needed modify.
            return camera.StreamUri + "," + camera.SnapshotUri + "," + loginUserName() + "," + loginPassword();
        }

        private static string deviceSaveName(AxisCamera camera)
        {
            return AXIS_DEVICE_AUTO_ADD_NAME_PREFIX + camera.ID + AXIS_DEVICE_AUTO_ADD_NAME_SUFFIX;
        }

        /// <summary>
        /// Only cameras with a saved Crestron Home code are considered.
        /// </summary>
        private void motionSaveDo(AxisCamera camera)
        {
            if (onConsole != null)
                onConsole("Axis.Platform.motionSaveDo: camera.Name=" + camera.Name);

            string autoCode = sensorOfCamera(camera)?.nd.getSaved(SDK_SOLNOTEC_AUTO_ADD_AUTO_ADD_SAVED, string.Empty) ?? string.Empty;
            if (autoCode == string.Empty)
                return;

            string source = deviceSaveSource(camera);
            lock (saveSettings)
            {
                // The first sighting after startup only records the current source, with no
                // modify. Later sightings queue a modify only when the string differs.
                if (!saveSettings.TryGetValue(camera.ID, out string savedSource))
                {
                    saveSettings[camera.ID] = source;
                    return;
                }
                if (savedSource == source)
                    return;
                saveSettings[camera.ID] = source;
            }

            string url = camera.StreamUri;
            string snapshotUrl = camera.SnapshotUri;
            // The URLs are captured now, while the credentials are read when the queued action
            // runs.
            // A refused modify leaves an empty source, which never matches, so the next sighting
            // queues it again.
            if (!incomingVSQueue.TryEnqueue(() => chomeSetup.modifyCamera(autoCode, url, snapshotUrl, loginUserName(), loginPassword())))
            {
                // Clearing the source forces a mismatch on the next sighting, so the modify is
                // queued again.
                lock (saveSettings)
                    saveSettings[camera.ID] = string.Empty;
                ErrorLog.Error(string.Format(
                    "SOLNOTEC.SDK.Axis.Platform.motionSaveDo: Handling in Crestron Home sensor \"{0}\" modify.  Queueing Overflow, will try again",
                    camera.Name));
            }
        }

        /// <summary>
        /// Invalid logins reported by the camera only reach the console here; the dialog errors
        /// come from validateTCP.
        /// </summary>
        private void pleaseIgnore_InvalidUsernamePassword()
        {
            if (onConsole != null)
                onConsole("Axis.Platform.pleaseIgnore_InvalidUsernamePassword");
        }

        /// <summary>
        /// Matches the thread pool's WaitCallback signature and ignores the state.
        /// </summary>
        private void cameraLink(object state)
        {
            cameraLink();
        }

        /// <summary>
        /// False for a property the inputs do not contain.
        /// </summary>
        bool isPropertyWithChange(string property)
        {
            return Inputs.ContainsKey(property) && Inputs[property].Changed;
        }
    }
}
