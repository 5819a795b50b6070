// Stand-in for the home-automation host's runtime (Crestron.SimplSharp): its error log.
using System;

namespace Crestron.SimplSharp
{
    public static class ErrorLog
    {
        /// <summary>Where the log goes; the host's console by default.</summary>
        public static Action<string> Sink = text => Console.WriteLine(text);

        public static void Error(string message)
        {
            Sink?.Invoke("Error: " + message);
        }
    }
}
