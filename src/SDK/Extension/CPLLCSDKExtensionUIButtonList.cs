using System.Collections.Generic;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>The UI of a button list: up to number buttons, numbered from firstId.</summary>
    public class CPLLCSDKExtensionUIButtonList
    {
        protected readonly ICPLLCOwner owner;
        protected readonly List<string> buttons = new List<string>();

        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string coverType, int firstId, string item, int number)
        {
            this.owner = owner;
            CoverType = coverType;
            FirstId = firstId;
            Item = item;
            Number = number;
        }

        public string CoverType { get; }
        public int FirstId { get; }
        public string Item { get; }
        public int Number { get; }

        public bool addButton(string label)
        {
            if (buttons.Count >= Number)
                return false;
            buttons.Add(label);
            return true;
        }
    }

    /// <summary>A button list where one button at a time is selected.</summary>
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int firstId, string item, int number)
            : base(owner, coverType, firstId, item, number) { }

        public string Current { get; private set; } = string.Empty;

        /// <summary>Selects the mode's button; a mode not in the list changes nothing.</summary>
        public void setMode(string mode)
        {
            int index = buttons.IndexOf(mode);
            if (index < 0)
                return;
            Current = mode;
            owner?.listChanged(Item, FirstId + index, mode);
        }
    }
}
