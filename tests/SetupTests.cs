/*
 * Tests setup validation and debug logging. They cover malformed addresses, a blank username, and
 * a clean pass whose repeat sends no new probes, then check that debug on reaches each part of the
 * driver and debug off silences it.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Tests
{
    public class SetupTests
    {
        [Fact]
        public void SetupReportsMalformedAddressesEmptyUserAndPassesCleanly()
        {
            using Rig rig = new Rig();
            List<string> requests = new List<string>();
            rig.Camera("127.0.0.20", "ACCC8E000020", log: requests);
            string[] malformed = { "10.0.0.300", "127.0.0.1:0", "127.0.0.1:70000", "1.2.3", "127.0.0.20,1.2.3" };
            foreach (string address in malformed)
                rig.Run("set AxisColonPorts " + address, "validate", "execute");
            // Each malformed address is reported once by validate and once by execute, so 5
            // addresses give 10 lines.
            Assert.Equal(2 * malformed.Length, rig.Count("setup error on AxisColonPorts: Invalid IP address"));
            // Command trims the line and drops empty words, so the trailing spaces leave just two
            // words and the username is set to an empty string.
            rig.Run("set AxisColonPorts 127.0.0.20", "set AxisUsername  ", "validate");
            Assert.Single(rig.Lines, line => line.EndsWith("setup error on AxisUsername: Username can't be empty"));
            rig.Run("set AxisUsername root", "set AxisPassword pass", "validate");
            Assert.Equal("Validate Axis: no errors", rig.Lines.Last());
            Assert.True(rig.WaitFor("setup done"));
            int probes = requests.Count(line => line.StartsWith("POST /PUT"));
            rig.Run("validate");
            // Validating again with unchanged settings sends no further POST /PUT requests.
            Assert.Equal(probes, requests.Count(line => line.StartsWith("POST /PUT")));
        }

        [Fact]
        public void DebugReachesEveryPartAndOffSilencesThem()
        {
            using Rig rig = new Rig("debug on", "set AxisColonPorts 1.2.3", "validate");
            rig.Camera("127.0.0.21", "ACCC8E000021");
            rig.Link("127.0.0.21");
            // The platform is disposed here so that shutdown, such as stopping the incoming queue,
            // prints its debug lines before the checks.
            rig.Platform.Dispose();
            foreach (string part in new[] { "Axis.Platform.", "SOLNOTECAxis.", "Authorising 127.0.0.21", "SOLNOTECCrestronHomeSetup.", "incomingVSQueue.Stop", "CPLLCIO.setError" })
                Assert.True(rig.Count(part) > 0, part);
            using Rig quiet = new Rig("debug on", "debug off");
            int before = quiet.Lines.Count;
            quiet.Run("set AxisColonPorts 1.2.3", "validate");
            // With debug off, the validate adds only its one setup error line.
            Assert.Equal(before + 1, quiet.Lines.Count);
        }
    }
}
