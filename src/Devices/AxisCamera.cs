/*
 * Drives one Axis camera: it identifies the camera over digest-authenticated HTTPS JSON calls,
 * keeps a microphone mute as a named virtual input on the camera, and listens for camera events
 * over a WebSocket. authorise must run first, because it binds the HTTP link and credentials that
 * poll, setMute, readMask and openEvents reuse. openEvents fetches a token, opens the socket and,
 * once it opens, sends an events:configure request built from one of SOLNOTECAxis.topicLists.
 * Notifications pass through socketMessage into per-trigger state and then to the owner as events.
 * When a socket drops, its triggers are cleared and a timer reopens it after cReopenSeconds. The
 * sync lock guards the socket, timer, address and HTTP use, while the trigger collections share a
 * lock on triggerStates.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Crestron.DeviceDrivers.SDK;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SOLNOTEC.Devices
    {
    /// <summary>
    /// Controls one Axis camera over its port 443 VAPIX API.  Read-only
    /// events ride a WebSocket push subscription.
    /// </summary>
    public partial class AxisCamera : SOLNOTECRelayDevice, IDisposable
        {
        /// <summary>
        /// Name of the virtual input that stands for the mute; readMask matches it after trimming
        /// and ignoring case, and setMute creates it under this name when it is missing.
        /// </summary>
        public const string cMaskName = "SOLNOTEC Mute";
        /// <summary>
        /// Used whenever the constructor or redirect gets a port of zero or less, e.g. portNumber 0
        /// becomes 443.
        /// </summary>
        public const int defaultPort = 443;
        /// <summary>
        /// Delay in seconds before the timer set by scheduleReopen calls openEvents again.
        /// </summary>
        public const int cReopenSeconds = 15;
        /// <summary>
        /// Given to every push connection as its SilentSeconds.
        /// </summary>
        public const int cSilentSeconds = 90;
        /// <summary>
        /// Nothing here sets ID, and authorise only compares the camera's serial against ID when ID
        /// is non-empty, so the first successful authorise adopts whatever serial the camera
        /// reports.
        /// </summary>
        internal AxisCamera(SOLNOTECAxis axis, string hostName, string address, int portNumber)
            {
            setOwner(axis);
            setHost(hostName ?? string.Empty);
            Address = address;
            setPort(portNumber > 0 ? portNumber : defaultPort);
            Manufacturer = "Axis";
            hasTransition = false;
            // Leaves isOn false and state Opened, so a new camera counts as unmuted until readMask
            // says otherwise.
            isInitialized = true;
            setMuted(false);
            }
        SOLNOTECAxis owner;
        public SOLNOTECAxis Owner
            {
            get { return owner; }
            }
        void setOwner(SOLNOTECAxis value)
            {
            owner = value;
            }
        string host = string.Empty;
        public string Host
            {
            get { return host; }
            }
        void setHost(string value)
            {
            host = value;
            }
        int port = defaultPort;
        public int Port
            {
            get { return port; }
            }
        void setPort(int value)
            {
            port = value;
            }
        string productNumber = string.Empty;
        public string ProductNumber
            {
            get { return productNumber; }
            }
        void setProductNumber(string value)
            {
            productNumber = value;
            }
        string productName = string.Empty;
        public string ProductName
            {
            get { return productName; }
            }
        void setProductName(string value)
            {
            productName = value;
            }
        /// <summary>
        /// Set only by authorise, and only when readInputCount returns 0 or more, so a failed count
        /// keeps the previous value.
        /// </summary>
        int inputCount;
        public int Inputs
            {
            get { return inputCount; }
            }
        void setInputs(int value)
            {
            inputCount = value;
            }
        /// <summary>
        /// Null means no virtual input named cMaskName was found on the last successful readMask.
        /// </summary>
        int? maskId;
        public int? MaskId
            {
            get { return maskId; }
            }
        void setMaskId(int? value)
            {
            maskId = value;
            }
        /// <summary>
        /// True only while a socket object is held and reports itself connected.
        /// </summary>
        public bool isListening
            {
            get { return socket != null && socket.Connected; }
            }
        /// <summary>
        /// Copied from whether the last HTTP call was refused, in authorise, poll and openEvents;
        /// while it is true, scheduleReopen does nothing.
        /// </summary>
        bool refused;
        public bool isRefused
            {
            get { return refused; }
            }
        void setRefused(bool value)
            {
            refused = value;
            }
        /// <summary>
        /// True while activeTriggers holds at least one trigger.
        /// </summary>
        bool motion;
        public bool isMotion
            {
            get { return motion; }
            }
        void setMotion(bool value)
            {
            motion = value;
            }
        public override string ToString()
            {
            return string.Format
                (
                "{0}({1}): {2}:{3} {4} {5} Inputs={6}",
                ID,
                Name,
                Address,
                Port,
                isAvailable ? "Online" : "Offline",
                isOn ? "on" : "off",
                Inputs
                );
            }
        /// <summary>
        /// Releases the push connection and its timer.
        /// </summary>
        public void Dispose()
            {
            onConsole?.Invoke("Dispose: " + Name);
            // The socket and timer are taken out under the lock and disposed outside it. Setting
            // disposed stops setMute, openEvents and scheduleReopen from starting new work.
            CPLLCWS link;
            SOLNOTECTimer timer;
            lock(sync)
                {
                disposed = true;
                link = socket;
                timer = reopenTimer;
                // With socket null, callbacks from the old link fail their link == socket checks
                // and do nothing.
                socket = null;
                reopenTimer = null;
                }
            try
                {
                timer?.Dispose();
                link?.Dispose();
                http.Dispose();
                }
            catch(Exception ex)
                {
                onException?.Invoke("Dispose", ex);
                }
            }
        /// <summary>
        /// Hands the console writer to the HTTP helper and to any socket already held. The helper
        /// receives the onException value current at the time of this call.
        /// </summary>
        internal void setConsole(Action<string> console)
            {
            onConsole = console;
            http.onConsole = console;
            http.onException = onException;
            if (socket != null)
                socket.onConsole = console;
            }
        public string StreamUri
            {
            // Built from Address with the fixed port 8441, not from Port.
            get { return "rtsps://" + Address + ":8441/axis-media/media.amp"; }
            }
        public string SnapshotUri
            {
            get { return "https://" + Address + "/axis-cgi/jpg/image.cgi"; }
            }
        /// <summary>
        /// Guards socket, reopenTimer, subscribed, Address and Port, and serialises every HTTP
        /// exchange on the shared http object.
        /// </summary>
        readonly object sync = new object();
        /// <summary>
        /// Held with TryEnter by openEvents, so only one connect attempt runs at a time.
        /// </summary>
        readonly object connectSync = new object();
        readonly SOLNOTECHttp http = new SOLNOTECHttp(false, true);
        /// <summary>
        /// Last known state of each trigger key, shared by updateMotion, clearTriggers and changed
        /// under a lock on this dictionary.
        /// </summary>
        readonly Dictionary<string, bool> triggerStates = new Dictionary<string, bool>();
        /// <summary>
        /// Motion triggers that are currently active; motion is true exactly while this set is
        /// non-empty.
        /// </summary>
        readonly HashSet<string> activeTriggers = new HashSet<string>();
        /// <summary>
        /// Triggers that were active when clearTriggers ran; updateMotion uses them to recognise a
        /// replayed state just after resubscribing.
        /// </summary>
        readonly HashSet<string> clearedTriggers = new HashSet<string>();
        CPLLCWS socket;
        SOLNOTECTimer reopenTimer;
        bool subscribed;
        /// <summary>
        /// Index into SOLNOTECAxis.topicLists; socketMessage only ever increments it, and subscribe
        /// clamps it to the last list.
        /// </summary>
        int topicListIndex;
        volatile bool disposed;
        /// <summary>
        /// Environment.TickCount taken when the current socket opened; updateMotion measures its
        /// replay window from it.
        /// </summary>
        volatile int subscribedAt;
        /// <summary>
        /// The host name is updated even when address and port are unchanged. A real change drops
        /// the current socket through discardEvents, and nothing here reopens it.
        /// </summary>
        internal void redirect(string hostName, string address, int portNumber)
            {
            onConsole?.Invoke(string.Format("{0} redirected to {1}:{2}", Name, address, portNumber));
            if (!string.IsNullOrEmpty(hostName))
                {
                this.setHost(hostName);
                }
            if (address == Address && portNumber == Port)
                {
                return;
                }
            lock(sync)
                {
                Address = address;
                this.setPort(portNumber > 0 ? portNumber : defaultPort);
                }
            discardEvents();
            }
        internal bool authorise(string user, string password)
            {
            onConsole?.Invoke(string.Format("Authorising {0}:{1}", Address, Port));
            try
                {
                lock(sync)
                    {
                    // Binds the shared HTTP helper to the camera's base URL; every later relative
                    // path in this class resolves against it, so authorise must precede the other
                    // calls.
                    http.Link(string.Format("https://{0}:{1}", Address, Port), 10, "application/json");
                    http.ClearDefaultHeaders();
                    http.AddDigestAuthentication(user ?? string.Empty, password ?? string.Empty);
                    var outcome = http.postString("/axis-cgi/param.cgi", "{\"method\":\"listProperties\",\"apiVersion\":\"1.0\",\"context\":\"SOLNOTEC\",\"params\":{\"group\":\"root.Brand;root\"}}", null, "application/json");
                    // Set before success is checked, so a later successful call clears an earlier
                    // refusal.
                    this.setRefused(http.Outcome == HttpOutcome.Refused);
                    if (!http.Succeeded)
                        {
                        onConsole?.Invoke("Unable to read " + Address + ": " + (http.Answered ? string.Format("HTTP {0}", http.Status) : http.NoAnswerReason));
                        isAvailable = false;
                        return false;
                        }
                    // A reply without data.propertyList returns false and leaves isAvailable as it
                    // was.
                    var properties = JObject.Parse(outcome)["data"]?["propertyList"] as JObject;
                    if (properties == null)
                        {
                        return false;
                        }
                    var serial = properties.Value<string>("SerialNumber") ?? string.Empty;
                    // Once ID is known, a different serial at this address counts as the wrong
                    // camera and marks it unavailable.
                    if (!string.IsNullOrEmpty(ID) && serial != ID)
                        {
                        onConsole?.Invoke("Unable to read " + Address + ": identity " + serial + " not " + ID);
                        isAvailable = false;
                        return false;
                        }
                    SerialNumber = serial;
                    this.setProductNumber(properties.Value<string>("ProdNbr") ?? string.Empty);
                    this.setProductName(properties.Value<string>("ProdShortName") ?? string.Empty);
                    FirmwareVersion = properties.Value<string>("Version") ?? string.Empty;
                    Model = ProductNumber;
                    MAC = SerialNumber;
                    // An empty serial returns false even though model, firmware and MAC were
                    // already overwritten above.
                    if (SerialNumber == string.Empty)
                        {
                        return false;
                        }
                    ID = SerialNumber;
                    Name = string.Format("Axis {0} {1}", ProductNumber, SerialNumber).Trim();
                    // A result of -1 (no answer) keeps the last known input count.
                    var inputs = this.readInputCount();
                    if (inputs >= 0)
                        {
                        this.setInputs(inputs);
                        }
                    // Also sets the mute state from the camera, so isOn is current once authorise
                    // succeeds.
                    this.readMask();
                    isAvailable = true;
                    }
                return true;
                }
            catch(Exception ex)
                {
                onException?.Invoke("Unable to read " + Address, ex);
                }
            return false;
            }
        /// <summary>
        /// Counts the I/O ports the camera carries, at most 8; -1 when the
        /// camera did not answer and 0 on an answer that had none.
        /// </summary>
        int readInputCount()
            {
            onConsole?.Invoke("Counting I/O ports: " + Name);
            // The reply is parsed as text after the first '='. For example, "…NbrOfPorts=4" gives
            // 4, "…=12" is capped to 8, and "…=0" or a non-number gives 0.
            var ports = http.getString("/axis-cgi/param.cgi?action=list&group=IOPort.NbrOfPorts", 1);
            if (!http.Succeeded || ports == null)
                {
                return -1;
                }
            var equals = ports.IndexOf('=');
            // An '=' at index 0 or no '=' at all counts as an answer with no ports.
            if (equals <= 0
                || !int.TryParse(ports.Substring(equals + 1).Trim(), out var count)
                || count <= 0)
                {
                return 0;
                }
            return Math.Min(count, 8);
            }
        /// <summary>
        /// Reads the mute mask's id and state from the camera's virtual
        /// inputs and updates the mute state.
        /// </summary>
        bool readMask()
            {
            onConsole?.Invoke("Reading mask: " + Name);
            var outcome = http.getString("/axis-cgi/io/virtualinput/list.cgi", 1);
            // A reply that starts with "Error", after any leading '#', spaces or tabs, counts as a
            // failure. Each failure returns false without touching MaskId or the mute state.
            if (!http.Succeeded || string.IsNullOrWhiteSpace(outcome) || isError(outcome))
                {
                onConsole?.Invoke("Reading mask: " + Name + ": " + (http.Answered ? string.Format("HTTP {0}: {1}", http.Status, outcome) : http.NoAnswerReason));
                return false;
                }
            JToken parsed;
            try
                {
                parsed = JToken.Parse(outcome);
                }
            catch(Exception ex)
                {
                onConsole?.Invoke("Reading mask: " + Name + " unparsable: " + ex.Message + " in " + outcome);
                return false;
                }
            // Cleared before scanning, so when no entry has the mask name, MaskId stays null and
            // the camera reads as unmuted.
            setMaskId(null);
            var enabled = false;
            foreach (var entry in maskEntries(parsed))
                {
                // The first entry whose trimmed name matches wins; later duplicates are ignored.
                if (string.Equals((entry.Value<string>("name") ?? string.Empty).Trim(), cMaskName, StringComparison.OrdinalIgnoreCase))
                    {
                    setMaskId(parseMaskId(entry["id"]));
                    enabled = isTrue(entry["enabled"]);
                    break;
                    }
                }
            // Muted only when the mask exists and is enabled; an enabled entry with an unparsable
            // id reads as unmuted.
            setMuted(MaskId.HasValue && enabled);
            return true;
            }
        /// <summary>
        /// Finds the list of inputs in whichever shape the reply has. Search order is data.inputs,
        /// then a top-level inputs, then the root itself if it is an array, then the first nested
        /// array that holds at least one object. Only object items are yielded; otherwise the
        /// result is empty.
        /// </summary>
        static IEnumerable<JObject> maskEntries(JToken root)
            {
            var list = root.SelectToken("data.inputs") as JArray ?? root.SelectToken("inputs") as JArray;
            if (list == null)
                {
                if (root.Type == JTokenType.Array)
                    {
                    list = (JArray)root;
                    }
                else
                    {
                    var container = root as JContainer;
                    list = container == null
                        ? null
                        : container.Descendants().OfType<JArray>().FirstOrDefault(candidate => candidate.OfType<JObject>().Any());
                    }
                }
            if (list != null)
                {
                return list.OfType<JObject>();
                }
            return Enumerable.Empty<JObject>();
            }
        /// <summary>
        /// Leading 'M' or 'm' characters are stripped before parsing. For example, "M3" and "3"
        /// both give 3, "mM7" gives 7, and "Mx" or a missing token gives null.
        /// </summary>
        static int? parseMaskId(JToken token)
            {
            var text = token?.ToString() ?? string.Empty;
            if (!int.TryParse(text.Trim().TrimStart('M', 'm'), out var id))
                {
                return null;
                }
            return id;
            }
        /// <summary>
        /// Null counts as empty. For example, "# Error: bad id" is true, while "OK" is false.
        /// </summary>
        static bool isError(string answer)
            {
            return (answer ?? string.Empty).TrimStart('#', ' ', '\t').StartsWith("Error", StringComparison.OrdinalIgnoreCase);
            }
        /// <summary>
        /// A JSON boolean is taken as it is. Any other token is compared as lower-case text, so
        /// "true", "Activate", "1", "on" and the number 1 are true, while "0", "off" and null are
        /// false.
        /// </summary>
        internal static bool isTrue(JToken token)
            {
            if (token == null)
                {
                return false;
                }
            if (token.Type == JTokenType.Boolean)
                {
                return token.Value<bool>();
                }
            var text = token.ToString().Trim().ToLowerInvariant();
            return text == "true" || text == "activate" || text == "1" || text == "on";
            }
        /// <summary>
        /// isOn mirrors the mute, and the relay state reads Closed while muted and Opened while
        /// unmuted.
        /// </summary>
        internal void setMuted(bool muted)
            {
            onConsole?.Invoke(string.Format("{0} muted = {1}", Name, muted));
            isOn = muted;
            state = muted ? SOLNOTECMoveState.Closed : SOLNOTECMoveState.Opened;
            }
        /// <summary>
        /// Mutes the camera's microphone mask.
        /// </summary>
        public override void setClose()
            {
            onConsole?.Invoke("Muting: " + Name);
            setMute(true);
            }
        /// <summary>
        /// Unmutes the camera's microphone mask.
        /// </summary>
        public override void setOpen()
            {
            onConsole?.Invoke("Unmuting: " + Name);
            setMute(false);
            }
        /// <summary>
        /// Flips the mute.
        /// </summary>
        public void setToggle()
            {
            onConsole?.Invoke("Toggle: " + Name);
            // Uses the cached isOn; setMute then rereads the mask before acting.
            setMute(!isOn);
            }
        /// <summary>
        /// Mutes or unmutes the microphone mask.
        ///
        /// Creates the mask before muting when it is missing.  Reads the
        /// mask state first, so the camera need not be polled beforehand.
        /// </summary>
        /// <param name="on">
        /// True mutes, false unmutes.
        /// </param>
        public void setMute(bool on)
            {
            // The whole read, create, switch and reread sequence runs under sync, so it cannot
            // interleave with poll or another setMute on the shared HTTP helper.
            onConsole?.Invoke(string.Format("{0} setMute({1})", Name, on));
            try
                {
                var was = isOn;
                string failure = null;
                lock(sync)
                    {
                    if (disposed)
                        {
                        return;
                        }
                    // Refreshes isOn and MaskId from the camera, so the comparison with on below
                    // uses the camera's actual state.
                    this.readMask();
                    // Only muting creates the mask; unmuting a camera with no mask sends nothing
                    // and leaves it unmuted.
                    if (on
                        && !MaskId.HasValue)
                        {
                        var outcome = http.getString("/axis-cgi/io/virtualinput/getid.cgi?name=" + Uri.EscapeDataString(cMaskName) + "&create=yes", 1);
                        if (!http.Succeeded || isError(outcome))
                            {
                            failure = Name + " mute failed: " + (http.Answered ? string.Format("HTTP {0} {1}", http.Status, outcome).Trim() : http.NoAnswerReason) + ".";
                            }
                        // Rereads so MaskId picks up the new input's id. If creation failed,
                        // MaskId stays null and the switch step below is skipped.
                        this.readMask();
                        }
                    // Nothing is sent when the camera is already in the requested state.
                    if (MaskId.HasValue
                        && isOn != on)
                        {
                        // For example, muting with mask id 3 requests
                        // /axis-cgi/io/virtualinput/activate.cgi?id=3.
                        var outcome = http.getString(string.Format("/axis-cgi/io/virtualinput/{1}.cgi?id={0}", MaskId, on ? "activate" : "deactivate"), 1);
                        if (!http.Succeeded || isError(outcome))
                            {
                            failure = Name + " mute failed: " + (on ? "on" : "off") + " - " + (http.Answered ? string.Format("HTTP {0} {1}", http.Status, outcome).Trim() : http.NoAnswerReason) + ".";
                            }
                        // Rereads so isOn reflects what the camera reports after the switch, not
                        // the requested value.
                        this.readMask();
                        }
                    // Taken from whichever HTTP call ran last in this sequence.
                    isAvailable = http.Answered;
                    }
                onConsole?.Invoke(string.Format("{0} setMute {1} => {2} (was {3})", Name, on, this.isOn, was));
                // The owner is told after the lock is released, and update runs even after a failure.
                if (failure != null)
                    {
                    Owner.sendAlert(failure);
                    }
                Owner.update(this);
                }
            catch(Exception ex)
                {
                onException?.Invoke("Unable to mute: " + Name, ex);
                }
            }
        /// <summary>
        /// Re-reads the serial and compares it with ID. A failed request yields an empty serial,
        /// which differs from any known ID, so the camera is marked unavailable.
        /// </summary>
        internal bool poll()
            {
            onConsole?.Invoke("Polling " + Name);
            try
                {
                lock(sync)
                    {
                    var outcome = http.postString("/axis-cgi/param.cgi", "{\"method\":\"listProperties\",\"apiVersion\":\"1.0\",\"context\":\"SOLNOTEC\",\"params\":{\"group\":\"root\"}}", null, "application/json");
                    string serial;
                    if (!http.Succeeded)
                        {
                        serial = string.Empty;
                        }
                    else
                        {
                        serial = JObject.Parse(outcome)["data"]?["propertyList"]?.Value<string>("SerialNumber") ?? string.Empty;
                        }
                    if (serial != ID)
                        {
                        onConsole?.Invoke("Polling " + Name + ": " + (http.Succeeded ? "is " + serial + " not " + Address : "no response"));
                        this.setRefused(http.Outcome == HttpOutcome.Refused);
                        isAvailable = false;
                        return false;
                        }
                    // The mask is read only after the identity check passes, so a wrong camera
                    // never changes the mute state.
                    this.readMask();
                    isAvailable = true;
                    }
                return true;
                }
            catch(Exception ex)
                {
                onException?.Invoke("Polling " + Name, ex);
                }
            return false;
            }
        /// <summary>
        /// Every event the camera raises: motion, mute, record, and an on
        /// and an off event for each input the camera carries.
        /// </summary>
        public List<string> events()
            {
            onConsole?.Invoke("Events: " + Name);
            var result = new List<string>
                {
                "motion",
                "mute",
                "record"
                };
            for (var n = 1; n <= Inputs; n++)
                {
                result.Add(SOLNOTECAxis.inputOn(n));
                result.Add(SOLNOTECAxis.inputOff(n));
                }
            return result;
            }
        internal void openEvents()
            {
            onConsole?.Invoke(string.Format("Connecting {0} listening={1}", Name, isListening));
            // A second concurrent caller, such as the reopen timer, returns at once instead of
            // waiting for the attempt already running.
            if (!Monitor.TryEnter(connectSync))
                {
                return;
                }
            try
                {
                // Runs only when no socket is held; a live or pending socket is left alone.
                if (disposed
                    || socket != null)
                    {
                    return;
                    }
                this.discardEvents();
                string token;
                var was = isAvailable;
                lock(sync)
                    {
                    var source = http.getString("/axis-cgi/eventinstance/geteventinstances.cgi", 1);
                    // The token comes from the event instances reply. An empty token stops the
                    // attempt and sets availability from whether the camera answered and was not
                    // refused.
                    token = http.Succeeded ? this.readToken(source) : string.Empty;
                    if (token == string.Empty)
                        {
                        onConsole?.Invoke("Connect: " + Name + ": " + (http.Answered ? string.Format("HTTP {0}", http.Status) : http.NoAnswerReason) + ".");
                        this.setRefused(http.Outcome == HttpOutcome.Refused);
                        isAvailable = http.Answered && !isRefused;
                        }
                    }
                if (token == string.Empty)
                    {
                    // A change of availability is told to the owner after the lock is released.
                    if (isAvailable != was)
                        {
                        // Changes in availability are reported to the owner outside the lock.
                        Owner.update(this);
                        }
                    // Reschedules only when the camera still counts as available and not refused;
                    // scheduleReopen checks both.
                    this.scheduleReopen();
                    return;
                    }
                var link = new CPLLCWS
                    {
                    UseOwnClient = true,
                    SilentSeconds = cSilentSeconds,
                    onConsole = onConsole,
                    onException = onException
                    };
                // Each callback captures its own link, so events from a replaced or discarded
                // socket are ignored by the link == socket checks.
                link.onOpened = () =>
                    this.socketOpened(link);
                link.onMessageReceived = message =>
                    {
                    if (this.isCurrent(link))
                        {
                        this.socketMessage(message);
                        }
                    };
                link.onClosed = () =>
                    this.socketDropped(link, "closed");
                link.onError = message =>
                    this.socketDropped(link, message);
                CPLLCWS displaced;
                lock(sync)
                    {
                    // If Dispose ran while the token was fetched, the new link itself is disposed
                    // and the method returns. Otherwise any socket stored meanwhile is replaced
                    // and disposed.
                    displaced = disposed ? link : socket;
                    if (!disposed)
                        {
                        socket = link;
                        // Stays false until socketOpened runs for this link.
                        subscribed = false;
                        }
                    }
                if (displaced != null)
                    {
                    try
                        {
                        displaced.Dispose();
                        }
                    catch
                        {
                        }
                    if (displaced == link)
                        {
                        return;
                        }
                    }
                // The token goes into the sc query parameter, escaped, on the same address and
                // port as the HTTP calls.
                link.Link(string.Format("wss://{0}:{1}?sc={2}", Address, Port, Uri.EscapeDataString(token)));
                link.Open();
                }
            catch(Exception ex)
                {
                onException?.Invoke("Connect: " + Name, ex);
                }
            finally
                {
                // Released in finally so that a thrown exception cannot block every later connect
                // attempt.
                Monitor.Exit(connectSync);
                }
            }
        /// <summary>
        /// Ignores an open from a socket that has since been replaced. Recording the open time
        /// starts the replay window that updateMotion uses.
        /// </summary>
        void socketOpened(CPLLCWS link)
            {
            onConsole?.Invoke("Subscribed: " + Name);
            lock(sync)
                {
                if (link != socket)
                    {
                    return;
                    }
                subscribed = true;
                subscribedAt = Environment.TickCount;
                }
            this.subscribe(link);
            }
        /// <summary>
        /// Out-of-range indexes use the last list; for example, index 5 with three lists uses list
        /// 2. Each topic becomes one filter with alert set to true.
        /// </summary>
        void subscribe(CPLLCWS link)
            {
            onConsole?.Invoke(string.Format("Subscribing {0} to topic list {1}", Name, topicListIndex));
            var topics = SOLNOTECAxis.topicLists[Math.Min(topicListIndex, SOLNOTECAxis.topicLists.Length - 1)];
            var message = new JObject
                {
                ["apiVersion"] = "1.0",
                ["context"] = "events",
                ["method"] = "events:configure",
                ["params"] = new JObject
                {
                ["eventFilterList"] = new JArray(topics.Select(topic => new JObject
                    {
                    ["topicFilter"] = topic,
                    ["alert"] = true
                    }))
                }
                };
            link.Send(message.ToString(Formatting.None));
            }
        void socketMessage(string text)
            {
            onConsole?.Invoke("Message: " + Name + ": " + text);
            try
                {
                var envelope = JObject.Parse(text);
                var method = envelope.Value<string>("method") ?? string.Empty;
                // A configure reply with no result field ends here. One that carries a result
                // advances to the next topic list and resends on the current socket; at the last
                // list, the owner gets an alert instead.
                if (method == "events:configure")
                    {
                    if (envelope["result"] == null)
                        {
                        return;
                        }
                    if (topicListIndex >= SOLNOTECAxis.topicLists.Length - 1)
                        {
                        Owner.sendAlert(string.Format("{0} rejected every topic subscription: {1}.", Name, envelope["result"]));
                        return;
                        }
                    topicListIndex++;
                    onConsole?.Invoke(string.Format("Retrying {0} ({1}) with topic list {2}", Name, envelope["result"], topicListIndex));
                    var current = socket;
                    if (current != null)
                        {
                        this.subscribe(current);
                        }
                    return;
                    }
                if (method != "events:notify")
                    {
                    return;
                    }
                var notification = envelope["params"]?["notification"];
                var topic = notification?.Value<string>("topic") ?? string.Empty;
                var declaration = notification?["message"]?["declaration"] as JObject;
                var message = notification?["message"]?["data"] as JObject;
                if (message == null)
                    {
                    return;
                    }
                // This check comes before the generic mute check, so Trigger/Mute topics are
                // handled as motion triggers, not as mute events.
                if (topic.IndexOf("tns1:Device/tnsaxis:IO/VirtualInput", StringComparison.OrdinalIgnoreCase) >= 0
                    || topic.IndexOf("tns1:Device/Trigger/Mute", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                    // The key joins the topic with the declaration's JSON text, so each declared
                    // source keeps its own state.
                    var name = string.Format("{0}:{1}", topic, declaration);
                    var state = isTrue(message["active"] ?? message["state"] ?? message["triggerData"]);
                    this.updateMotion(name, state);
                    return;
                    }
                // Any other topic containing "mute" raises the mute event only for a true state,
                // and keeps no state.
                if (topic.IndexOf("mute", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                    if (isTrue(message["muted"] ?? message["state"]))
                        {
                        Owner.sendEvent(this, "mute");
                        }
                    return;
                    }
                if (topic.IndexOf("tns1:Device/tnsaxis:Storage/Recording", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                    // Only a rising edge raises "record", because raiseTrigger reports only
                    // changes to active.
                    this.raiseTrigger(string.Format("Device/tnsaxis:Storage/Recording:{0}", declaration), isTrue(message["status"] ?? message["state"]), "record");
                    return;
                    }
                // The rule number maps to an input number plus one; for example, RuleID 0 gives
                // input 1 under the key "action-1". A negative or non-numeric RuleID is ignored,
                // and other topics fall through with no effect.
                if (topic.EndsWith("action-rule-active", StringComparison.OrdinalIgnoreCase)
                    || topic.EndsWith("action-rule/active", StringComparison.OrdinalIgnoreCase))
                    {
                    var ruleText = declaration?.Value<string>("RuleID") ?? string.Empty;
                    if (!int.TryParse(ruleText, out var rule) || rule < 0)
                        {
                        return;
                        }
                    var input = rule + 1;
                    var on = isTrue(message["triggerData"] ?? message["state"]);
                    // Both edges are reported, as inputOn or inputOff, but only when the state
                    // actually changed.
                    if (this.changed(string.Format("action-{0}", input), on))
                        {
                        Owner.sendEvent(this, on ? SOLNOTECAxis.inputOn(input) : SOLNOTECAxis.inputOff(input));
                        }
                    }
                }
            catch(Exception ex)
                {
                onException?.Invoke("Message: " + Name, ex);
                }
            }
        void raiseTrigger(string trigger, bool active, string eventName)
            {
            onConsole?.Invoke(string.Format("{0}: {1} = {2}", Name, trigger, active));
            if (this.changed(trigger, active)
                && active)
                {
                Owner.sendEvent(this, eventName);
                }
            }
        void updateMotion(string trigger, bool active)
            {
            onConsole?.Invoke(string.Format("{0}: {1} = {2}", Name, trigger, active));
            bool moving;
            int elapsed;
            bool wasNew;
            bool motionChanged;
            // State is changed under the trigger lock, and the owner is called only after the lock
            // is released.
            lock(triggerStates)
                {
                elapsed = Environment.TickCount - this.subscribedAt;
                // Remove runs first, so each cleared mark is consumed by the next notification for
                // that trigger. elapsed >= 0 rejects a TickCount wrap. For example, a trigger
                // cleared at a drop that reports active 2000 ms after resubscribing is a replay.
                var isReplay = this.clearedTriggers.Remove(trigger)
                    && active
                    && elapsed >= 0
                    && elapsed < 10000;
                var known = triggerStates.TryGetValue(trigger, out var was);
                this.triggerStates[trigger] = active;
                // A replay still counts toward activeTriggers and motion, but raises no new
                // "motion" event, and neither does a trigger that was already active.
                wasNew = active && !isReplay && !(known && was);
                if (active)
                    {
                    this.activeTriggers.Add(trigger);
                    }
                else
                    {
                    this.activeTriggers.Remove(trigger);
                    }
                moving = this.activeTriggers.Count > 0;
                // The owner hears sendMotion only when the overall motion flag flips, not for each
                // trigger.
                motionChanged = moving != isMotion;
                this.setMotion(moving);
                }
            if (wasNew)
                {
                Owner.sendEvent(this, "motion");
                }
            if (motionChanged)
                {
                Owner.sendMotion(this, moving);
                }
            }
        /// <summary>
        /// Each active trigger is marked as cleared and reset to false. The owner gets
        /// sendMotion(false) only when motion was on.
        /// </summary>
        void clearTriggers()
            {
            onConsole?.Invoke("Clearing events: " + Name);
            lock(triggerStates)
                {
                foreach (var trigger in this.activeTriggers)
                    {
                    this.clearedTriggers.Add(trigger);
                    triggerStates[trigger] = false;
                    }
                activeTriggers.Clear();
                if (!isMotion)
                    {
                    return;
                    }
                this.setMotion(false);
                }
            Owner.sendMotion(this, false);
            }
        /// <summary>
        /// An unseen trigger counts as changed only when it is active. For example, first seen
        /// false gives false, first seen true gives true, and true then false gives true.
        /// </summary>
        bool changed(string trigger, bool active)
            {
            onConsole?.Invoke(string.Format("{0}: {1} = {2} changed", Name, trigger, active));
            lock(triggerStates)
                {
                var known = triggerStates.TryGetValue(trigger, out var was);
                triggerStates[trigger] = active;
                return known
                    ? was != active
                    : active;
                }
            }
        bool isCurrent(CPLLCWS link)
            {
            lock(sync)
                {
                return link == socket;
                }
            }
        /// <summary>
        /// A drop from a socket that has already been replaced is ignored. For the current socket,
        /// the link is disposed, triggers are cleared, and a reopen is scheduled.
        /// </summary>
        void socketDropped(CPLLCWS link, string reason)
            {
            onConsole?.Invoke("Connection: " + Name + ": " + reason);
            lock(sync)
                {
                if (link != socket)
                    {
                    return;
                    }
                socket = null;
                }
            try
                {
                link.Dispose();
                }
            catch
                {
                }
            this.clearTriggers();
            this.scheduleReopen();
            }
        /// <summary>
        /// No reopen is scheduled after Dispose, or while the camera is unavailable or refused. Any
        /// pending timer is replaced, so at most one reopen is pending.
        /// </summary>
        void scheduleReopen()
            {
            onConsole?.Invoke("Schedule: " + Name);
            lock(sync)
                {
                if (disposed
                    || !isAvailable
                    || isRefused)
                    {
                    return;
                    }
                reopenTimer?.Dispose();
                reopenTimer = new SOLNOTECTimer(openEvents, cReopenSeconds, false, false);
                }
            }
        /// <summary>
        /// Takes the socket out under the lock. With no socket held, it returns without clearing
        /// triggers. It closes and disposes the socket but does not schedule a reopen.
        /// </summary>
        internal void discardEvents()
            {
            onConsole?.Invoke("Discard: " + Name);
            CPLLCWS current;
            lock(sync)
                {
                current = socket;
                socket = null;
                }
            if (current == null)
                {
                return;
                }
            this.clearTriggers();
            try
                {
                current.Close(false);
                current.Dispose();
                }
            catch(Exception ex)
                {
                onException?.Invoke("Discard: " + Name, ex);
                }
            }
        }
    }
