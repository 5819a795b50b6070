// Stand-in for the home-automation host's cloud service (a server): runs until quit or killed.
using System;
using System.Threading;
using System.Threading.Tasks;
using StandIn.Cloud;

if (args.Length < 4)
{
    Console.WriteLine("usage: Cloud ADDRESS PORT USER PASSWORD");
    return 2;
}
using StandInCloud cloud = new StandInCloud(args[0], int.Parse(args[1]), args[2], args[3]);
cloud.Start();
using ManualResetEventSlim ended = new ManualResetEventSlim();
cloud.Stopping.Register(ended.Set); // Ctrl-C or SIGTERM: the web host stops, and so does the program
Task.Run(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null)
        if (line.Trim() == "quit")
            ended.Set();
});
ended.Wait();
return 0;
