/*
 * Tests cameras that advertise themselves: with no addresses typed, validate still checks their
 * login, and linking publishes one switch per camera.
 */
using System.Linq;
using SOLNOTEC.SDK.Platform;
using StandIn.Camera;
using Xunit;

namespace Tests
{
    public class DiscoveryTests
    {
        [Fact]
        public void AdvertisedCamerasAreCheckedAndPublishedOnce()
        {
            using Rig rig = new Rig();
            StandInCamera first = rig.Camera("127.0.0.12", "ACCC8E000012", advertise: true), second = rig.Camera("127.0.0.13", "ACCC8E000013", advertise: true);
            rig.Run("set AxisPassword wrong", "validate");
            Assert.Contains("Validate Axis: setup error on AxisPassword: Invalid username/password", rig.Lines);
            Assert.True(rig.WaitFor("setup done"));
            using Rig again = new Rig();
            again.Link("127.0.0.12", first, second);
            // The IDs are sorted because the order of publishing is not asserted. Each serial
            // appearing once shows there are no duplicates.
            Assert.Equal(new[] { "ACCC8E000012", "ACCC8E000013" }, again.Platform.PairedDevices.OfType<CPLLCSDKPairedSwitch>().Select(device => device.Device.ID).OrderBy(id => id));
        }
    }
}
