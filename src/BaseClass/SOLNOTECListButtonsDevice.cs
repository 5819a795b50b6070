using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    /// <summary>Who owns a device's button lists: told when a list's selection changes.</summary>
    public interface ICPLLCOwner
    {
        void listChanged(string list, int buttonId, string label);
    }

    /// <summary>A device whose UI shows a list of buttons.</summary>
    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
        public List<string> Buttons { get; } = new List<string>();
        public string CoverType { get; set; } = string.Empty;
    }
}
