using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GServerStandIn;
using Xunit;

namespace GServer.Tests
{
    /// <summary>
    /// The three clients against the game server stand-in on 127.0.0.1.
    /// </summary>
    public class ClientTests
    {
        const string Host = "127.0.0.1";

        /// <summary>
        /// Builds a test command whose Int1 is n. The tests identify echoed commands by Int1.
        /// </summary>
        static ComSocketTest Test(int n)
        {
            return new ComSocketTest { Str1 = "text " + n, Int1 = n };
        }

        /// <summary>
        /// Connect and disconnect notices of one client, keyed by the ID it has before the server's.
        /// </summary>
        class Notices
        {
            /// <summary>
            /// The client's ID when Notices was made. The tests assert that the client's ID changes
            /// after connecting, so this first ID stays the key for removing these handlers.
            /// </summary>
            public readonly UIN Key;
            public readonly Seen<UIN> Connects = new Seen<UIN>();
            public readonly Seen<UIN> Disconnects = new Seen<UIN>();
            public readonly Seen<int> Tests = new Seen<int>();

            public Notices(IGConnection client)
            {
                Key = client.ID;
                ComSocketConnect.AddEvent(com => Connects.Add(com.ConnectionID), Key);
                ComSocketDisconnect.AddEvent(com => Disconnects.Add(com.ConnectionID), Key);
                ComSocketTest.AddEvent(com => Tests.Add(com.Int1), Key);
            }
        }

        /// <summary>
        /// Closes first, then removes the handlers registered under the first ID.
        /// </summary>
        static void End(IGConnection client, Notices notices)
        {
            client.Close();
            GCommands.Remove(notices.Key);
        }

        [Fact]
        public void TcpClientSession()
        {
            using (StandInServer server = new StandInServer(0))
            {
                GTCPClient client = new GTCPClient();
                Notices notices = new Notices(client);
                int onConnect = 0;
                // Interlocked keeps the count exact whichever thread raises OnConnect.
                client.OnConnect = c => Interlocked.Increment(ref onConnect);
                Seen<int> global = new Seen<int>();
                Seen<int> threads = new Seen<int>();
                Seen<int> pings = new Seen<int>();
                // Kept in a variable so the finally block can give RemoveEvent this same delegate.
                // It is registered without a key, so removing by key doesn't cover it.
                _ComSocketTestEvent onGlobal = com => global.Add(com.Int1);
                ComSocketTest.AddEvent(onGlobal);
                ComSocketTest.AddEvent(com => threads.Add(Thread.CurrentThread.ManagedThreadId), notices.Key);
                ComSocketPing.AddEvent(com => pings.Add(com.Ping), notices.Key);
                try
                {
                    client.Connect(Host, server.Port);
                    // Connected here means one OnConnect call, one ComSocketConnect notice, and
                    // the ID replaced by the server's.
                    Assert.True(Wait.Until(() => onConnect == 1 && notices.Connects.Count == 1 && client.ID != notices.Key));
                    Assert.True(client.Connected);

                    client.AddPacket(Test(1));
                    client.AddPacket(Test(2));
                    client.SendPacket();
                    Assert.True(Wait.Until(() => notices.Tests.Count == 2 && global.Count == 2));
                    Assert.Equal(new[] { 1, 2 }, notices.Tests.Items);
                    Assert.Equal(new[] { 1, 2 }, global.Items);

                    // With SynchroCommand on, handlers run inside ProcessSyncCommands, so the
                    // recorded thread ID is the test's own. It is turned off again before the ping
                    // check.
                    client.SynchroCommand = true;
                    client.SendCommand(Test(3));
                    Assert.True(Wait.Until(() => { client.ProcessSyncCommands(); return notices.Tests.Count == 3; }));
                    Assert.Equal(Thread.CurrentThread.ManagedThreadId, threads.Items.Last());
                    client.SynchroCommand = false;

                    // The client's own timer pings once nothing has been sent for 10 s.
                    client.lastSendTick = System.Environment.TickCount - 20000;
                    Assert.True(Wait.Until(() => pings.Count == 1));
                    Assert.InRange(client.PingTime, 0, 2000);

                    // Connected is false as soon as Close returns, while the disconnect notice may
                    // come later. That notice carries the ID the server gave.
                    client.Close();
                    Assert.False(client.Connected);
                    Assert.True(Wait.Until(() => notices.Disconnects.Count == 1));
                    Assert.Equal(client.ID, notices.Disconnects.Items[0]);
                }
                finally
                {
                    ComSocketTest.RemoveEvent(onGlobal);
                    End(client, notices);
                }
            }
        }

