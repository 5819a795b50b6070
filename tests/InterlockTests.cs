/*
 * Tests the list interlock, with the test class itself as owner; listChanged records each report
 * in told.
 */
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using Xunit;

namespace Tests
{
    public class InterlockTests : ICPLLCOwner
    {
        readonly List<string> told = new List<string>();

        public void listChanged(string list, int buttonId, string label)
        {
            told.Add(list + " " + buttonId + " " + label);
        }

        [Fact]
        public void OneModeAtATimeAndOnlyModesInTheList()
        {
            SOLNOTECListButtonsDevice device = new SOLNOTECListButtonsDevice { Name = "Thermostat" };
            device.Buttons.AddRange(new[] { "Heat", "Cool", "Auto" });
            CPLLCSDKDeviceListInterlock list = new CPLLCSDKDeviceListInterlock(this, device, "Mode", 2);
            Assert.Equal(string.Empty, list.Current);
            list.setMode("Heat");
            list.setMode("Cool");
            // Auto is in the device's buttons, yet it is not taken: Current stays Cool, and told
            // holds only the Heat and Cool reports, with button ids 100 and 101.
            list.setMode("Auto");
            Assert.Equal("Cool", list.Current);
            Assert.Equal(new[] { "Mode 100 Heat", "Mode 101 Cool" }, told);
        }
    }
}
