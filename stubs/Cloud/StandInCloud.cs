// Stand-in for the home-automation host's cloud service (a server): plain HTTP on loopback, one
// accepted login (Basic), and the cameras it knows, kept in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace StandIn.Cloud
{
    public class StandInCloud : IDisposable
    {
        public Action<string> Log = Console.WriteLine;
        readonly string address, user, password;
        readonly int port;
        readonly Dictionary<string, JObject> cameras = new Dictionary<string, JObject>();
        int next = 1000;
        WebApplication app;

        public StandInCloud(string address, int port, string user, string password)
        {
            this.address = address; this.port = port; this.user = user; this.password = password;
        }

        public string Url { get { return string.Format("http://{0}:{1}", address, port); } }

        /// <summary>The cameras by code: id, name, stream, snapshot, user, password.</summary>
        public Dictionary<string, JObject> Cameras { get { lock (cameras) return cameras.ToDictionary(entry => entry.Key, entry => (JObject)entry.Value.DeepClone()); } }

        public void Start()
        {
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Parse(address), port));
            app = builder.Build();
            app.Run(serve);
            app.StartAsync().GetAwaiter().GetResult();
            Log("cloud on " + Url + ", login " + user);
        }

        async Task serve(HttpContext context)
        {
            HttpRequest request = context.Request;
            string body = await new StreamReader(request.Body).ReadToEndAsync();
            Log(string.Format("{0} {1}", request.Method, request.Path));
            if (request.Headers.Authorization.ToString() != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)))
            {
                context.Response.StatusCode = 401;
                return;
            }
            string code = request.Path.StartsWithSegments("/api/cameras", out PathString rest) ? rest.Value.Trim('/') : null;
            int status = 200;
            string answer = "{}";
            lock (cameras)
            {
                if (request.Path == "/api/login" && request.Method == "GET")
                    answer = new JObject { ["user"] = user }.ToString();
                else if (code == string.Empty && request.Method == "POST")
                {
                    code = (next++).ToString();
                    cameras[code] = JObject.Parse(body);
                    answer = new JObject { ["code"] = code }.ToString();
                }
                else if (!string.IsNullOrEmpty(code) && cameras.ContainsKey(code) && request.Method == "DELETE")
                    cameras.Remove(code);
                else if (!string.IsNullOrEmpty(code) && cameras.ContainsKey(code) && request.Method == "PUT")
                    cameras[code].Merge(JObject.Parse(body));
                else
                    status = 404;
                if (status == 200 && code != null)
                    Log("cameras: " + (cameras.Count == 0 ? "none" : string.Join("; ", cameras.Select(entry => entry.Key + " " + entry.Value.ToString(Newtonsoft.Json.Formatting.None)))));
            }
            context.Response.StatusCode = status;
            await context.Response.WriteAsync(answer);
        }

        /// <summary>Signalled when the web host stops, as it does on Ctrl-C or SIGTERM.</summary>
        public CancellationToken Stopping { get { return app.Lifetime.ApplicationStopping; } }

        public void Dispose()
        {
            app?.StopAsync().GetAwaiter().GetResult();
            app?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
    }
}