        [Fact]
        public void TcpClientUnitySession()
        {
            using (StandInServer server = new StandInServer(0))
            {
                GTCPClientUnity client = new GTCPClientUnity();
                Notices notices = new Notices(client);
                Seen<int> ticks = new Seen<int>();
                Seen<int> pings = new Seen<int>();
                Seen<byte[]> read = new Seen<byte[]>();
                ComSocketTick.AddEvent(com => ticks.Add(com.ServerTick), notices.Key);
                ComSocketPing.AddEvent(com => pings.Add(com.Ping), notices.Key);
                try
                {
                    client.Connect(Host, server.Port);
                    // No wait here: for this client, Connected and the connect notice are asserted
                    // as soon as Connect returns.
                    Assert.True(client.Connected);
                    Assert.Equal(1, notices.Connects.Count);
                    Assert.True(Wait.Until(() => client.ID != notices.Key && ticks.Count == 1));
                    Assert.Equal(Host, client.PeerIP);
                    // Server and client share one process and one TickCount, so the client's
                    // server tick must be within 1000 of the local tick.
                    Assert.InRange(client.GetServerTickCount() - System.Environment.TickCount, -1000, 1000);

                    client.SendCommand(Test(1));
                    Assert.True(Wait.Until(() => notices.Tests.Count == 1));

                    // The caller's own once-a-second timer: a ping goes out after 10 s without a send.
                    Assert.True(Wait.Until(() => { client.OnPingTimer(); Thread.Sleep(1000); return pings.Count == 1; }, 15000));
                    Assert.InRange(client.PingTime, 0, 2000);

                    // While OnReadCommand is set, the echoed Test(2) arrives there as raw bytes,
                    // and the keyed handler count stays at 1.
                    client.OnReadCommand = data => read.Add(data);
                    client.SendCommand(Test(2));
                    Assert.True(Wait.Until(() => read.Count == 1));
                    Assert.Equal(2, ComSocketTest.Decode(read.Items[0]).Int1);
                    Assert.Equal(1, notices.Tests.Count);
                    client.OnReadCommand = null;

                    client.Close();
                    Assert.False(client.Connected);
                    // Exactly one disconnect notice, already there when Close returns, carrying
                    // the server-given ID.
                    Assert.Equal(client.ID, Assert.Single(notices.Disconnects.Items));
                }
                finally
                {
                    End(client, notices);
                }
            }
        }

        [Fact]
        public void UdpClientSession()
        {
            using (StandInServer server = new StandInServer(0))
            {
                GUDPClientUnity client = new GUDPClientUnity();
                Notices notices = new Notices(client);
                Seen<int> pings = new Seen<int>();
                ComSocketPing.AddEvent(com => pings.Add(com.Ping), notices.Key);
                try
                {
                    client.Connect(Host, server.Port);
                    // No timer is driven here, yet both the connect notice and a ping are expected
                    // to arrive.
                    Assert.True(Wait.Until(() => notices.Connects.Count == 1 && pings.Count == 1));
                    Assert.Equal(client.ID, notices.Connects.Items[0]);
                    Assert.InRange(client.PingTime, 0, 2000);

                    client.SendCommand(Test(1));
                    Assert.True(Wait.Until(() => notices.Tests.Count == 1));

                    client.Close();
                    Assert.True(Wait.Until(() => notices.Disconnects.Count == 1));
                    Assert.False(client.Connected);
                    Assert.Equal(client.ID, notices.Disconnects.Items[0]);
                }
                finally
                {
                    End(client, notices);
                }
            }
        }

        /// <summary>
        /// Runs the body with a GTCPClient that the stand-in holds, then ends both.
        /// </summary>
        static void withConnectedTcpClient(Action<StandInServer, GTCPClient, Notices> body)
        {
            using (StandInServer server = new StandInServer(0))
            {
                GTCPClient client = new GTCPClient();
                Notices notices = new Notices(client);
                try
                {
                    client.Connect(Host, server.Port);
                    // The stand-in holds the client once its ComSocketFieldsUpdate has arrived.
                    Assert.True(Wait.Until(() => notices.Connects.Count == 1 && client.ID != notices.Key));
                    body(server, client, notices);
                }
                finally
                {
                    End(client, notices);
                }
            }
        }

        [Fact]
        public void TcpClientReconnectsAfterTheServerDrops()
        {
            withConnectedTcpClient((server, client, notices) =>
            {
                // Drop closes the server side of the socket. The client must report one disconnect
                // and then connect again by itself, giving a second connect notice within 10 s.
                server.Drop();
                Assert.True(Wait.Until(() => notices.Disconnects.Count == 1 && notices.Connects.Count == 2 && client.Connected, 10000));
            });
        }

