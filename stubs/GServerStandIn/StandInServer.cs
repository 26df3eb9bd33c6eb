// A plain stand-in for the game server that GServer's clients talk to; not a rebuild of a real one.
// It speaks the library's own framing and structs on 127.0.0.1, TCP and UDP on one port, and
// registers nothing in GCommands, which the clients share with it when a test runs both in one process.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GServer;

namespace GServerStandIn
{
    public class StandInServer : IDisposable
    {
        readonly TcpListener listener;
        readonly UdpClient udp;
        readonly List<Socket> tcpClients = new List<Socket>();
        readonly List<IPEndPoint> udpClients = new List<IPEndPoint>();
        readonly List<Thread> threads = new List<Thread>();
        readonly object locker = new object();
        volatile bool stopped;

        public int Port { get; private set; }

        /// <summary>
        /// Listens on 127.0.0.1, TCP and UDP on the same port; port 0 picks a free one.
        /// </summary>
        public StandInServer(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, Port));
            startThread(acceptLoop);
            startThread(udpLoop);
        }

        void startThread(ThreadStart start)
        {
            Thread t = new Thread(start) { IsBackground = true };
            lock (locker) threads.Add(t);
            t.Start();
        }

        void acceptLoop()
        {
            while (!stopped)
            {
                Socket s;
                try { s = listener.AcceptSocket(); }
                catch (Exception) { return; }
                IPEndPoint remote = (IPEndPoint)s.RemoteEndPoint;
                ComSocketFieldsUpdate fields = new ComSocketFieldsUpdate();
                fields.ClientID = UIN.NewUin;
                fields.ConnectTick = Environment.TickCount;
                fields.PeerIP = remote.Address.ToString();
                fields.PeerPort = remote.Port;
                lock (locker) tcpClients.Add(s);
                sendTcp(s, fields.Build());
                startThread(() => tcpLoop(s));
            }
        }

        void tcpLoop(Socket s)
        {
            byte[] buffer = new byte[0];
            byte[] chunk = new byte[8192];
            try
            {
                int n;
                while ((n = s.Receive(chunk)) > 0)
                {
                    int old = buffer.Length;
                    Array.Resize(ref buffer, old + n);
                    Buffer.BlockCopy(chunk, 0, buffer, old, n);
                    byte[] payload;
                    while (GProtocol.HaveCommand(ref buffer, out payload))
                        handle(payload, reply => sendTcp(s, reply), null);
                }
            }
            catch (Exception) { }
            lock (locker) tcpClients.Remove(s);
            s.Close();
        }

        void udpLoop()
        {
            while (!stopped)
            {
                IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                byte[] datagram;
                try { datagram = udp.Receive(ref sender); }
                catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset) { continue; }
                catch (Exception) { return; }
                byte[] payload;
                while (GProtocol.HaveCommand(ref datagram, out payload))
                    handle(payload, reply => sendUdp(sender, reply), sender);
            }
        }

        void handle(byte[] payload, Action<byte[]> reply, IPEndPoint udpSender)
        {
            UIN id = GConvert.ToUIN(payload);
            if (id == ComSocketPing.Commandid)
            {
                reply(ComSocketPing.Decode(payload).Build());
            }
            else if (id == ComSocketTick.Commandid)
            {
                ComSocketTick tick = ComSocketTick.Decode(payload);
                tick.ServerTick = Environment.TickCount;
                reply(tick.Build());
            }
            else if (udpSender != null && id == ComSocketUdpConnect.Commandid)
            {
                lock (locker) if (!udpClients.Contains(udpSender)) udpClients.Add(udpSender);
                reply(ComSocketUdpConnect.Decode(payload).Build());
            }
            else if (udpSender != null && id == ComSocketUdpDisconnect.Commandid)
            {
                lock (locker) udpClients.Remove(udpSender);
                reply(ComSocketUdpDisconnect.Decode(payload).Build());
            }
            else
            {
                foreach (Socket s in tcpSnapshot()) sendTcp(s, payload);
                IPEndPoint[] peers;
                lock (locker) peers = udpClients.ToArray();
                foreach (IPEndPoint p in peers) sendUdp(p, payload);
            }
        }

        Socket[] tcpSnapshot()
        {
            lock (locker) return tcpClients.ToArray();
        }

        void sendTcp(Socket s, byte[] payload)
        {
            byte[] frame = GProtocol.BuildPacket(payload);
            try { lock (s) s.Send(frame); }
            catch (Exception) { }
        }

        void sendUdp(IPEndPoint to, byte[] payload)
        {
            byte[] frame = GProtocol.BuildPacket(payload);
            try { udp.Send(frame, frame.Length, to); }
            catch (Exception) { }
        }

        /// <summary>
        /// Sends ComSocketLB with this server's own address and the given port to every TCP client.
        /// </summary>
        public void Lb(int port)
        {
            ComSocketLB lb = new ComSocketLB();
            lb.IP = ((IPEndPoint)listener.LocalEndpoint).Address.ToString();
            lb.Port = port;
            foreach (Socket s in tcpSnapshot()) sendTcp(s, lb.Build());
        }

        /// <summary>
        /// Sends ComSocketTcpDisconnect to every TCP client.
        /// </summary>
        public void Kick()
        {
            foreach (Socket s in tcpSnapshot()) sendTcp(s, new ComSocketTcpDisconnect().Build());
        }

        /// <summary>
        /// Closes every TCP socket.
        /// </summary>
        public void Drop()
        {
            foreach (Socket s in tcpSnapshot())
            {
                try { s.Shutdown(SocketShutdown.Both); }
                catch (Exception) { }
                s.Close();
            }
        }

        public void Dispose()
        {
            stopped = true;
            listener.Stop();
            udp.Close();
            Drop();
            Thread[] all;
            lock (locker) all = threads.ToArray();
            foreach (Thread t in all) t.Join(2000);
        }
    }
}
