using System;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKButtonListConfig
    {
        public string coverType = string.Empty;
    }

    /// <summary>
    /// A list of buttons on a device's UI: the derived class makes the list (newList), which then
    /// gets the device's buttons, at most number of them.
    /// </summary>
    public abstract class CPLLCSDKDeviceButtonList
    {
        public Action<string> onConsole;
        protected readonly CPLLCSDKExtensionUIButtonList _list;
        readonly ICPLLCOwner listOwner;
        readonly SOLNOTECListButtonsDevice listDevice;

        protected CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
        {
            listOwner = owner;
            listDevice = device;
            _list = newList(item, number);
            foreach (string label in device.Buttons.Take(number))
                _list.addButton(label);
        }

        protected abstract CPLLCSDKExtensionUIButtonList newList(string item, int number);

        protected ICPLLCOwner owner() { return listOwner; }

        protected SOLNOTECListButtonsDevice device() { return listDevice; }

        protected CPLLCSDKButtonListConfig config() { return new CPLLCSDKButtonListConfig { coverType = listDevice.CoverType }; }
    }
}
