/*
 * Holds the callbacks that a device platform raises, plus two flags for its link and online state.
 * Dispose only logs, and it is virtual so a subclass can release more.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// What a platform of devices reports to its controller.
    /// </summary>
    public class SOLNOTECBaseActions : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<string> onError;
        public Action<SOLNOTECBaseDevice> onAdd;
        public Action<SOLNOTECBaseDevice> onUpdate;
        public Action onBegin;
        public Action onEnd;
        public Action onInvalidIP;
        public Action onInvalidLogin;

        /// <summary>
        /// Plain settable flags; nothing in this class changes them.
        /// </summary>
        public bool isLinked { get; set; }
        public bool isOnline { get; set; }

        public virtual void Dispose()
        {
            onConsole?.Invoke("SOLNOTECBaseActions.Dispose()");
        }
    }
}
