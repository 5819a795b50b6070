/*
 * Talks to the host's cloud service through one JSON HTTP client with a Basic login. Link sets the
 * address and login; checkLogin then tests them, and the camera calls add, remove or modify
 * cameras by path. Every request runs under one lock, because the requests share the client and
 * its last-request status. Failures of the camera calls go to onError.
 */
using System;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Support;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Client of the host's cloud service: checks the host login, and adds, removes and modifies the
    /// cameras the service knows. An empty address means the service's own address, or the one the
    /// SOLNOTEC_CLOUD_URL setting names.
    /// </summary>
    public class SOLNOTECCrestronHomeSetup : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<string> onError;
        readonly object sync = new object();
        /// <summary>
        /// Built without keep-alive and without accepting every certificate.
        /// </summary>
        readonly SOLNOTECHttp http = new SOLNOTECHttp(false, false);
        string address = string.Empty;
        string user = string.Empty;
        string password = string.Empty;

        public SOLNOTECCrestronHomeSetup()
        {
            http.onConsole = text => onConsole?.Invoke(text);
            http.onException = (where, e) => onException?.Invoke(where, e);
        }

        /// <summary>
        /// Both parts must be non-empty. Link turns a null into an empty string, so a null user
        /// counts as no login.
        /// </summary>
        public bool hasLogin { get { return user != string.Empty && password != string.Empty; } }

        public void Link(string address, string user, string password)
        {
            onConsole?.Invoke("SOLNOTECCrestronHomeSetup.Link(" + user + ")");
            // A null or empty address falls back to the SOLNOTEC_CLOUD_URL variable, then to
            // SOLNOTECMessages.cCloudAddress.
            if (string.IsNullOrEmpty(address))
                address = Environment.GetEnvironmentVariable("SOLNOTEC_CLOUD_URL") ?? SOLNOTECMessages.cCloudAddress;
            lock (sync)
            {
                this.address = address;
                this.user = user ?? string.Empty;
                this.password = password ?? string.Empty;
                http.Link(address, 10, "application/json");
                // Must follow http.Link, which drops the client; the header goes into the client
                // built on the next request.
                http.AddBasicAuthentication(this.user, this.password);
            }
        }

        /// <summary>True for a good login, false for a refused one, null when the service can't be reached.</summary>
        public bool? checkLogin(int seconds)
        {
            onConsole?.Invoke("SOLNOTECCrestronHomeSetup.checkLogin()");
            lock (sync)
            {
                // Re-linking keeps this timeout for later calls too. The Authorization header
                // stays, since Link replaces only Accept.
                http.Link(address, seconds, "application/json");
                http.getString("/api/login", 1);
                // Status 401 or 403 gives false. Any other error status, or no answer at all,
                // gives null.
                return http.Succeeded ? true : http.Outcome == HttpOutcome.Refused ? false : (bool?)null;
            }
        }

        /// <summary>Adds a camera; its code on the service, or null when that failed.</summary>
        public string addManualCamera(string id, string name, string stream, string snapshot, string user, string password)
        {
            onConsole?.Invoke("SOLNOTECCrestronHomeSetup.addManualCamera(" + name + ")");
            JObject camera = new JObject { ["id"] = id, ["name"] = name, ["stream"] = stream, ["snapshot"] = snapshot, ["user"] = user, ["password"] = password };
            lock (sync)
            {
                string answer = http.postString("/api/cameras", camera.ToString(), null, "application/json");
                // postString returns text only on a success status. The result is the answer's
                // "code" field, or null if that field is absent.
                if (answer != null)
                    return JObject.Parse(answer).Value<string>("code");
            }
            // Reached when no success answer came. It is reported after the lock is released.
            onError?.Invoke("Unable to add " + name + " to Crestron Home");
            return null;
        }

        public bool removeDevice(string code)
        {
            onConsole?.Invoke("SOLNOTECCrestronHomeSetup.removeDevice(" + code + ")");
            lock (sync)
            {
                // The code is escaped so that a slash or a space in it stays within one path
                // segment.
                http.deleteString("/api/cameras/" + Uri.EscapeDataString(code));
                if (http.Succeeded)
                    return true;
            }
            onError?.Invoke("Unable to remove " + code + " from Crestron Home");
            return false;
        }

        public bool modifyCamera(string code, string stream, string snapshot, string user, string password)
        {
            onConsole?.Invoke("SOLNOTECCrestronHomeSetup.modifyCamera(" + code + ")");
            JObject camera = new JObject { ["stream"] = stream, ["snapshot"] = snapshot, ["user"] = user, ["password"] = password };
            lock (sync)
            {
                http.putString("/api/cameras/" + Uri.EscapeDataString(code), camera.ToString(), "application/json");
                if (http.Succeeded)
                    return true;
            }
            onError?.Invoke("Unable to modify " + code + " in Crestron Home");
            return false;
        }

        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTECCrestronHomeSetup.Dispose()");
            lock (sync)
                http.Dispose();
        }
    }
}
