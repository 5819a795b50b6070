using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.SDK.Platform;
using StandIn.Camera;
using Xunit;

namespace Tests
{
    public class CameraTests
    {
        const string motion = "driver: event: Axis M3045-V ACCC8E000002 Motion: ";

        [Fact]
        public void LinkPublishesEachCameraOnceAsSwitchAndSensor()
        {
            using Rig rig = new Rig();
            // The second camera has no inputs and listens on 8443. The link addresses therefore
            // give it as "address:port", separated from the first by ";".
            StandInCamera first = rig.Camera("127.0.0.2", "ACCC8E000002"), second = rig.Camera("127.0.0.3", "ACCC8E000003", 0, 8443);
            rig.Link("127.0.0.2;127.0.0.3:8443", first, second);
            rig.Run("execute");
            // Each camera yields a switch followed by its motion sensor, in the order the
            // addresses were given.
            Assert.Equal(new[] { "switch Axis M3045-V ACCC8E000002", "motion sensor Axis M3045-V ACCC8E000002 Motion", "switch Axis M3045-V ACCC8E000003", "motion sensor Axis M3045-V ACCC8E000003 Motion" },
                rig.Platform.PairedDevices.Select(device => device.Kind + " " + device.Device.Name));
            // The execute run after the link publishes nothing new, so there are four added lines
            // in total, not eight.
            Assert.Equal(4, rig.Count("driver: added: "));
            CPLLCSDKPairedBinarySensor sensor = rig.Device<CPLLCSDKPairedBinarySensor>();
            // The first sensor's camera has two inputs, so after motion, mute and record come an
            // on and an off event for each input.
            Assert.Equal(new[] { "motion", "mute", "record", "input 1 on", "input 1 off", "input 2 on", "input 2 off" }, sensor.Events);
            Assert.Equal("rtsps://127.0.0.2:8441/axis-media/media.amp", sensor.Displays["Stream"]);
            // The snapshot URL carries no port because the camera uses 443.
            Assert.Equal("https://127.0.0.2/axis-cgi/jpg/image.cgi", sensor.Displays["Snapshot"]);
        }

        [Fact]
        public void RefusedLoginIsReportedOnBothFieldsAndAfterExecute()
        {
            using Rig rig = new Rig();
            // Only the camera at .4 uses a different password. A refusal there must not stop the
            // camera at .5 from being published.
            rig.Camera("127.0.0.4", "ACCC8E000004").SetPassword("other");
            rig.Camera("127.0.0.5", "ACCC8E000005");
            rig.Run("set AxisColonPorts 127.0.0.4;127.0.0.5", "set AxisPassword pass", "validate");
            // A refused login is reported on both the username and password fields, since either
            // could be wrong.
            Assert.Contains("Validate Axis: setup error on AxisUsername: Invalid username/password", rig.Lines);
            Assert.Contains("Validate Axis: setup error on AxisPassword: Invalid username/password", rig.Lines);
            rig.Run("execute");
            Assert.True(rig.WaitFor("127.0.0.4:443 Offline off Inputs=0 refused the username/password"));
            Assert.True(rig.WaitFor("driver: added: switch Axis M3045-V ACCC8E000005"));
        }

        [Fact]
        public void UnreachableAndNoneFoundAreReported()
        {
            using Rig rig = new Rig("set AxisColonPorts 127.0.0.5:8443", "set AxisPassword pass", "execute");
            Assert.True(rig.WaitFor("Error: Unable to reach the Axis camera(s) at 127.0.0.5:8443"));
            Assert.True(rig.WaitFor("Error: No Axis camera found"));
            using Rig none = new Rig("set AxisPassword pass", "execute");
            Assert.True(none.WaitFor("Error: No Axis camera found"));
            Assert.Equal(0, none.Count("Unable to reach"));
        }

        [Fact]
        public void MuteFollowsTheCamerasMask()
        {
            using Rig rig = new Rig();
            StandInCamera camera = rig.Camera("127.0.0.6", "ACCC8E000006");
            rig.Link("127.0.0.6", camera);
            // Index 0 is the first paired device, which is the camera's switch.
            rig.Run("on 0");
            Assert.True(camera.MaskActive && camera.MaskCount == 1 && rig.Device<CPLLCSDKPairedSwitch>().Device.isOn);
            Assert.True(rig.WaitFor("driver: updated: Axis M3045-V ACCC8E000006 (ACCC8E000006) available on"));
            rig.Run("off 0");
            Assert.False(camera.MaskActive || rig.Device<CPLLCSDKPairedSwitch>().Device.isOn);
            // The mask count stays at 1 after off, while the mask itself becomes inactive.
            Assert.Equal(1, camera.MaskCount);
        }

