/*
 * Uses an interlock UI list as this button-list device's list, then passes reads of its current
 * entry and mode changes through to it, logging each step to the optional console callback.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10)
            :base(owner, device, item, number) { }

        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            this.onConsole?.Invoke(string.Format("{0} | Create List = {1} | Number = {2}", device().Name, item, number));

            return  new CPLLCSDKExtensionUIListInterlock(owner(), config().coverType, 100, item, number);
        }

        public string Current {
            // Returns an empty string if the list is not an interlock list or its current entry is
            // null.
            get { return (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty; }
        }

        /// <summary>
        /// If the list is not an interlock list, the call only logs.
        /// </summary>
        public void setMode(string mode) {
            this.onConsole?.Invoke(device().Name + " | SetMode = " + mode);
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);

        }
    }
}
