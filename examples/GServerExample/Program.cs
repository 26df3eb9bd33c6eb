// The library's one short example: dotnet run --project examples/GServerExample -- IP PORT TEXT
using System;
using System.Threading;
using GServer;

namespace GServerExample
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: GServerExample IP PORT TEXT");
                // Exit codes: 2 for too few arguments, 1 when no connection or no echo comes
                // within 5 s, and 0 when the text came back.
                return 2;
            }
            int port;
            // The parse result is not checked, so a port that doesn't parse leaves port at 0, and
            // that 0 is passed to Connect.
            int.TryParse(args[1], out port);
            GError.OnError = err => Console.Error.WriteLine("error: " + err);

            GTCPClient client = new GTCPClient(false);
            ManualResetEvent connected = new ManualResetEvent(false);
            ManualResetEvent answered = new ManualResetEvent(false);
            // A disconnect also releases the wait on connected, so a refused connection ends the
            // wait early. The Connected check after WaitOne tells a real connection from that
            // case.
            client.OnDisconnect = c => connected.Set();
            // Both handlers are keyed by client.ID. The ComSocketFieldsUpdate handler marks the
            // connection as ready, and the ComSocketTest handler marks the echo as received.
            ComSocketFieldsUpdate.AddEvent(com => { Console.WriteLine("connected, ID " + com.ClientID); connected.Set(); }, client.ID);
            ComSocketTest.AddEvent(com => { Console.WriteLine("came back: " + com.Str1); answered.Set(); }, client.ID);

            client.Connect(args[0], port);
            if (!connected.WaitOne(5000) || !client.Connected)
            {
                Console.Error.WriteLine("could not connect to " + args[0] + ":" + args[1]);
                client.Close();
                return 1;
            }
            ComSocketTest test = new ComSocketTest();
            test.Str1 = args[2];
            client.SendCommand(test);
            bool ok = answered.WaitOne(5000);
            if (!ok)
                Console.Error.WriteLine("no answer from the server");
            client.Close();
            return ok ? 0 : 1;
        }
    }
}
