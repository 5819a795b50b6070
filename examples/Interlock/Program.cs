// Example: a device's interlocked list of three modes; one is selected at a time.
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;

SOLNOTECListButtonsDevice device = new SOLNOTECListButtonsDevice { Name = "Thermostat", CoverType = "modes" };
device.Buttons.AddRange(new[] { "Heat", "Cool", "Auto" });
CPLLCSDKDeviceListInterlock list = new CPLLCSDKDeviceListInterlock(new Owner(), device, "Mode", 3) { onConsole = Console.WriteLine };
// The third pass asks for "Fan", which is not one of the device's three buttons, so the last
// printed Current shows how the list answers a mode it does not hold.
foreach (string mode in new[] { "Heat", "Cool", "Fan" })
{
    list.setMode(mode);
    Console.WriteLine("Current = \"" + list.Current + "\"");
}

/// <summary>
/// Passed to the list's constructor as its owner; listChanged only prints what it is given.
/// </summary>
class Owner : ICPLLCOwner
{
    public void listChanged(string list, int buttonId, string label)
    {
        Console.WriteLine(string.Format("{0}: button {1} \"{2}\" selected", list, buttonId, label));
    }
}
