using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Platform;
using StandIn.Camera;
using StandIn.Cloud;
using StandIn.Home;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The host stand-in with the driver loaded, and the stand-ins a test starts.</summary>
    public sealed class Rig : IDisposable
    {
        public const string CloudUrl = "http://127.0.0.9:8480";
        readonly List<string> lines = new List<string>();
        readonly List<IDisposable> parts = new List<IDisposable>();
        public readonly StandInHost Host = new StandInHost();

        public Rig(params string[] commands)
        {
            // This is set before Load, so the variable is already present when the driver is
            // created.
            Environment.SetEnvironmentVariable("SOLNOTEC_CLOUD_URL", CloudUrl);
            // Lines are added under lock because driver threads print concurrently; Lines hands
            // out a copy under the same lock.
            Host.Print = line => { lock (lines) lines.Add(line); };
            Host.Load(Path.Combine(AppContext.BaseDirectory, "SOLNOTEC.Axis.dll"));
            Run(commands);
        }

        public List<string> Lines { get { lock (lines) return lines.ToList(); } }
        public CPLLCSDKPlatform Platform { get { return (CPLLCSDKPlatform)Host.Controller; } }
        /// <summary>
        /// Reads the driver's private axCamera field by reflection. If that field is renamed,
        /// GetField returns null and this throws.
        /// </summary>
        public SOLNOTECAxis Axis { get { return (SOLNOTECAxis)Platform.GetType().GetField("axCamera", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Platform); } }

        public StandInCamera Camera(string address, string serial, int inputs = 2, int port = 443, int reject = 0, bool advertise = false, List<string> log = null)
        {
            // Every camera accepts root/pass with model M3045-V, which matches the login Link
            // sets. Request lines are kept only when the caller passes a log list.
            StandInCamera camera = new StandInCamera(address, port, "root", "pass", serial, "M3045-V", inputs, reject) { Log = line => { if (log != null) lock (log) log.Add(line); } };
            camera.Start(advertise);
            parts.Add(camera);
            return camera;
        }

        public StandInCloud Cloud()
        {
            StandInCloud cloud = new StandInCloud("127.0.0.9", 8480, "home", "secret") { Log = line => { } };
            cloud.Start();
            parts.Add(cloud);
            return cloud;
        }

        public void Run(params string[] commands)
        {
            foreach (string command in commands)
                Host.Command(command);
        }

        public int Count(string text)
        {
            return Lines.Count(line => line.Contains(text));
        }

        /// <summary>Waits until count lines hold the text.</summary>
        public bool WaitFor(string text, int count = 1, int seconds = 20)
        {
            return Until(() => Count(text) >= count, seconds);
        }

        public static bool Until(Func<bool> done, int seconds = 20)
        {
            // The condition is polled every 100 ms until the deadline, with one last check after
            // it. A condition met during the final sleep therefore still counts; with the default
            // 20 s, that is about 200 checks.
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(100))
                if (done())
                    return true;
            return done();
        }

        /// <summary>Links the given cameras with the right login and waits for their events to subscribe.</summary>
        public void Link(string addresses, params StandInCamera[] cameras)
        {
            Run("set AxisColonPorts " + addresses, "set AxisPassword pass", "validate");
            // With no cameras given, All is true, so only "setup done" is awaited. On failure the
            // message lists every printed line.
            Xunit.Assert.True(WaitFor("setup done") && Until(() => cameras.All(camera => camera.Subscribed)), string.Join("\n", Lines));
        }

        public T Device<T>(int index = 0) where T : CPLLCSDKPairedDevice
        {
            // ElementAt throws if there are fewer than index + 1 devices of type T.
            return Platform.PairedDevices.OfType<T>().ElementAt(index);
        }

        public void Dispose()
        {
            Host.Dispose();
            foreach (IDisposable part in parts)
                part.Dispose();
        }
    }
}