        [Fact]
        public void EventsReachTheSensorAndFlowAgainAfterADrop()
        {
            using Rig rig = new Rig();
            StandInCamera camera = rig.Camera("127.0.0.11", "ACCC8E000002");
            rig.Link("127.0.0.11", camera);
            // Setting input 2 off here produces no event: the count of "input 2 off" lines stays 0
            // to the end.
            camera.Input(2, false);
            camera.Motion(true);
            Assert.True(rig.WaitFor(motion + "motion") && rig.WaitFor("Motion (ACCC8E000002456) available on"));
            camera.Motion(false);
            Assert.True(rig.WaitFor("Motion (ACCC8E000002456) available off"));
            camera.Input(1, true);
            camera.Input(1, false);
            camera.Recording(true);
            camera.Mute();
            foreach (string name in new[] { "input 1 on", "input 1 off", "record", "mute" })
                Assert.True(rig.WaitFor(motion + name), name);
            Assert.Equal(0, rig.Count(motion + "input 2 off"));
            camera.Motion(true);
            // This waits for a second motion line, since the first one was already counted.
            Assert.True(rig.WaitFor(motion + "motion", 2));
            camera.DropLink();
            // The second "available off" comes from the dropped link; the first came from motion
            // ending.
            Assert.True(rig.WaitFor("Motion (ACCC8E000002456) available off", 2));
            Assert.True(Rig.Until(() => camera.Subscribed, 30));
            // A third "available on" follows the resubscription. The motion event count staying at
            // 2 shows the reconnect did not replay a motion event.
            Assert.True(rig.WaitFor("Motion (ACCC8E000002456) available on", 3));
            Assert.Equal(2, rig.Count(motion + "motion"));
            camera.Input(2, true);
            Assert.True(rig.WaitFor(motion + "input 2 on"));
        }

        [Fact]
        public void ARejectedTopicListMovesOnToTheNext()
        {
            using Rig rig = new Rig();
            // The camera is started with reject 1. The motion event still arriving shows the
            // driver went on to subscribe with another topic list.
            StandInCamera camera = rig.Camera("127.0.0.7", "ACCC8E000007", reject: 1);
            rig.Link("127.0.0.7", camera);
            camera.Motion(true);
            Assert.True(rig.WaitFor("driver: event: Axis M3045-V ACCC8E000007 Motion: motion"));
        }

        [Fact]
        public void PollingFollowsAvailabilityAndReportsARefusalOnce()
        {
            using Rig rig = new Rig();
            List<string> requests = new List<string>();
            StandInCamera camera = rig.Camera("127.0.0.8", "ACCC8E000008", log: requests);
            rig.Link("127.0.0.8", camera);
            // This counts requests naming root.Brand, which the camera logs as it receives them.
            int authorised() { lock (requests) return requests.Count(line => line.Contains("root.Brand")); }
            int before = authorised();
            rig.Axis.Refresh();
            // A refresh of a camera that is already online and known sends no further root.Brand
            // request.
            Assert.Equal(before, authorised());
            // Going offline is noticed without a Refresh call, but coming back online waits for
            // the Refresh below.
            camera.SetOnline(false);
            Assert.True(rig.WaitFor("driver: updated: Axis M3045-V ACCC8E000008 (ACCC8E000008) unavailable"));
            camera.SetOnline(true);
            rig.Axis.Refresh();
            Assert.True(rig.WaitFor("driver: updated: Axis M3045-V ACCC8E000008 (ACCC8E000008) available"));
            camera.SetPassword("changed");
            // Two refreshes with a changed password still log the refusal only once.
            rig.Axis.Refresh();
            rig.Axis.Refresh();
            Assert.Equal(1, rig.Count("ACCC8E000008(Axis M3045-V ACCC8E000008): 127.0.0.8:443 Offline off Inputs=2 refused the username/password"));
        }
    }
}
