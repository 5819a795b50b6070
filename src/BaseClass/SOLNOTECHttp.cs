/*
 * Wraps one HttpClient that is built lazily from the current settings. Link, the login calls and
 * ClearDefaultHeaders store settings and drop the client, and the next request rebuilds it. Each
 * get, post, put or delete goes through send, which waits synchronously for the answer and returns
 * the body text only on success. It records Status, NoAnswerReason and Outcome in shared
 * properties, which callers read right after the call.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// None until a request ends. Success is a 2xx status, Refused is 401 or 403, Failed is any
    /// other status, and NoAnswer is an exception such as a timeout or a refused connection.
    /// </summary>
    public enum HttpOutcome
    {
        None,
        Success,
        Refused,
        Failed,
        NoAnswer
    }

    /// <summary>
    /// An HTTP(S) client bound to one base address: Digest or Basic login, and what the last request
    /// gave (Succeeded, Answered, Status, Outcome). Devices answer with self-signed certificates, so
    /// trustAnyCertificate accepts them.
    /// </summary>
    public class SOLNOTECHttp : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        readonly bool keepAlive;
        readonly bool trustAnyCertificate;
        /// <summary>
        /// Copied into the client's default headers, so every request carries them, for example
        /// Accept and Authorization.
        /// </summary>
        readonly Dictionary<string, string> defaultHeaders = new Dictionary<string, string>();
        HttpClient client;
        string baseUrl = string.Empty;
        int seconds = 10;
        NetworkCredential credential;

        public SOLNOTECHttp(bool keepAlive, bool trustAnyCertificate)
        {
            this.keepAlive = keepAlive;
            this.trustAnyCertificate = trustAnyCertificate;
        }

        public bool Succeeded { get { return Outcome == HttpOutcome.Success; } }
        public bool Answered { get { return Status > 0; } }
        public int Status { get; private set; }
        public string NoAnswerReason { get; private set; } = string.Empty;
        public HttpOutcome Outcome { get; private set; }

        public void Link(string baseUrl, int seconds, string contentType)
        {
            onConsole?.Invoke("SOLNOTECHttp.Link(" + baseUrl + ")");
            this.baseUrl = (baseUrl ?? string.Empty).TrimEnd('/');
            // The timeout is at least 1 second; 0 or less becomes 1.
            this.seconds = Math.Max(1, seconds);
            defaultHeaders["Accept"] = contentType;
            reset();
        }

        public void ClearDefaultHeaders()
        {
            defaultHeaders.Clear();
            reset();
        }

        public void AddDigestAuthentication(string user, string password)
        {
            credential = new NetworkCredential(user, password);
            reset();
        }

        /// <summary>Adds a Basic login to every request.</summary>
        public void AddBasicAuthentication(string user, string password)
        {
            // User and password are joined by a colon, UTF-8 encoded and Base64 encoded, as HTTP
            // Basic requires.
            defaultHeaders["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
            reset();
        }

        /// <summary>GET, tried up to attempts times while no answer comes. Null when it failed.</summary>
        public string getString(string path, int attempts)
        {
            string answer = null;
            for (int n = 0; n < Math.Max(1, attempts); n++)
            {
                answer = send(HttpMethod.Get, path, null, null, null);
                // Retries only when nothing answered; any status, even 500, ends the loop. An
                // attempts value of 0 still tries once.
                if (Answered)
                    break;
            }
            return answer;
        }

        public string postString(string path, string body, Dictionary<string, string> headers, string contentType)
        {
            return send(HttpMethod.Post, path, body, headers, contentType);
        }

        public string putString(string path, string body, string contentType)
        {
            return send(HttpMethod.Put, path, body, null, contentType);
        }

        public string deleteString(string path)
        {
            return send(HttpMethod.Delete, path, null, null, null);
        }

        string send(HttpMethod method, string path, string body, Dictionary<string, string> headers, string contentType)
        {
            onConsole?.Invoke(string.Format("SOLNOTECHttp.{0} {1}{2}", method, baseUrl, path));
            // Cleared first so that these properties never show an earlier request's result.
            Status = 0;
            NoAnswerReason = string.Empty;
            Outcome = HttpOutcome.None;
            try
            {
                using HttpRequestMessage request = new HttpRequestMessage(method, baseUrl + (path.StartsWith("/") ? path : "/" + path));
                if (body != null)
                    request.Content = new StringContent(body, Encoding.UTF8, contentType ?? "application/json");
                foreach (KeyValuePair<string, string> header in headers ?? new Dictionary<string, string>())
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                using HttpResponseMessage response = getClient().Send(request);
                Status = (int)response.StatusCode;
                string text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                // The body is read even for an error status, but only a success returns it.
                Outcome = response.IsSuccessStatusCode ? HttpOutcome.Success
                    : Status == 401 || Status == 403 ? HttpOutcome.Refused : HttpOutcome.Failed;
                return response.IsSuccessStatusCode ? text : null;
            }
            catch (Exception e)
            {
                // Prefers the inner exception's message, where HttpClient puts the underlying
                // network error.
                NoAnswerReason = e.InnerException?.Message ?? e.Message;
                Outcome = HttpOutcome.NoAnswer;
                onConsole?.Invoke("SOLNOTECHttp: no answer from " + baseUrl + ": " + NoAnswerReason);
            }
            return null;
        }

        HttpClient getClient()
        {
            if (client != null)
                return client;
            // The credentials let the handler answer a Digest challenge. With PreAuthenticate off,
            // the first request goes out without them.
            SocketsHttpHandler handler = new SocketsHttpHandler { Credentials = credential, PreAuthenticate = false };
            if (trustAnyCertificate)
                handler.SslOptions.RemoteCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(seconds) };
            // Without keep-alive, each request asks the server to close the connection.
            client.DefaultRequestHeaders.ConnectionClose = !keepAlive;
            foreach (KeyValuePair<string, string> header in defaultHeaders)
                client.DefaultRequestHeaders.TryAddWithoutValidation(header.Key, header.Value);
            return client;
        }

        void reset()
        {
            // Later settings reach requests only through a new client, which is why every setter
            // calls this.
            client?.Dispose();
            client = null;
        }

        public void Dispose()
        {
            reset();
        }
    }
}
