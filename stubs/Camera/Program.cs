// Stand-in for an Axis network camera (a device): starts one camera, then takes typed commands.
using System;
using System.Threading;
using System.Threading.Tasks;
using StandIn.Camera;

if (args.Length < 7)
{
    Console.WriteLine("usage: Camera ADDRESS PORT USER PASSWORD SERIAL PRODUCT INPUTS [--mdns] [--reject N]");
    return 2;
}
int reject = Array.IndexOf(args, "--reject") is int at && at > 0 && at + 1 < args.Length ? int.Parse(args[at + 1]) : 0;
using StandInCamera camera = new StandInCamera(args[0], int.Parse(args[1]), args[2], args[3], args[4], args[5], int.Parse(args[6]), reject);
camera.Start(Array.IndexOf(args, "--mdns") > 0);
// A real camera reads no console; these typed commands stand in for the motion, input, recording,
// link and password changes that would happen around it.
Console.WriteLine("commands: motion on|off, input N on|off, recording on|off, mute, drop, offline, online, password NEW, quit");
using ManualResetEventSlim ended = new ManualResetEventSlim();
camera.Stopping.Register(ended.Set); // Ctrl-C or SIGTERM: the web host stops, and so does the program
Task.Run(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null)
    {
        string[] word = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        bool on = word.Length > 1 && word[^1] == "on";
        switch (word.Length > 0 ? word[0] : string.Empty)
        {
            case "motion": camera.Motion(on); break;
            case "input" when word.Length > 2 && int.TryParse(word[1], out int number): camera.Input(number, on); break;
            case "recording": camera.Recording(on); break;
            case "mute": camera.Mute(); break;
            case "drop": camera.DropLink(); break;
            case "offline": camera.SetOnline(false); break;
            case "online": camera.SetOnline(true); break;
            case "password" when word.Length > 1: camera.SetPassword(word[1]); break;
            case "quit": ended.Set(); return;
            case "": break;
            default: Console.WriteLine("unknown command: " + line); break;
        }
    }
});
ended.Wait();
return 0;
