/*
 * A WebSocket client whose receive loop runs as a pool task. Link stores the address, and Open
 * builds a socket and starts run, which connects, raises onOpened and joins frames into whole text
 * messages. Send can be called from any thread and writes one message at a time. The end of the
 * link (a normal close, silence or a failure) is reported at most once through end, guarded by the
 * ended flag, which Close and Dispose can also set to keep it quiet. Link must come before Open.
 */
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A WebSocket client: Open connects in the background, then raises onOpened and hands on each
    /// text message. A link silent for SilentSeconds is dropped with onError.
    /// UseOwnClient gives the link its own client that accepts devices' self-signed certificates.
    /// </summary>
    public class CPLLCWS : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onOpened;
        public Action<string> onMessageReceived;
        public Action onClosed;
        public Action<string> onError;
        public bool UseOwnClient { get; set; }
        public int SilentSeconds { get; set; }
        /// <summary>
        /// One source cancels the connect, the receives, the silence delay and the sends. Close and
        /// Dispose trip it, and the catch in run uses it to tell a requested end from a failure.
        /// </summary>
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        /// <summary>
        /// Lets only one SendAsync run at a time, because a ClientWebSocket allows a single
        /// outstanding send.
        /// </summary>
        readonly SemaphoreSlim sending = new SemaphoreSlim(1, 1);
        ClientWebSocket socket;
        Uri uri;
        /// <summary>
        /// Stays 0 until the end of the link is reported or silenced, then is set to 1 atomically.
        /// </summary>
        int ended;

        public bool Connected { get { return socket != null && socket.State == WebSocketState.Open; } }

        public void Link(string url)
        {
            onConsole?.Invoke("CPLLCWS.Link(" + url + ")");
            uri = new Uri(url);
        }

        public void Open()
        {
            onConsole?.Invoke("CPLLCWS.Open(" + uri + ")");
            // A new socket is built on every Open, because a ClientWebSocket can connect only
            // once. The newest socket is the one that Connected and Send use.
            socket = new ClientWebSocket();
            if (UseOwnClient)
                socket.Options.RemoteCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            Task.Run(run);
        }

        async Task run()
        {
            try
            {
                await socket.ConnectAsync(uri, cancel.Token);
                onOpened?.Invoke();
                byte[] buffer = new byte[16384];
                StringBuilder text = new StringBuilder();
                while (socket.State == WebSocketState.Open)
                {
                    Task<WebSocketReceiveResult> receive = socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancel.Token);
                    // Races the pending receive against a delay. With SilentSeconds 30, no frame
                    // for 30 s ends the link with "silent for 30 seconds". Zero or less waits
                    // without limit.
                    if (SilentSeconds > 0 && await Task.WhenAny(receive, Task.Delay(SilentSeconds * 1000, cancel.Token)) != receive)
                    {
                        end(() => onError?.Invoke("silent for " + SilentSeconds + " seconds"));
                        return;
                    }
                    WebSocketReceiveResult result = await receive;
                    if (result.MessageType == WebSocketMessageType.Close)
                        break;
                    // Frames of up to 16384 bytes are gathered until EndOfMessage; then the whole
                    // text is handed on and the builder is cleared.
                    text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                    if (!result.EndOfMessage)
                        continue;
                    onMessageReceived?.Invoke(text.ToString());
                    text.Clear();
                }
                end(onClosed);
            }
            catch (Exception e)
            {
                // An exception after cancellation comes from Close or Dispose, which already
                // decided how the end is reported, so it does not reach onError.
                if (!cancel.IsCancellationRequested)
                    end(() => onError?.Invoke(e.Message));
            }
        }

        /// <summary>Reports the end of the link once.</summary>
        void end(Action report)
        {
            // Only the first caller turns ended from 0 to 1 and runs its report. Later ends, from
            // the loop, from Close or from the catch, are dropped.
            if (Interlocked.Exchange(ref ended, 1) == 0)
                report?.Invoke();
        }

        public void Send(string message)
        {
            onConsole?.Invoke("CPLLCWS.Send(" + message + ")");
            try
            {
                sending.Wait();
                try { socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, cancel.Token).GetAwaiter().GetResult(); }
                finally { sending.Release(); }
            }
            catch (Exception e)
            {
                onException?.Invoke("CPLLCWS.Send", e);
            }
        }

        /// <summary>Closes the link; report raises onClosed, else the close is silent.</summary>
        public void Close(bool report)
        {
            onConsole?.Invoke("CPLLCWS.Close(" + report + ")");
            // A silent close marks the link as ended first, so the receive loop's own end report
            // is dropped.
            if (!report)
                Interlocked.Exchange(ref ended, 1);
            try
            {
                if (Connected)
                    socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).Wait(2000);
            }
            catch (Exception e)
            {
                onConsole?.Invoke("CPLLCWS.Close: " + e.Message);
            }
            cancel.Cancel();
            if (report)
                end(onClosed);
        }

        public void Dispose()
        {
            Interlocked.Exchange(ref ended, 1);
            cancel.Cancel();
            socket?.Dispose();
        }
    }
}
