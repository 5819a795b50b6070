using System.Linq;
using System.Net;
using System.Net.Sockets;
using SOLNOTEC.SDK.Platform;
using StandIn.Camera;
using StandIn.Cloud;
using Xunit;

namespace Tests
{
    public class CloudTests
    {
        static string Saved(Rig rig)
        {
            // Reads the code the driver saved for the first sensor's auto-add; an empty string
            // means nothing is saved.
            return rig.Device<CPLLCSDKPairedBinarySensor>().nd.getSaved(CPLLCSDKPlatform.SDK_SOLNOTEC_AUTO_ADD_AUTO_ADD_SAVED, string.Empty);
        }

        static Rig Linked(out StandInCamera camera, params string[] commands)
        {
            // The commands run before the camera exists, so they only preset fields; Link then
            // validates with the camera running.
            Rig rig = new Rig(commands);
            camera = rig.Camera("127.0.0.10", "ACCC8E000010");
            rig.Link("127.0.0.10", camera);
            return rig;
        }

        [Fact]
        public void CloudLoginIsCheckedOnTheCloudPasswordField()
        {
            using Rig rig = new Rig("set CrestronHomeUsername home", "set CrestronHomePassword secret", "set AxisColonPorts 1.2.3", "validate");
            Assert.True(rig.WaitFor("Error: SOLNOTEC.SDK.Axis.Platform.addManualCamera: Unable to contact Crestron's Cloud Service"));
            Assert.Equal(1, rig.Count("setup error"));
            rig.Cloud();
            // "set AxisColonPorts" with no value clears the addresses, leaving only the cloud
            // login to be checked.
            rig.Run("set AxisColonPorts", "set CrestronHomePassword wrong", "validate");
            Assert.Equal("Validate Axis: setup error on CrestronHomePassword: Invalid Crestron Home username/password", rig.Lines.Last());
            rig.Run("set CrestronHomePassword secret", "validate");
            Assert.Equal("Validate Axis: no errors", rig.Lines.Last());
        }

        [Fact]
        public void AutoAddAddsOnceFollowsTheLoginAndRemoves()
        {
            using Rig rig = Linked(out StandInCamera camera, "set CrestronHomeUsername home", "set CrestronHomePassword secret");
            StandInCloud cloud = rig.Cloud();
            // Index 1 is the sensor, after the switch at index 0. The command sets all of the
            // sensor's settings on.
            rig.Run("autoadd 1 on");
            Assert.True(Rig.Until(() => Saved(rig) != string.Empty));
            // A second "on" must not add a second cloud entry.
            rig.Run("autoadd 1 on");
            Assert.True(Rig.Until(() => cloud.Cameras.Count == 1));
            Assert.Equal("{\"id\":\"ACCC8E000010456\",\"name\":\"Axis ACCC8E000010 Camera\",\"stream\":\"rtsps://127.0.0.10:8441/axis-media/media.amp\","
                + "\"snapshot\":\"https://127.0.0.10/axis-cgi/jpg/image.cgi\",\"user\":\"root\",\"password\":\"pass\"}",
                cloud.Cameras[Saved(rig)].ToString(Newtonsoft.Json.Formatting.None));
            camera.SetPassword("pass2");
            // After execute with the new camera password, the existing cloud entry is updated
            // rather than replaced.
            rig.Run("set AxisPassword pass2", "execute");
            Assert.True(Rig.Until(() => cloud.Cameras.Values.Single().Value<string>("password") == "pass2"));
            rig.Run("autoadd 1 off");
            Assert.True(Rig.Until(() => cloud.Cameras.Count == 0 && Saved(rig) == string.Empty));
        }
    
        [Fact]
        public void AFailedRemovalKeepsTheCodeAndIsRetried()
        {
            using Rig rig = Linked(out _, "set CrestronHomeUsername home", "set CrestronHomePassword secret");
            // This cloud is not tracked by the rig and is disposed after the add. The removals
            // below therefore find nothing listening.
            using (StandInCloud cloud = new StandInCloud("127.0.0.9", 8480, "home", "secret") { Log = line => { } })
            {
                cloud.Start();
                rig.Run("autoadd 1 on");
                Assert.True(Rig.Until(() => Saved(rig) != string.Empty));
            }
            rig.Run("autoadd 1 off");
            Assert.True(rig.WaitFor("Error: Unable to remove"));
            // The failed removal keeps the saved code, so the next "off" tries again and logs a
            // second error.
            Assert.NotEqual(string.Empty, Saved(rig));
            rig.Run("autoadd 1 off");
            Assert.True(rig.WaitFor("Error: Unable to remove", 2));
        }

        [Fact]
        public void AutoAddWaitsForACloudLogin()
        {
            using Rig rig = Linked(out _);
            StandInCloud cloud = rig.Cloud();
            rig.Run("autoadd 1 on");
            // With no cloud login set, the auto-add waits. The later validate with a login lets it
            // finish without another autoadd command.
            Assert.True(rig.WaitFor("No Crestron Home login, will try again"));
            rig.Run("set CrestronHomeUsername home", "set CrestronHomePassword secret", "validate");
            Assert.True(Rig.Until(() => cloud.Cameras.Count == 1 && Saved(rig) != string.Empty));
        }

        [Fact]
        public void AutoAddOverflowingTheQueueIsLogged()
        {
            using Rig rig = Linked(out _, "set CrestronHomeUsername home", "set CrestronHomePassword secret");
            using TcpListener silent = new TcpListener(IPAddress.Parse("127.0.0.9"), 8480);
            silent.Start();
            for (int n = 0; n < 102; n++)
                rig.Run("autoadd 1 on");
            Assert.True(rig.WaitFor("Queueing Overflow, will try again"));
        }
    }
}
