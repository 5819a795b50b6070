using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.Devices
{
    public class SOLNOTECAxis : SOLNOTECBaseActions
    {
        public const string service = "_axis-video._tcp";       // mDNS service type (discovery only)

        public const int cCheckSeconds = 60;                    // poll / refresh / reconnect cadence
        public const string evMotion = "Motion";
        public const string evTampering = "Tampering";
        public const string evAudio = "Audio Detected";

        public Action<AxisCamera, string> onCameraEvent;        // one-shot camera event (tampering / audio)
        public Action<AxisCamera, bool> onMotion;               // motion entered (true) / cleared (false)

        volatile bool disposed;                                                                         // disposing/disposed gate for cross-thread completions
        int discovery = 3;                                                                              // mDNS discovery seconds
        readonly object stateLock = new();                                                              // platform state (cameras, silent, published, login)
        readonly object linkLock = new();                                                               // camera validation and discovery
        readonly List<AxisCamera> cameras = new();                                                      // managed cameras
        readonly List<String> silent = new();                                                           // static addresses that did not answer
        readonly List<AxisCamera> published = new();                                                    // cameras added to the UI collection
        List<String> staticAddresses = new();                                                           // static IP:port entries
        string login = String.Empty;                                                                    // current login
        string loginPassword = String.Empty;
        readonly SOLNOTECPolling polling = new();                                                  // state polling

        // Preselected event topic lists
        public static readonly string[][] topicLists = new[]
        {
            new[] { AxisCamera.topicMotion, AxisCamera.topicAudio, AxisCamera.topicTampering, AxisCamera.topicStorage, AxisCamera.topicRecordings },
            new[] { AxisCamera.topicMotion, AxisCamera.topicTampering, AxisCamera.topicStorage, AxisCamera.topicRecordings },
            new[] { AxisCamera.topicMotion, AxisCamera.topicTampering }
        };

        public static String inputOn(Int32 input) { return String.Format(SOLNOTECMessages.cAxisInputOn, input); }
        public static String inputOff(Int32 input) { return String.Format(SOLNOTECMessages.cAxisInputOff, input); }

        public SOLNOTECAxis()
        {
            // Every timeout or PollNow runs a full rediscovery and revalidation cycle.
            polling.onTimedout = () => poll();
        }

        /// <summary>
        /// Getters return copies, so callers can iterate while the lists change under the lock.
        /// </summary>
        public List<AxisCamera> Cameras { get { lock (stateLock) { return cameras.ToList(); } } }
        public List<String> Silent { get { lock (stateLock) { return silent.ToList(); } } }
        public List<AxisCamera> Refused { get { return Cameras.Where(camera => camera.isRefused).ToList(); } }

        /// <summary>
        /// Unclamped here; both browse calls floor it at 1 second.
        /// </summary>
        public Int32 discoverySeconds { get { return discovery; } set { discovery = value; } }

        public override void Dispose()
        {
            onConsole?.Invoke("SOLNOTECAxis.Dispose()");
            // The flag is set under stateLock so Link cannot start polling between this point and
            // polling.Dispose().
            lock (stateLock) { disposed = true; }
            try { polling.Dispose(); foreach (AxisCamera camera in Cameras) { camera.Dispose(); } }
            catch (Exception ex) { onException?.Invoke("SOLNOTECAxis.Dispose()", ex); }
        }

        public void setConsole(Action<String> console)
        {
            onConsole = console;
            onConsole?.Invoke("SOLNOTECAxis.setConsole()");
            polling.onConsole = console;
            foreach (AxisCamera camera in Cameras) { camera.setConsole(console); }
        }

        // Validate a single camera credential with Digest authentication over HTTPS.
        public Boolean? checkLogin(String address, Int32 port, String username, String password)
        {
            onConsole?.Invoke(String.Format("SOLNOTECAxis.checkLogin(address {0}, port {1})", address, port));
            try
            {
                using SOLNOTECHttp http = new(false, true) { onConsole = onConsole, onException = onException };
                // A port of 0 or below falls back to 443.
                http.Link(String.Format("https://{0}:{1}", address, port > 0 ? port : AxisCamera.defaultPort), 5, SOLNOTECTopics.cAxisParam);
                http.AddDigestAuthentication(username ?? String.Empty, password ?? String.Empty);
                http.postString("PUT", "{}", null, SOLNOTECTopics.cAxisParam);                            // probe only
                // Any outcome other than Success or Refused falls through to null.
                if (http.Outcome == HttpOutcome.Success) { return true; }                              // authenticated
                if (http.Outcome == HttpOutcome.Refused) { return false; }                             // credential rejected
                // platform unreachable / other error; unknown
            }
            catch (Exception ex) { onException?.Invoke("SOLNOTECAxis.checkLogin()", ex); }
            return null;
        }

        // Validate a login against the first configured platform address ('host' or 'host:port'); else against a validated
        // camera; else against the cameras found by mDNS discovery. Null when indeterminate.
        public Boolean? checkLogin(IEnumerable<String> addresses, String username, String password)
        {
            onConsole?.Invoke("SOLNOTECAxis.checkLogin() - " + username);
            try
            {
                String first = (addresses ?? Array.Empty<String>()).Select(address => address?.Trim() ?? String.Empty).FirstOrDefault(address => address != String.Empty);
                // A non-numeric port, or a trailing ':' with nothing after it, makes Int32.Parse
                // throw. The catch below turns that into null.
                if (first != null) { String[] parts = first.Split(':'); return checkLogin(parts[0], parts.Length > 1 ? Int32.Parse(parts[1]) : AxisCamera.defaultPort, username, password); }
                AxisCamera known = Cameras.FirstOrDefault(camera => camera.isValidated);
                if (known != null) { return checkLogin(known.Address, known.Port, username, password); } // already validated camera (link / refresh)
                using SOLNOTECMdns mdns = new() { onConsole = onConsole, onException = onException };
                // Math.Max keeps the browse at least 1 second even if discoverySeconds is set to 0
                // or below.
                foreach (SOLNOTECMdnsService found in mdns.Browse(service, Math.Max(1, discoverySeconds)).Where(entry => entry.Validated))
                {
                    Boolean? result = checkLogin(found.Address, AxisCamera.defaultPort, username, password);
                    // A false answer returns at once. A null (unreachable) answer moves on to the
                    // next discovered camera.
                    if (result != null) { return result; }                                              // first definitive answer
                }
            }
            catch (Exception ex) { onException?.Invoke("SOLNOTECAxis.checkLogin()", ex); }
            return null;
        }

        // Discover the cameras (configured 'addresses' validated; plus mDNS discovery), link each, and start polling.
        public void Link(IEnumerable<String> addresses, String username, String password)
        {
            onConsole?.Invoke("SOLNOTECAxis.Link() - " + username);
            try
            {
                onBegin?.Invoke();                                                                      // platform busy (cleared in the finally)
                if (disposed) { return; }                                                  // disposed while starting
                List<String> entries = (addresses ?? Array.Empty<String>()).Select(address => address?.Trim() ?? String.Empty).Where(address => address != String.Empty).Distinct().ToList(); // validated for syntax only
                // Each malformed entry raises onInvalidIP once and is left out of staticAddresses.
                foreach (String entry in entries.Where(address => !isValidHostPort(address))) { onConsole?.Invoke(SOLNOTECMessages.cAxisBadAddress + entry); onInvalidIP?.Invoke(); } // bad platform address -> controller tickicon error
                Boolean changed;
                lock (stateLock)
                {
                    staticAddresses = entries.Where(isValidHostPort).ToList();
                    // Compared before the fields are overwritten. Null and empty count as equal,
                    // so null to "" is not a change.
                    changed = login != (username ?? String.Empty) || loginPassword != (password ?? String.Empty);    // login changed
                    login = username ?? String.Empty;
                    loginPassword = password ?? String.Empty;
                }
                lock (linkLock)
                {
                    foreach (AxisCamera camera in Cameras.Where(existing => existing.isValidated))             // keep cameras already validated
                    {
                        camera.authorise(username, password);
                        // Called only when the user name or password differs from the previous
                        // Link.
                        if (changed) { camera.discardEvents(); }
                    }
                    // Running under linkLock keeps discovery and reconcile from overlapping with
                    // poll().
                    discover();                                                                 // discover / update within this same commission action
                    reconcile();
                }
                // Dispose may have run during discovery; skip publishing and polling.
                if (disposed) { return; }
                foreach (AxisCamera camera in Cameras) { publish(camera); }
                foreach (AxisCamera camera in Cameras.Where(existing => !existing.isValidated)) { camera.openEvents(); }
                isLinked = true;
                isOnline = Cameras.Any(camera => camera.isAvailable);
                update();                                                                           // error / connected tick semantics (controller)
                // This pairs with Dispose setting the flag under the same lock, so polling is
                // never started after Dispose has begun.
                lock (stateLock) { if (!disposed) { polling.Start(cCheckSeconds); } }
            }
            catch (Exception ex) { onException?.Invoke("SOLNOTECAxis.Link()", ex); }
            finally { onEnd?.Invoke(); }                                                                // clear the busy flag
        }

        // Report the error categories (unreachable, invalid login, none found) as controller-UI flags.
        void update()
        {
            onConsole?.Invoke("SOLNOTECAxis.update()");
            List<String> unreachable = Silent;
            if (unreachable.Count > 0) { onError?.Invoke(SOLNOTECMessages.cAxisUnreachable + String.Join(SOLNOTECMessages.cCodeFeedbackDelimitor, unreachable)); }
            if (Refused.Count > 0)
            {
                onError?.Invoke(SOLNOTECMessages.cAxisInvalidLogin + String.Join(SOLNOTECMessages.cCodeFeedbackDelimitor, Refused.Select(camera => camera.ToString())) + SOLNOTECMessages.cAxisWrongLogin);
                onInvalidLogin?.Invoke();   // invalid login -> controller tickicon error
            }
            // Reported after the other categories, when neither discovery nor static addresses
            // produced a camera.
            if (Cameras.Count == 0) { onError?.Invoke(SOLNOTECMessages.cAxisNoneFound); }
        }

        // Populate the camera list via mDNS discovery and the validated static addresses. Caller holds linkLock.
        void discover()
        {
            onConsole?.Invoke("SOLNOTECAxis.discover()");
            try
            {
                List<SOLNOTECMdnsService> found;
                using (SOLNOTECMdns mdns = new() { onConsole = onConsole, onException = onException })
                {
                    found = mdns.Browse(service, Math.Max(1, discoverySeconds));
                }
                foreach (SOLNOTECMdnsService entry in found)
                { evaluate(entry.Host ?? String.Empty, entry.Address ?? String.Empty, AxisCamera.defaultPort, false); }   // Axis media over HTTPS/443; never reported silent
                List<String> entries;
                // Silent is cleared here and rebuilt only from static entries, so an address that
                // answers again drops out of the unreachable report.
                lock (stateLock) { entries = staticAddresses.ToList(); silent.Clear(); }             // silent is recomputed by this pass
                foreach (String entry in entries)
                {
                    String[] parts = entry.Split(':');                                              // IP:port
                    Int32 port = AxisCamera.defaultPort; if (parts.Length > 1) { Int32.TryParse(parts[1], out port); }
                    evaluate(String.Empty, parts[0], port > 0 ? port : AxisCamera.defaultPort, true);                 // static address, reported when unreachable
                }
            }
            catch (Exception ex) { onException?.Invoke("SOLNOTECAxis.discover()", ex); }
        }

        void evaluate(String name, String address, Int32 port, Boolean isStatic)           // isStatic: report silent when unreachable
        {
            onConsole?.Invoke(String.Format(SOLNOTECMessages.cAxisEvaluateCameraAddressPort, name, address, port));
            if (address == String.Empty) { return; }
            name = (name ?? String.Empty).Trim().ToLowerInvariant();
            AxisCamera camera;
            // Static entries pass an empty name, so they match by endpoint alone. The name is
            // lowercased above before this comparison.
            lock (stateLock) { camera = cameras.FirstOrDefault(existing => name != String.Empty && existing.ID == name) ?? cameras.FirstOrDefault(existing => existing.matchesEndpoint(address, port)); }       // by camera name, else by endpoint
            if (camera != null) { camera.redirect(name, address, port); return; }
            String user, pass;
            // Snapshot taken under the lock because Link may replace the login concurrently.
            lock (stateLock) { user = login; pass = loginPassword; }                                   // login is shared
            camera = create(name, address, port);
            Boolean validated = camera.authorise(user, pass);
            AxisCamera match = null;                                                               // same platform already registered: reconcile/reject
            lock (stateLock)
            {
                // A validated camera joins the list only if no existing camera is the same
                // platform. A refused camera joins only while no camera is validated, so one
                // working login hides refusals from other addresses. Any other outcome falls
                // through to the dispose below.
                if (validated) { match = cameras.FirstOrDefault(existing => existing.isSamePlatform(camera)); if (match == null && !disposed) { cameras.Add(camera); return; } }
                else if (camera.isRefused) { if (!disposed && !cameras.Any(existing => existing.isValidated)) { cameras.Add(camera); return; } }    // invalid login: add so the refusal is reported
                else if (isStatic) { silent.Add(port == AxisCamera.defaultPort ? address : String.Format(SOLNOTECMessages.cHttpAddressPort, address, port)); } // static address: silent if unreachable
            }
            onConsole?.Invoke(String.Format(SOLNOTECMessages.cAxisNotMatchedDisposing, address, port, validated ? String.Empty : SOLNOTECMessages.cAxisNotValidated));
            // The new camera never reached the list on this path, so disposing it leaves managed
            // state untouched.
            camera.Dispose();
            // The duplicate is discarded, but the established camera takes the newer name, address
            // and port.
            match?.redirect(name, address, port);                                                  // reconcile the established camera's name/address/port to the latest report
        }

        static Boolean isValidHostPort(String value)                                               // 'IPv4' | 'IPv4:port'
        {
            String[] parts = (value ?? String.Empty).Split(':');
            // IPAddress.TryParse also accepts short forms such as "10.1", so exactly four dotted
            // parts are required. An IPv6 literal splits into more than two parts on ':' and is
            // rejected.
            if (parts.Length > 2 || parts[0].Split('.').Length != 4 || !System.Net.IPAddress.TryParse(parts[0], out _)) { return false; }
            return parts.Length == 1 || (Int32.TryParse(parts[1], out Int32 port) && port > 0 && port < 65536);
        }

        public void Refresh()
        {
            onConsole?.Invoke(SOLNOTECMessages.cAxisRefresh);
            polling.PollNow();
        }

        void poll()                                                                         // rediscover, re-validate, refresh state
        {
            onConsole?.Invoke(SOLNOTECMessages.cAxisPoll);
            try
            {
                if (disposed) { return; }
                String user, pass;
                lock (stateLock) { user = login; pass = loginPassword; }
                List<AxisCamera> changed = new();                                                  // cameras whose details changed
                Boolean newlyRefused = false;
                lock (linkLock)
                {
                    foreach (AxisCamera camera in Cameras)
                    {
                        String before = camera.ToString();
                        Boolean wasRefused = camera.isRefused;
                        // Cameras that are refused or unavailable are revalidated directly.
                        // Reachable ones first go through poll() and are revalidated only when it
                        // fails.
                        if (camera.isRefused || !camera.isAvailable) { camera.authorise(user, pass); } // unreachable cameras or invalid logins: validate again
                        else if (!camera.poll()) { camera.authorise(user, pass); }                   // reachable but failing: reauthenticate
                        // A changed ToString() counts as a detail change worth an update.
                        if (before != camera.ToString()) { changed.Add(camera); }
                        // Only a transition into refusal counts, so a persistent refusal is
                        // reported once until it clears.
                        if (camera.isRefused && !wasRefused) { newlyRefused = true; }
                    }
                    // The mDNS browse runs only when there is a coverage gap; otherwise the cycle
                    // skips it.
                    if (Cameras.Count == 0 || Silent.Count > 0 || Cameras.Any(camera => !camera.isValidated)) { discover(); } // coverage: none found, silent or not validated
                    reconcile();                                                            // merge duplicates surfaced by rediscovery
                }
                if (disposed) { return; }
                // update() drops cameras that were never published.
                foreach (AxisCamera camera in changed) { update(camera); }                          // camera details changed: update the UI
                if (newlyRefused) { onError?.Invoke(SOLNOTECMessages.cAxisInvalidLogin + String.Join(SOLNOTECMessages.cCodeFeedbackDelimitor, Refused.Select(camera => camera.ToString())) + SOLNOTECMessages.cAxisWrongLogin);
                    onInvalidLogin?.Invoke(); }  // invalid login -> controller tickicon error
                foreach (AxisCamera camera in Cameras) { publish(camera); }                          // publish cameras that became available
                foreach (AxisCamera camera in Cameras.Where(existing => !existing.isValidated)) { camera.openEvents(); } // still unvalidated after rediscovery: report
                isOnline = Cameras.Any(camera => camera.isAvailable);
            }
            catch (Exception ex) { onException?.Invoke(SOLNOTECMessages.cAxisPoll, ex); }
        }

        void publish(AxisCamera camera)                                                     // add a found camera to the UI collection once
        {
            onConsole?.Invoke(String.Format(SOLNOTECMessages.cAxisPublish, camera));
            // Only available cameras with a non-empty ID reach the UI.
            if (disposed || !camera.isAvailable || String.IsNullOrEmpty(camera.ID)) { return; }
            // The check and the add happen under one lock, so onAdd fires at most once per
            // instance.
            lock (stateLock) { if (published.Any(existing => existing == camera)) { return; } published.Add(camera); }   // by reference
            onConsole?.Invoke(String.Format(SOLNOTECMessages.cAxisPublished, camera));
            onAdd?.Invoke(camera);
        }

        void reconcile()                                                                    // caller holds linkLock
        {
            onConsole?.Invoke(SOLNOTECMessages.cAxisReconcile);
            List<AxisCamera> merged = new();
            lock (stateLock)
            {
                // Refused cameras are excluded, so a refusal is never merged away.
                foreach (IGrouping<String, AxisCamera> group in cameras.Where(camera => !camera.isRefused).GroupBy(camera => camera.ID).Where(duplicates => duplicates.Count() > 1).ToList())
                {
                    // Keeping the published instance means the UI's reference stays the live
                    // camera.
                    AxisCamera kept = group.FirstOrDefault(isPublished) ?? group.First();                               // the published one survives
                    // Cameras that share an ID but are not the same platform stay in the list.
                    merged.AddRange(group.Where(camera => camera != kept && camera.isSamePlatform(kept)));
                }
                // Removal happens under the lock, while disposal runs after the lock is released.
                foreach (AxisCamera camera in merged) { cameras.Remove(camera); }
            }
            foreach (AxisCamera camera in merged) { onConsole?.Invoke(String.Format(SOLNOTECMessages.cAxisMergedDisposing, camera)); camera.Dispose(); }
        }

        internal void update(AxisCamera camera)
        {
            onConsole?.Invoke(String.Format(SOLNOTECMessages.cAxisUpdateCamera, camera));
            lock (stateLock) { if (!published.Contains(camera)) { return; } }                       // not published
            onUpdate?.Invoke(camera);
        }

        internal void sendMotion(AxisCamera camera, Boolean motion)
        {
            onConsole?.Invoke(String.Format(SOLNOTECMessages.cAxisSendMotion, camera.Name, motion));
            onMotion?.Invoke(camera, motion);
        }

        internal void sendEvent(AxisCamera camera, String cameraEvent)
        {
            onConsole?.Invoke(SOLNOTECMessages.cAxisSendEvent + camera.Name + 0110 + cameraEvent);
            onCameraEvent?.Invoke(camera, cameraEvent);
        }

        internal void sendAlert(String alert)
        {
            onConsole?.Invoke(SOLNOTECMessages.cAxisSendAlert + alert);
            onError?.Invoke(alert);
        }

        AxisCamera create(String name, String address, Int32 port)
        {
            onConsole?.Invoke(String.Format(SOLNOTECMessages.cCameraNew, address, port));
            AxisCamera camera = new(this, name, address, port) { onException = onException };
            camera.setConsole(onConsole);
            return camera;
        }

        // callers hold stateLock
        Boolean isPublished(AxisCamera camera) { return published.Contains(camera); }
    }
}
