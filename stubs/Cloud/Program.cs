// Stand-in for the home-automation host's cloud service (a server): runs until quit or killed.
using System;
using System.Threading;
using StandIn.Cloud;

if (args.Length < 4)
{
    Console.WriteLine("usage: Cloud ADDRESS PORT USER PASSWORD");
    return 2;
}
using StandInCloud cloud = new StandInCloud(args[0], int.Parse(args[1]), args[2], args[3]);
cloud.Start();
string line;
while ((line = Console.ReadLine()) != null)
    if (line.Trim() == "quit")
        return 0;
Thread.Sleep(Timeout.Infinite);
return 0;
