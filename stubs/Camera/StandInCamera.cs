// Stand-in for an Axis network camera (a device): self-signed HTTPS with Digest login on one
// loopback address and port, the param, virtual-input and event-instance requests the driver makes,
// the event WebSocket, and an optional mDNS advert. It keeps real state; nothing is canned.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Makaretu.Dns;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace StandIn.Camera
{
    public class StandInCamera : IDisposable
    {
        public const string topicVirtualInput = "tns1:Device/tnsaxis:IO/VirtualInput";
        public const string topicMute = "tns1:AudioSource/tnsaxis:Mute";
        public const string topicRecording = "tns1:Device/tnsaxis:Storage/Recording";
        public const string topicRule = "tnsaxis:ActionRules/action-rule/active";
        public Action<string> Log = Console.WriteLine;
        readonly string address, user, serial, product;
        readonly int port, inputs;
        readonly object sync = new object();
        readonly HashSet<string> nonces = new HashSet<string>();
        readonly HashSet<string> tokens = new HashSet<string>();
        readonly List<(int id, string name, bool active)> virtualInputs = new List<(int, string, bool)>();
        readonly List<string> filters = new List<string>();
        string password;
        int rejectLists;
        bool online = true, motion;
        WebSocket socket;
        WebApplication app;
        MulticastService mdns;
        ServiceDiscovery discovery;

        /// <summary>rejectLists: how many topic lists to reject before one is taken.</summary>
        public StandInCamera(string address, int port, string user, string password, string serial, string product, int inputs, int rejectLists = 0)
        {
            this.address = address; this.port = port; this.user = user; this.password = password;
            this.serial = serial; this.product = product; this.inputs = inputs; this.rejectLists = rejectLists;
        }

        public bool Subscribed { get { lock (sync) return socket != null && filters.Count > 0; } }
        public bool MaskActive { get { lock (sync) return virtualInputs.Any(input => input.active); } }
        public int MaskCount { get { lock (sync) return virtualInputs.Count; } }

        public void Start(bool advertise = false)
        {
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            X509Certificate2 certificate = selfSigned();
            builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Parse(address), port, listen => listen.UseHttps(certificate)));
            app = builder.Build();
            app.UseWebSockets();
            app.Run(serve);
            app.StartAsync().GetAwaiter().GetResult();
            Log(string.Format("camera {0} ({1}) on https://{2}:{3}", serial, product, address, port));
            if (!advertise)
                return;
            mdns = new MulticastService(interfaces => interfaces) { UseIpv6 = false, IgnoreDuplicateMessages = false };
            discovery = new ServiceDiscovery(mdns);
            mdns.Start();
            discovery.Advertise(new ServiceProfile("axis-" + serial.ToLowerInvariant(), "_axis-video._tcp", (ushort)port, new[] { IPAddress.Parse(address) }));
            Log("advertising _axis-video._tcp as axis-" + serial.ToLowerInvariant());
        }

        X509Certificate2 selfSigned()
        {
            using RSA key = RSA.Create(2048);
            CertificateRequest request = new CertificateRequest("CN=" + address, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(IPAddress.Parse(address));
            request.CertificateExtensions.Add(names.Build());
            using X509Certificate2 made = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
        }

        async Task serve(HttpContext context)
        {
            bool up;
            lock (sync) up = online;
            if (!up)
            {
                context.Abort();
                return;
            }
            HttpRequest request = context.Request;
            if (context.WebSockets.IsWebSocketRequest)
            {
                await events(context);
                return;
            }
            string body = await new System.IO.StreamReader(request.Body).ReadToEndAsync();
            Log(string.Format("{0} {1}{2} {3}", request.Method, request.Path, request.QueryString, body));
            if (!authorised(request))
            {
                string nonce = Guid.NewGuid().ToString("N");
                lock (sync) nonces.Add(nonce);
                context.Response.StatusCode = 401;
                context.Response.Headers["WWW-Authenticate"] = string.Format("Digest realm=\"AXIS_{0}\", nonce=\"{1}\", algorithm=MD5, qop=\"auth\"", serial, nonce);
                return;
            }
            (int status, string text) = answer(request.Path.Value, request.Query, body);
            context.Response.StatusCode = status;
            await context.Response.WriteAsync(text);
        }

        bool authorised(HttpRequest request)
        {
            string header = request.Headers.Authorization.ToString();
            if (!header.StartsWith("Digest "))
                return false;
            Dictionary<string, string> field = header.Substring(7).Split(',').Select(part => part.Split('=', 2))
                .Where(pair => pair.Length == 2).ToDictionary(pair => pair[0].Trim(), pair => pair[1].Trim().Trim('"'));
            string Get(string name) => field.TryGetValue(name, out string value) ? value : string.Empty;
            lock (sync)
            {
                if (!nonces.Contains(Get("nonce")) || Get("username") != user)
                    return false;
                // HA1 is built from whatever realm the client sends, so any realm passes here,
                // whereas a real Digest server computes it with its own realm (AXIS_ plus the
                // serial in this challenge) and rejects a mismatch.
                string ha1 = md5(user + ":" + Get("realm") + ":" + password);
                string ha2 = md5(request.Method + ":" + Get("uri"));
                return Get("response") == md5(string.Join(":", ha1, Get("nonce"), Get("nc"), Get("cnonce"), Get("qop"), ha2));
            }
        }

        static string md5(string text)
        {
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        }

        (int, string) answer(string path, IQueryCollection query, string body)
        {
            lock (sync)
            {
                switch (path)
                {
                    case "/axis-cgi/param.cgi" when query["action"] == "list":
                        return query["group"] == "IOPort.NbrOfPorts" ? (200, "root.IOPort.NbrOfPorts=" + inputs) : (200, "# Error: Error -1 getting param in group '" + query["group"] + "'");
                    case "/axis-cgi/param.cgi":
                        JObject asked = JObject.Parse(body);
                        if (asked.Value<string>("method") != "listProperties")
                            return (200, new JObject { ["error"] = new JObject { ["code"] = 2002, ["message"] = "Method not supported" } }.ToString());
                        string[] groups = (asked.SelectToken("params.group")?.ToString() ?? "").Split(';');
                        JObject properties = new JObject();
                        if (groups.Contains("root"))
                            properties["SerialNumber"] = serial;
                        if (groups.Contains("root.Brand"))
                        {
                            properties["ProdNbr"] = product;
                            properties["ProdShortName"] = "AXIS " + product;
                            // Every product gets the same fixed firmware version here, whereas a
                            // real camera reports the firmware it runs.
                            properties["Version"] = "11.11.73";
                        }
                        return (200, new JObject { ["apiVersion"] = "1.0", ["method"] = "listProperties", ["data"] = new JObject { ["propertyList"] = properties } }.ToString());
                    case "/axis-cgi/io/virtualinput/list.cgi":
                        return (200, new JObject { ["data"] = new JObject { ["inputs"] = new JArray(virtualInputs.Select(input =>
                            new JObject { ["id"] = "M" + input.id, ["name"] = input.name, ["enabled"] = input.active })) } }.ToString());
                    case "/axis-cgi/io/virtualinput/getid.cgi":
                        int index = virtualInputs.FindIndex(input => input.name == query["name"]);
                        if (index < 0 && query["create"] != "yes")
                            return (200, "# Error: no virtual input named " + query["name"]);
                        if (index < 0)
                        {
                            virtualInputs.Add((virtualInputs.Count + 9, query["name"], false));
                            index = virtualInputs.Count - 1;
                            Log("created virtual input M" + virtualInputs[index].id + " " + query["name"]);
                        }
                        return (200, new JObject { ["data"] = new JObject { ["id"] = virtualInputs[index].id } }.ToString());
                    case "/axis-cgi/io/virtualinput/activate.cgi":
                    case "/axis-cgi/io/virtualinput/deactivate.cgi":
                        int found = virtualInputs.FindIndex(input => input.id.ToString() == query["id"]);
                        if (found < 0)
                            return (200, "# Error: no virtual input " + query["id"]);
                        virtualInputs[found] = (virtualInputs[found].id, virtualInputs[found].name, path.EndsWith("/activate.cgi"));
                        Log(string.Format("virtual input M{0} {1}", virtualInputs[found].id, virtualInputs[found].active ? "active" : "inactive"));
                        return (200, "OK");
                    case "/axis-cgi/eventinstance/geteventinstances.cgi":
                        string token = Guid.NewGuid().ToString("N");
                        tokens.Add(token);
                        return (200, new JObject { ["data"] = new JObject { ["sessionToken"] = token,
                            ["topics"] = new JArray(topicVirtualInput, topicMute, topicRecording, topicRule) } }.ToString());
                }
            }
            return (404, "Not found");
        }

        async Task events(HttpContext context)
        {
            string token = context.Request.Query["sc"];
            Log("WebSocket ?sc=" + token);
            lock (sync)
            {
                if (token == null || !tokens.Remove(token))
                {
                    context.Response.StatusCode = 401;
                    Log("WebSocket refused: unknown token");
                    return;
                }
            }
            WebSocket accepted = await context.WebSockets.AcceptWebSocketAsync();
            lock (sync)
            {
                socket?.Abort();
                socket = accepted;
                filters.Clear();
            }
            byte[] buffer = new byte[16384];
            try
            {
                while (accepted.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult result = await accepted.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                        break;
                    configure(Encoding.UTF8.GetString(buffer, 0, result.Count));
                }
            }
            catch (Exception e)
            {
                Log("WebSocket ended: " + e.Message);
            }
            lock (sync)
                if (socket == accepted)
                    socket = null;
        }

        void configure(string text)
        {
            Log("WebSocket message: " + text);
            JObject message = JObject.Parse(text);
            if (message.Value<string>("method") != "events:configure")
                return;
            List<string> asked = message.SelectToken("params.eventFilterList")?.Select(entry => entry.Value<string>("topicFilter")).ToList() ?? new List<string>();
            bool replay;
            lock (sync)
            {
                if (rejectLists > 0)
                {
                    rejectLists--;
                    Log("rejecting topic list: " + string.Join(", ", asked));
                    send(new JObject { ["apiVersion"] = "1.0", ["method"] = "events:configure", ["result"] = "topic filter not supported" });
                    return;
                }
                filters.Clear();
                filters.AddRange(asked);
                replay = motion;
                send(new JObject { ["apiVersion"] = "1.0", ["method"] = "events:configure" });
                Log("subscribed: " + string.Join(", ", asked));
            }
            if (replay)
                notify(topicVirtualInput, new JObject { ["port"] = "1" }, new JObject { ["active"] = "1" });
        }

        /// <summary>Sends an event, when a subscribed filter covers its topic.</summary>
        void notify(string topic, JObject declaration, JObject data)
        {
            lock (sync)
            {
                if (!filters.Any(filter => topic.StartsWith(filter)))
                {
                    Log("not subscribed to " + topic);
                    return;
                }
                send(new JObject { ["apiVersion"] = "1.0", ["method"] = "events:notify", ["params"] = new JObject { ["notification"] = new JObject {
                    ["topic"] = topic, ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    ["message"] = new JObject { ["source"] = new JObject(), ["key"] = new JObject(), ["declaration"] = declaration, ["data"] = data } } } });
            }
        }

        // caller holds sync
        void send(JObject message)
        {
            if (socket == null || socket.State != WebSocketState.Open)
                return;
            socket.SendAsync(Encoding.UTF8.GetBytes(message.ToString(Newtonsoft.Json.Formatting.None)), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
            Log("sent " + message.ToString(Newtonsoft.Json.Formatting.None));
        }

        public void Motion(bool on)
        {
            lock (sync) motion = on;
            notify(topicVirtualInput, new JObject { ["port"] = "1" }, new JObject { ["active"] = on ? "1" : "0" });
        }

        public void Input(int number, bool on)
        {
            notify(topicRule, new JObject { ["RuleID"] = (number - 1).ToString() }, new JObject { ["triggerData"] = on ? "1" : "0" });
        }

        public void Recording(bool on)
        {
            notify(topicRecording, new JObject { ["disk"] = "SD_DISK" }, new JObject { ["status"] = on ? "1" : "0" });
        }

        public void Mute()
        {
            notify(topicMute, new JObject { ["source"] = "microphone" }, new JObject { ["muted"] = "1" });
        }

        /// <summary>Breaks the event link, as a network fault would.</summary>
        public void DropLink()
        {
            lock (sync)
            {
                socket?.Abort();
                socket = null;
                filters.Clear();
            }
            Log("event link dropped");
        }

        public void SetOnline(bool on)
        {
            lock (sync) online = on;
            if (!on)
                DropLink();
            Log(on ? "online" : "offline");
        }

        public void SetPassword(string value)
        {
            lock (sync) password = value;
            Log("password changed");
        }

        /// <summary>Signalled when the web host stops, as it does on Ctrl-C or SIGTERM.</summary>
        public CancellationToken Stopping { get { return app.Lifetime.ApplicationStopping; } }

        public void Dispose()
        {
            DropLink();
            discovery?.Dispose();
            mdns?.Stop();
            mdns?.Dispose();
            app?.StopAsync().GetAwaiter().GetResult();
            app?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
    }
}
