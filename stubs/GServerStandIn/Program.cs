// A plain stand-in for the game server that GServer's clients talk to; not a rebuild of a real one.
// Usage: dotnet run --project stubs/GServerStandIn -- PORT, then type lb PORT, kick, drop or quit.
using System;
using System.Threading;

namespace GServerStandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: GServerStandIn PORT");
                return 2;
            }
            using (StandInServer server = new StandInServer(port))
            {
                Console.WriteLine("listening on 127.0.0.1:" + server.Port + " (TCP and UDP)");
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length == 0) continue;
                    if (words[0] == "quit") return 0;
                    else if (words[0] == "kick") server.Kick();
                    else if (words[0] == "drop") server.Drop();
                    else if (words[0] == "lb" && words.Length > 1 && int.TryParse(words[1], out port)) server.Lb(port);
                    else Console.WriteLine("commands: lb PORT, kick, drop, quit");
                }
                // No standard input (run in the background): serve until the process is stopped.
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
