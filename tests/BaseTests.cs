using System.Collections.Generic;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;

namespace Tests
{
    public class BaseTests
    {
        [Fact]
        public void QueueRefusesPastCapacityAndReleasesInOrder()
        {
            List<int> seen = new List<int>();
            using ManualResetEventSlim taken = new ManualResetEventSlim(), gate = new ManualResetEventSlim();
            using PCQueue<int> queue = new PCQueue<int>("test", ThreadPriority.Normal, 2);
            // The handler signals taken and then blocks on gate. This keeps item 1 occupying the
            // queue's worker while the test fills the queue behind it.
            queue.onDequeued = item => { taken.Set(); gate.Wait(); lock (seen) seen.Add(item); };
            Assert.True(queue.TryEnqueue(1));
            // Waiting here ensures item 1 has left the queue before the next items are counted.
            // Without it, item 1 could still be queued, and item 3 would be the one refused
            // instead of item 4.
            Assert.True(taken.Wait(5000));
            Assert.True(queue.TryEnqueue(2));
            Assert.True(queue.TryEnqueue(3));
            // With one item in the handler and two waiting, the third argument of 2 is full, so a
            // fourth item is refused.
            Assert.False(queue.TryEnqueue(4));
            gate.Set();
            // The list is read under lock because the handler adds to it on the queue's own
            // thread.
            Assert.True(Rig.Until(() => { lock (seen) return seen.Count == 3; }));
            Assert.Equal(new[] { 1, 2, 3 }, seen);
        }

        [Fact]
        public void HttpOutcomeForSuccessRefusalAndNoAnswer()
        {
            using Rig rig = new Rig();
            rig.Camera("127.0.0.40", "ACCC8E000040");
            using SOLNOTECHttp http = new SOLNOTECHttp(false, true);
            foreach ((string password, HttpOutcome outcome) in new[] { ("pass", HttpOutcome.Success), ("bad", HttpOutcome.Refused) })
            {
                http.Link("https://127.0.0.40:443", 5, "application/json");
                http.AddDigestAuthentication("root", password);
                http.getString("/axis-cgi/io/virtualinput/list.cgi", 1);
                Assert.Equal(outcome, http.Outcome);
                Assert.True(http.Answered);
            }
            // No camera listens at .41, so the request returns null and the outcome is NoAnswer
            // rather than Refused.
            http.Link("https://127.0.0.41:443", 5, "application/json");
            Assert.Null(http.getString("/axis-cgi/io/virtualinput/list.cgi", 2));
            Assert.Equal(HttpOutcome.NoAnswer, http.Outcome);
            Assert.False(http.Answered);
        }

        [Fact]
        public void CameraEndpointAndSamePlatformRules()
        {
            AxisCamera first = new AxisCamera(null, "", "127.0.0.2", 0), second = new AxisCamera(null, "", "127.0.0.2", 8443);
            // Port 0 matches a query for 443, while an explicit 8443 does not.
            Assert.True(first.matchesEndpoint("127.0.0.2", 443));
            Assert.False(second.matchesEndpoint("127.0.0.2", 443));
            // Cameras with unset IDs are not the same platform, even at one address; once both
            // share an ID, they are.
            Assert.False(first.isSamePlatform(second));
            first.ID = second.ID = "ACCC8E000001";
            Assert.True(first.isSamePlatform(second));
        }
    }
}
