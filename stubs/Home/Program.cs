// Stand-in for the home-automation host (a program): loads the driver, then reads typed commands.
using System;
using System.IO;
using StandIn.Home;

using StandInHost host = new StandInHost();
host.Load(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "SOLNOTEC.Axis.dll"));
Console.WriteLine(StandInHost.Commands);
while (host.Command(Console.ReadLine()))
{
}
