/*
 * Keeps a client connection to a game server over UDP. Connect stores the endpoint, and connect()
 * opens a connected UdpClient, starts the asynchronous receive loop and sends a connect request.
 * Received datagrams pile up in readData, GProtocol.HaveCommand cuts whole commands off its front,
 * and each command goes to OnReadCommand or, without it, to GCommands under the global, server-id
 * and local-id scopes. The handlers registered in init keep the clock offset, ping time and
 * server-assigned fields. The owner must call OnPingTimer periodically, because only it sends
 * keep-alives, retries a pending disconnect and drops a silent link.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace GServer {
    public class GUDPClientUnity : IGConnection {
        #region Fields
        /// <summary>
        /// Half the round trip of the last tick exchange in ms, set by onSocketTick and added in
        /// GetServerTickCount.
        /// </summary>
        private int delay;
        /// <summary>
        /// Estimated server tick minus local tick, so local tick plus this plus delay approximates
        /// server time.
        /// </summary>
        private long deltaTick;
        /// <summary>
        /// Local tick of the last BeginSend; while closing, a disconnect notice is resent only
        /// after 10 s without any send.
        /// </summary>
        private int lastSendTick;
        /// <summary>
        /// Local tick of the last received datagram or of the last silence check; OnPingTimer
        /// measures 20 s gaps from it.
        /// </summary>
        private int lastReadTick;
        /// <summary>
        /// Number of silent 20 s gaps in a row; any datagram resets it, and once it passes 4 the
        /// link is dropped.
        /// </summary>
        private int readPingCount = 0;
        private IPEndPoint RemoteAddr;
        private int peerPort;
        public int PingTime = 0;
        /// <summary>
        /// Local tick when the last ping went out; it drives the ping and tick intervals and
        /// PingTime.
        /// </summary>
        private int sendPingTick = 0;
        /// <summary>
        /// Disconnect notices resent while closing; after 10 the teardown happens locally without
        /// the server's reply.
        /// </summary>
        private int sendCloseCount = 0;
        private UdpClient sendClient = new UdpClient();
        private GCommandPacket packet = new GCommandPacket();
        /// <summary>
        /// sendLocker orders sends, closeLocker guards connect, close and timer state changes, and
        /// readLocker guards received-data handling.
        /// </summary>
        private object sendLocker = new object();
        private object closeLocker = new object();
        private object readLocker = new object();
        /// <summary>
        /// Received bytes not yet forming a whole command; it keeps any partial tail between
        /// datagrams.
        /// </summary>
        private byte[] readData = new byte[0];
        private bool _connected;
        /// <summary>
        /// Set by Close while the disconnect handshake is pending; connect() refuses to run while
        /// it is set, and both teardown paths clear it.
        /// </summary>
        private bool _closing;
        private string peerIP = "";
        /// <summary>
        /// Fresh id for this instance; the event handlers are keyed by it, and it stands in for ID
        /// until the server supplies one.
        /// </summary>
        private UIN clientComID = UIN.NewUin;
        private UIN id = UIN.EmptyUin;
        public string Version = "1.0.0.13";
        #endregion
        #region Properties
        public string PeerIP {
            get {
                return peerIP;
            }
        }
        public int PeerPort {
            get {
                return peerPort;
            }
        }
        public string RemoteIP {
            get {
                return RemoteAddr.Address.ToString();
            }
        }
        public int RemotePort {
            get {
                return RemoteAddr.Port;
            }
        }
        public object User {
            get;
            set;
        }
        public UIN UserID {
            get;
            set;
        }
        public UIN ObjectID {
            get;
            set;
        }
        public object Tag {
            get;
            set;
        }
        public string Name {
            get;
            set;
        }
        public int Status {
            get;
            set;
        }
        public int ConnectTick {
            get;
            set;
        }
        public bool Logined {
            get;
            set;
        }
        public int Level {
            get;
            set;
        }
        public GClientType ClientType {
            get {
                return GClientType.ClientUdp;
            }
        }
        /// <summary>
        /// Returns the server-assigned id once onFieldsUpdate has stored a non-empty one, otherwise
        /// clientComID.
        /// </summary>
        public UIN ID {
            get {
                if (id == UIN.EmptyUin) {
                    return clientComID;
                }
                else {
                    return id;
                }
            }
            set {
                id = value;
            }
        }
        public bool Connected {
            get {
                return _connected;
            }
        }
        #endregion
        #region GUDPClient
        public GUDPClientReadCommand OnReadCommand;
        public GUDPClientUnity() {
            init();
        }
        #endregion
        #region Methods
        /// <summary>
        /// The sum is computed as long, so a result past Int32.MaxValue gives 0 instead of
        /// wrapping. Example: local tick 1100, deltaTick 48950 and delay 50 give 50100.
        /// </summary>
        public int GetServerTickCount() {
            if (deltaTick + GUtils.TickCount + delay > Int32.MaxValue) {
                return 0;
            }
            else {
                return (int)deltaTick + GUtils.TickCount + delay;
            }
        }
        private void init() {
            // ID is read here, before any server id can be set, so every handler is keyed by
            // clientComID and stays so after onFieldsUpdate changes ID.
            ComSocketTick.AddEvent(onSocketTick, ID);
            ComSocketUdpConnect.AddEvent(onSocketUdpConnect, ID);
            ComSocketUdpDisconnect.AddEvent(onSocketUdpDisconnect, ID);
            ComSocketPing.AddEvent(onSocketPing, ID);

            ComSocketFieldsUpdate.AddEvent(onFieldsUpdate, ID);
        }
        /// <summary>
        /// Copies the server's view of this connection; from now on ID returns com.ClientID unless
        /// that is empty.
        /// </summary>
        private void onFieldsUpdate(ComSocketFieldsUpdate com) {
            id = com.ClientID;
            ObjectID = com.ObjectID;
            UserID = com.UserID;
            Logined = com.Logined;
            Name = com.Name;
            peerIP = com.PeerIP;
            peerPort = com.PeerPort;
            Level = com.Level;
            Status = com.Status;
            ConnectTick = com.ConnectTick;
        }
        private void onSocketPing(ComSocketPing com) {
            // Round trip of the latest ping, measured from sendPingTick to the arrival of a ping
            // command.
            Interlocked.Exchange(ref PingTime, GUtils.TickCount - sendPingTick);
        }
        /// <summary>
        /// Final teardown when a disconnect command arrives or OnPingTimer gives up after its
        /// retries. Disconnect is raised globally, for clientComID and, if set, for the server id,
        /// each time carrying this client; _closing is cleared last so connect() may run again.
        /// </summary>
        private void onSocketUdpDisconnect(ComSocketUdpDisconnect com) {
            try {
                _connected = false;
                sendClient.Close();
                Interlocked.Exchange(ref sendCloseCount, 0);
                GCommands.Execute(new ComSocketDisconnect {
                    Client = this,
                    ConnectionID = ID
                });
                GCommands.Execute(clientComID, new ComSocketDisconnect {
                    Client = this,
                    ConnectionID = ID
                });
                if (id != UIN.EmptyUin) {
                    GCommands.Execute(id, new ComSocketDisconnect {
                        Client = this,
                        ConnectionID = ID
                    });
                }
                _closing = false;
            }
            catch(Exception e) {
                GError.AddError(GUtils.GetCurrentMethodName() + " " + e.Message);
            }
        }
        /// <summary>
        /// Runs when a connect command arrives. After announcing the connection in the same three
        /// scopes, it starts a ping and a tick exchange, so PingTime and the clock offset are known
        /// at once.
        /// </summary>
        private void onSocketUdpConnect(ComSocketUdpConnect com) {
            try {
                GCommands.Execute(new ComSocketConnect {
                    ConnectionID = ID
                });
                if (id != UIN.EmptyUin) {
                    GCommands.Execute(id, new ComSocketConnect {
                        ConnectionID = ID
                    });
                }
                GCommands.Execute(clientComID, new ComSocketConnect {
                    ConnectionID = ID
                });

                Interlocked.Exchange(ref sendPingTick, GUtils.TickCount);
                SendCommand(new ComSocketPing { Ping = sendPingTick });
                SendCommand(new ComSocketTick { ClientTick = GUtils.TickCount });
            }
            catch(Exception e) {
                GError.AddError(GUtils.GetCurrentMethodName() + " " + e.Message);
            }
        }
        private void onSocketTick(ComSocketTick com) {
            // Example: ClientTick 1000 is sent, and the reply is read at 1100 with ServerTick
            // 50000, so delay is 50 and deltaTick is 50000 - 1050 = 48950.
            delay = (GUtils.TickCount - com.ClientTick) / 2;
            deltaTick = (com.ServerTick - (com.ClientTick + delay));
        }
        private void addData(byte[] data, int sz) {
            int p = readData.Length;
            System.Array.Resize(ref readData, readData.Length + sz);
            Buffer.BlockCopy(data, 0, readData, p, sz);
        }
        /// <summary>
        /// Only starts the disconnect handshake: the socket stays open until a disconnect command
        /// runs onSocketUdpDisconnect or OnPingTimer runs out of retries. It does nothing when not
        /// connected.
        /// </summary>
        public void Close() {
            try {
                if (_connected) {
                    lock(closeLocker) {
                        _closing = true;
                        SendCommand(new ComSocketUdpDisconnect());
                    }
                }
            }
            catch(Exception e) {
                GError.AddError(GUtils.GetCurrentMethodName() + " " + e.Message);
            }
        }
        public void OnPingTimer() {
            try {
                lock(closeLocker) {
                    if (_connected) {
                        // While closing, the notice is resent each time 10 s pass with nothing
                        // sent (SendData updates lastSendTick), up to 10 resends; then teardown is
                        // forced.
                        if (_closing) {
                            if (GUtils.TickCount - lastSendTick > 10000) {
                                if (sendCloseCount < 10) {
                                    SendCommand(new ComSocketUdpDisconnect());
                                    Interlocked.Increment(ref sendCloseCount);
                                }
                                else {
                                    onSocketUdpDisconnect(new ComSocketUdpDisconnect());
                                }
                            }
                        }
                        else {
                            // A tick request goes out on each call once 7.5 s have passed since
                            // the last ping; after 10 s a new ping resets that clock.
                            if (GUtils.TickCount - sendPingTick > 7500) {
                                SendCommand(new ComSocketTick { ClientTick = GUtils.TickCount });
                            }
                            if (GUtils.TickCount - sendPingTick > 10000) {
                                Interlocked.Exchange(ref sendPingTick, GUtils.TickCount);
                                SendCommand(new ComSocketPing {
                                    Ping = sendPingTick
                                });
                            }

                            // Each 20 s without data counts once and restarts the gap. Counts 1 to
                            // 5 are reached at 20 to 100 s, so the sixth gap, about 120 s of
                            // silence, sends a notice through Close and then tears down locally.
                            if (GUtils.TickCount - lastReadTick > 20000) {
                                GError.AddError(readPingCount.ToString());
                                if (readPingCount > 4) {
                                    Close();
                                    GError.AddError("PingDisconnect");
                                    disconnect();
                                }
                                else {
                                    Interlocked.Increment(ref readPingCount);
                                }
                                Interlocked.Exchange(ref lastReadTick, GUtils.TickCount);
                            }
                        }
                    }
                }
            }
            catch(Exception e) {
                GError.AddError(GUtils.GetCurrentMethodName() + " " + e.Message);
            }
        }
        /// <summary>
        /// Runs only when the client is neither connected nor closing and an endpoint is set. The
        /// UdpClient(host, port) constructor connects the socket, so sends need no endpoint. The
        /// timers and the silence count restart, and the receive loop starts before the connect
        /// request is sent.
        /// </summary>
        private void connect() {
            lock(closeLocker) {
                if (_connected == false && _closing == false && RemoteAddr != null) {
                    Interlocked.Exchange(ref sendCloseCount, 0);
                    if (sendClient.Client != null) {
                        sendClient.Close();
                    }
                    sendClient = new UdpClient(RemoteAddr.Address.ToString(), RemoteAddr.Port);
                    if (sendClient.Client != null) {
                        Interlocked.Exchange(ref lastSendTick, GUtils.TickCount);
                        Interlocked.Exchange(ref lastReadTick, GUtils.TickCount);
                        Interlocked.Exchange(ref readPingCount, 0);
                        _connected = true;
                        InitReceive();
                        SendCommand(new ComSocketUdpConnect());
                    }
                }
            }
        }
        /// <summary>
        /// An empty address or a non-positive port is ignored; a parse failure is logged, not
        /// thrown.
        /// </summary>
        public void Connect(string addr, int port) {
            try {
                if (addr != "" && port > 0) {
                    RemoteAddr = new IPEndPoint(IPAddress.Parse(addr), port);
                    connect();
                }
            }
            catch(Exception e) {
                GError.AddError(GUtils.GetCurrentMethodName() + " " + e.Message);
            }
        }
        /// <summary>
        /// Local teardown without telling the server: it closes the socket and raises disconnect in
        /// the three scopes without a Client. The finally block clears both flags even if a handler
        /// throws.
        /// </summary>
        private void disconnect() {
            lock(closeLocker) {
                try {
                    _connected = false;
                    if (sendClient.Client != null) {
                        sendClient.Close();
                    }
                    GCommands.Execute(new ComSocketDisconnect {
                        ConnectionID = ID
                    });
                    if (id != UIN.EmptyUin) {
                        GCommands.Execute(id, new ComSocketDisconnect {
                            ConnectionID = ID
                        });
                    }
                    GCommands.Execute(clientComID, new ComSocketDisconnect {
                        ConnectionID = ID
                    });
                }
                finally {
                    _closing = false;
                    _connected = false;
                }
            }
        }
        /// <summary>
        /// Starts one asynchronous receive; the socket itself is passed as state so the callback
        /// can tell it apart from a later one.
        /// </summary>
        public void InitReceive() {
            try {
                if (_connected) {
                    sendClient.BeginReceive(readEventArgCompleted, sendClient);
                }
            }
            catch(Exception e) {
                GError.AddError(GUtils.GetCurrentMethodName() + " " + e.Message);
            }
        }
        /// <summary>
        /// Completion of one receive: the datagram is appended to readData, every complete command
        /// is dispatched, and a new receive is started. An empty datagram or any exception tears
        /// the link down.
        /// </summary>
        private void readEventArgCompleted(IAsyncResult result) {
            try {
                lock(readLocker) {
                    // A receive begun on a client that a reconnect has since replaced is not ended
                    // on the new one.
                    if (result.AsyncState != sendClient)
                        return;
                    if (sendClient.Client != null) {
                        try {
                            // A socket that is no longer connected ends the loop without a new
                            // receive; a failing check tears down.
                            if (sendClient.Client.Connected == false) {
                                return;
                            }
                        }
                        catch {
                            disconnect();
                            return;
                        }

                        IPEndPoint RA = new IPEndPoint(IPAddress.Any, 0);
                        byte[] data = sendClient.EndReceive(result, ref RA);
                        if (data == null || data.Length == 0) {
                            disconnect();
                        }
                        else {
                            // Any datagram counts as a sign of life for the silence check in
                            // OnPingTimer.
                            Interlocked.Exchange(ref lastReadTick, GUtils.TickCount);
                            Interlocked.Exchange(ref readPingCount, 0);
                            addData(data, data.Length);
                            lock(readLocker) {
                                byte[] com;
                                // HaveCommand takes whole commands off the front of readData and
                                // leaves a partial tail for the next datagram.
                                while (GProtocol.HaveCommand(ref readData, out com)) {
                                    if (com != null) {
                                        if (OnReadCommand != null)
                                            OnReadCommand(com);
                                        else {
                                            // Without OnReadCommand, a command is executed up to
                                            // three times: globally, for the server id if set, and
                                            // for clientComID.
                                            GCommands.Execute(this, com);
                                            if (id != UIN.EmptyUin) {
                                                GCommands.Execute(this, com, id);
                                            }
                                            GCommands.Execute(this, com, clientComID);
                                        }
                                    }
                                }
                            }
                            // The receive is re-armed only after dispatch; if dispatch throws, the
                            // catch tears down instead.
                            InitReceive();
                        }
                    }
                }
            }
            catch(Exception e) {
                GError.AddError(GUtils.GetCurrentMethodName() + " " + e.Message);
                disconnect();
            }
        }
        /// <summary>
        /// Frames the built command with GProtocol.BuildPacket and sends it at once, unlike
        /// AddPacket, which batches.
        /// </summary>
        public void SendCommand(IGCommand command, params object[] parameters) {
            byte[] data = command.Build();
            SendData(GProtocol.BuildPacket(data));
        }
        public void SendCommand(byte[] command) {
            SendData(GProtocol.BuildPacket(command));
        }
        public void SendPacket() {
            byte[] data = packet.GetPacket();
            if (data != null && data.Length > 0) {
                SendData(data);
            }
        }
        public void AddPacket(IGCommand com, params object[] parameters) {
            packet.AddCommand(com);
        }
        public void SendPacket(GCommandPacket p) {
            SendData(p.GetPacket());
        }
        /// <summary>
        /// Data is dropped without error when not connected or when empty. The send is
        /// asynchronous, so errors surface in sendEventArgCompleted.
        /// </summary>
        public void SendData(byte[] data, params object[] parameters) {
            try {
                if (_connected) {
                    lock(sendLocker) {
                        if (data != null && data.Length > 0) {
                            if (sendClient.Client != null) {
                                Interlocked.Exchange(ref lastSendTick, GUtils.TickCount);
                                sendClient.BeginSend(data, data.Length, sendEventArgCompleted, null);
                            }
                        }
                    }
                }
            }
            catch(Exception e) {
                GError.AddError(GUtils.GetCurrentMethodName() + " " + e.Message);
                disconnect();
            }
        }
        /// <summary>
        /// A failed send ends the link through disconnect.
        /// </summary>
        private void sendEventArgCompleted(IAsyncResult result) {
            try {
                sendClient.EndSend(result);
            }
            catch(Exception e) {
                GError.AddError(GUtils.GetCurrentMethodName() + " " + e.Message);
                disconnect();
            }
        }
        #endregion
    }
}