        static int freePort()
        {
            // Binding to port 0 lets the system choose a free port. The port is released straight
            // away, so another process could take it before the test uses it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        [Fact]
        public void TcpClientRetriesAClosedPortUntilItOpensOrTheClientCloses()
        {
            int port = freePort();
            GTCPClient client = new GTCPClient(true);
            Notices notices = new Notices(client);
            try
            {
                client.Connect("::1", port);
                client.Connect(Host, port);
                Thread.Sleep(300);
                // The server starts 300 ms after the client began trying, so the connection can
                // only come from a retry.
                using (StandInServer server = new StandInServer(port))
                    Assert.True(Wait.Until(() => notices.Connects.Count == 1 && client.Connected, 10000));
            }
            finally
            {
                End(client, notices);
            }

            port = freePort();
            GTCPClient closed = new GTCPClient(true);
            Notices closedNotices = new Notices(closed);
            // Second case: nothing listens on the port while the client tries for 1.5 s, and then
            // the client is closed.
            closed.Connect(Host, port);
            Thread.Sleep(1500);
            End(closed, closedNotices);
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            try
            {
                // Poll takes microseconds, so 3000000 waits 3 s for a pending connection. None
                // must arrive, which shows the closed client has stopped retrying.
                Assert.False(listener.Server.Poll(3000000, SelectMode.SelectRead));
            }
            finally
            {
                listener.Stop();
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RedirectMovesOnlyTheClientThatGotItAndKeepsFramesInOrder(bool unity)
        {
            using (StandInServer first = new StandInServer(0))
            using (StandInServer second = new StandInServer(0))
            {
                // The theory runs once with GTCPClient and once with GTCPClientUnity.
                IGConnection moved = unity ? (IGConnection)new GTCPClientUnity() : new GTCPClient();
                IGConnection stays = unity ? (IGConnection)new GTCPClientUnity() : new GTCPClient();
                Notices movedNotices = new Notices(moved);
                Notices staysNotices = new Notices(stays);
                try
                {
                    connect(moved, first.Port);
                    connect(stays, second.Port);
                    Assert.True(Wait.Until(() => moved.ID != movedNotices.Key && stays.ID != staysNotices.Key));

                    first.Lb(second.Port);
                    Assert.True(Wait.Until(() => movedNotices.Connects.Count == 2 && moved.RemotePort == second.Port));

                    // 300 commands in batches of three. SendPacket runs at i = 2, 5, …, 299, which
                    // is 100 times, so the last batch goes out too.
                    for (int i = 0; i < 300; i++)
                    {
                        moved.AddPacket(Test(i));
                        if (i % 3 == 2)
                            moved.SendPacket();
                    }
                    // Both clients are on the second server now, and it returns each command to
                    // both. Waiting for at least 300 and then comparing the full 0 to 299 lists
                    // checks order, with no loss and no duplicates.
                    Assert.True(Wait.Until(() => movedNotices.Tests.Count >= 300 && staysNotices.Tests.Count >= 300));
                    Assert.Equal(Enumerable.Range(0, 300), movedNotices.Tests.Items);
                    Assert.Equal(Enumerable.Range(0, 300), staysNotices.Tests.Items);
                    Assert.Equal(0, staysNotices.Disconnects.Count);
                    Assert.Equal(1, staysNotices.Connects.Count);
                }
                finally
                {
                    End(moved, movedNotices);
                    End(stays, staysNotices);
                }
            }
        }

        /// <summary>
        /// Connect is called through the concrete type, because the clients are passed as
        /// IGConnection.
        /// </summary>
        static void connect(IGConnection client, int port)
        {
            if (client is GTCPClient)
                ((GTCPClient)client).Connect(Host, port);
            else
                ((GTCPClientUnity)client).Connect(Host, port);
        }

        [Fact]
        public void TcpClientKickedByTheServerStaysClosed()
        {
            withConnectedTcpClient((server, client, notices) =>
            {
                // Kick sends ComSocketTcpDisconnect. Unlike after Drop, the client must stay
                // closed: after 2.5 s it is not connected and has no second connect notice.
                server.Kick();
                Assert.True(Wait.Until(() => notices.Disconnects.Count == 1));
                Thread.Sleep(2500);
                Assert.False(client.Connected);
                Assert.Equal(1, notices.Connects.Count);
            });
        }

        [Fact]
        public void TcpClientCloseReturnsWhileAHandlerReplies()
        {
            using (StandInServer server = new StandInServer(0))
            {
                GTCPClient client = new GTCPClient();
                Notices notices = new Notices(client);
                // Each echoed command triggers a send of the next number, so traffic keeps flowing
                // until Close. Close then runs on its own thread and must return within 5 s.
                ComSocketTest.AddEvent(com => client.SendCommand(Test(com.Int1 + 1)), notices.Key);
                try
                {
                    client.Connect(Host, server.Port);
                    Assert.True(Wait.Until(() => notices.Connects.Count == 1 && client.ID != notices.Key));
                    client.SendCommand(Test(0));
                    Assert.True(Wait.Until(() => notices.Tests.Count > 100));
                    Thread close = new Thread(() => client.Close()) { IsBackground = true };
                    close.Start();
                    Assert.True(close.Join(5000));
                    Assert.False(client.Connected);
                }
                finally
                {
                    // Close was already started on its own thread, so only the keyed handlers are
                    // removed here.
                    GCommands.Remove(notices.Key);
                }
            }
        }

        [Fact]
        public void PacketsHandedOutShareNoBytes()
        {
            // Adding to the packet after GetPacket must not change the array handed out earlier.
            // The first array is a different object and still parses to Test(1).
            GCommandPacket packet = new GCommandPacket();
            packet.AddCommand(Test(1));
            byte[] first = packet.GetPacket();
            packet.AddCommand(Test(2));
            byte[] second = packet.GetPacket();
            Assert.NotSame(first, second);
            byte[] payload;
            Assert.True(GProtocol.HaveCommand(ref first, out payload));
            Assert.Equal(1, ComSocketTest.Decode(payload).Int1);
        }
    }
}
