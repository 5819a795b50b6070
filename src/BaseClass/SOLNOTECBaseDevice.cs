/*
 * Describes a platform device by identity strings that all start empty, availability and polling
 * flags, and two optional callbacks. The relay subclass adds an on/off pair that setOpen and
 * setClose change together. Both methods log the request first, and then change nothing when the
 * relay is read-only.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// What every device of a platform carries: its identity, where it is, and whether it answers.
    /// </summary>
    public class SOLNOTECBaseDevice
    {
        /// <summary>
        /// setOpen and setClose call this only when it is set, so leaving it null just turns off
        /// their logging.
        /// </summary>
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public string Name { get; set; } = string.Empty;
        public string URL { get; set; } = string.Empty;
        public string ID { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public string FirmwareVersion { get; set; } = string.Empty;
        public string MAC { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public bool isAvailable { get; set; }
        public bool isInitialized { get; set; }
        public bool hasPolling { get; set; } = true;
        public bool hasTransition { get; set; }
    }

    public enum SOLNOTECMoveState
    {
        Open,
        Opened,
        Closed
    }

    /// <summary>
    /// A device with two states: on (closed) and off (open). A read-only one only reports.
    /// </summary>
    public class SOLNOTECRelayDevice : SOLNOTECBaseDevice
    {
        public bool isOn { get; set; }
        /// <summary>
        /// Starts Opened with isOn false, the same pair setOpen writes, so a new relay reads as
        /// off.
        /// </summary>
        public SOLNOTECMoveState state { get; set; } = SOLNOTECMoveState.Opened;
        public bool isReadOnly { get; set; }

        public virtual void setOpen()
        {
            onConsole?.Invoke("setOpen: " + Name);
            // A read-only relay still logs the request, but its isOn and state keep whatever was
            // last reported.
            if (isReadOnly)
                return;
            // isOn and state are written together so they stay consistent: false goes with Opened,
            // and true goes with Closed in setClose.
            isOn = false;
            state = SOLNOTECMoveState.Opened;
        }

        public virtual void setClose()
        {
            onConsole?.Invoke("setClose: " + Name);
            if (isReadOnly)
                return;
            isOn = true;
            state = SOLNOTECMoveState.Closed;
        }
    }
}
