/*
 * A TCP client built on TcpClient that connects synchronously, reads with BeginRead/EndRead and
 * writes with BeginWrite, framing outgoing commands with GProtocol.BuildPacket. Received bytes
 * pile up in readData, and each complete command goes either to OnReadCommand or to
 * GCommands.Execute three times: globally, under the server-assigned id when set, and under the
 * local clientComID. Connect and disconnect announce themselves through the same three Execute
 * routes with ComSocketConnect and ComSocketDisconnect. No timer is created here, so the owner
 * must call OnPingTimer periodically to get reconnects and pings. Handlers registered in init
 * update identity, clock offset and ping time from server messages.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace GServer
{
    /// <summary>
    /// TCP клиент для связи с сервером
    /// </summary>
    public class GTCPClientUnity : IGConnection
    {
	TcpClient client = new TcpClient();
	//IP и порт сервера с которым идёт работа
	IPEndPoint RemoteAddr = null;
	/// <summary>
	/// Estimated one-way delay, half of the round trip measured by onSocketTick.
	/// </summary>
	int delay = 0;
	/// <summary>
	/// Server tick minus the client tick estimated for the moment the server stamped its reply.
	/// </summary>
	long deltaTick = 0;
	int lastSendTick = 0; //время последней отправки
	int lastReadTick = 0; //время последнего приема данных
	int readPingCount = 0; //счетчик пингов без ответа
	private int peerPort;

	public string PeerIP { get { return peerIP; } }
	public int PeerPort { get { return peerPort; } }

	public string RemoteIP { get { return RemoteAddr.Address.ToString(); } }
	public int RemotePort { get { return RemoteAddr.Port; } }
	public bool reconnect = false;
	public object Tag { get; set; }//Тег соединения

	public object User { get; set; }
	public UIN UserID { get; set; }
	public UIN ObjectID { get; set; }
	public string Name { get; set; } //Имя в игре

	public string Version = "1.0.0.13";
	public int Status { get; set; }
	public int ConnectTick { get; set; }
	public bool Logined { get; set; }
	public int Level { get; set; }

	public GClientType ClientType { get { return GClientType.ClientTcp; } }
	public UIN ID { get { if (id != UIN.EmptyUin) return id; else return clientComID; } set { id = value; } }

	GCommandPacket packet = new GCommandPacket();
	byte[] readEventArgBuffer = new byte[GConstSocket.TCP_READ_BUFFER_SIZE];

	public bool Connected { get { return client.Client != null && client.Connected; } }

	object sendLocker = new object();
	object closeLocker = new object();
	object readLocker = new object();
	byte[] readData = new byte[0];

	string peerIP = "";

	//Добавления соединения в списки
	UIN clientComID = UIN.NewUin;
	UIN id = UIN.EmptyUin;

	public GTCPClientUnity()
	    : base()
	{
	    init();
	    reconnect = false;
	}
	public GTCPClientUnity(bool autoReconnect)
	    : base()
	{
	    init();
	    reconnect = autoReconnect;
	}
	/// <summary>
	/// Example: ClientTick 1000, ServerTick 50000, reply seen at 1100 gives delay 50 and deltaTick
	/// 48950, so at tick 1100 this returns 50100, the server stamp plus the delay. Returns 0 once
	/// the long sum exceeds Int32.MaxValue.
	/// </summary>
	public int GetServerTickCount()
	{
	    if (deltaTick + GUtils.TickCount + delay > Int32.MaxValue)
		return 0;
	    return (int)deltaTick + GUtils.TickCount + delay;
	}
	/// <summary>
	/// id is still empty at this point, so ID resolves to clientComID and every handler is
	/// registered under the local connection UIN.
	/// </summary>
	private void init()
	{
	    ComSocketLB.AddEvent(onLoadBalancer, ID);
	    ComSocketTick.AddEvent(onSocketTick, ID);
	    ComSocketPing.AddEvent(onSocketPing, ID);
	    ComSocketTcpDisconnect.AddEvent(onSocketDisconnect, ID);
	    ComSocketFieldsUpdate.AddEvent(onFieldsUpdate, ID);
	}

	private void onFieldsUpdate(ComSocketFieldsUpdate com)
	{
	    // Once id is set, ID returns it and incoming commands and connect/disconnect notices are
	    // also executed under this UIN.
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

	private void onSocketDisconnect(ComSocketTcpDisconnect com)
	{
	    // reconnect is cleared before closing so a later OnPingTimer call does not reconnect after
	    // a server-ordered disconnect.
	    reconnect = false;
	    Close();
	    _connected = false;
	}
	private void onSocketPing(ComSocketPing com)
	{
	    PingTime = GUtils.TickCount - sendPingTick;
	}
	public int PingTime = 0;
	int sendPingTick = 0;

	private void onSocketTick(ComSocketTick com)
	{
	    // Uses the ClientTick that connect sent in ComSocketTick and the server echoed back, so
	    // the difference is the full round trip.
	    delay = (GUtils.TickCount - com.ClientTick) / 2;
	    deltaTick = com.ServerTick - (com.ClientTick + delay);
	}

	private void onLoadBalancer(ComSocketLB com)
	{
	    Close();
	    Connect(com.IP, com.Port);
	}

	private void addData(byte[] data, int sz)
	{
	    // readLocker is also held by the parse loop, so parsing never sees a partly appended
	    // chunk.
	    lock (readLocker)
	    {
		int n = readData.Length;
		Array.Resize<byte>(ref readData, readData.Length + sz);
		Buffer.BlockCopy(data, 0, readData, n, sz);
	    }
	}

	//закрыть соединение
	public void Close()
	{
	    try
	    {
		// closeLocker is shared with OnPingTimer, so a close cannot interleave with a reconnect or
		// a ping-timeout disconnect.
		lock (closeLocker)
		{
		    disconnect();
		    // disconnect closes the client only while it is connected; this closes it in every
		    // case.
		    client.Close();
		}
	    }
	    catch (Exception e)
	    {
		GError.AddError(GUtils.GetCurrentMethodName() + " " + e.Message);
	    }
	}

	/// <summary>
	/// True from a successful connect until disconnect; it gates the disconnect notices so they are
	/// raised once per link.
	/// </summary>
	bool _connected = false;
	public void OnPingTimer()
	{
	    try
	    {
		lock (closeLocker)
		{
		    // The socket dropped without disconnect running, so disconnect runs now to send the
		    // notices before any reconnect.
		    if (_connected && !Connected)
			disconnect();
		    if (!Connected)
		    {
			if (reconnect)
			{
			    try
			    {
				connect();
			    }
			    catch (Exception e)
			    {
				GError.AddError(GUtils.GetCurrentMethodName() + " " + e.Message);
			    }
			}
		    }
		    else if ((GUtils.TickCount - lastSendTick) > GConstSocket.TCP_PING_INTERVAL)
		    {
			Interlocked.Exchange(ref this.sendPingTick, GUtils.TickCount);
			ComSocketPing com = new ComSocketPing();
			com.Ping = sendPingTick;
			SendCommand(com);

			// Each 20000 ms span with no received data counts one missed ping and restarts the
			// span; any received chunk resets the count. With TCP_PING_DISCONNECT_COUNT 3 the
			// count climbs to 4 and the fifth silent span disconnects.
			if ((GUtils.TickCount - lastReadTick) > 20000)
			{
			    GError.AddError(readPingCount.ToString());
			    if (readPingCount > GConstSocket.TCP_PING_DISCONNECT_COUNT)
			    {
				// The UDP-disconnect command is written first, and the 100 ms pause comes before
				// disconnect closes the socket it was written to.
				SendCommand(new ComSocketUdpDisconnect());
				GError.AddError("PingDisconnect");
				Thread.Sleep(100);
				disconnect();
			    }
			    else
				Interlocked.Increment(ref readPingCount);

			    Interlocked.Exchange(ref lastReadTick, GUtils.TickCount);
			}
		    }
		}
	    }
	    catch (Exception e)
	    {
		GError.AddError(GUtils.GetCurrentMethodName() + " " + e.Message);
	    }
	}
	/// <summary>
	/// The TcpClient constructor blocks until connected and throws on failure, which Connect and
	/// OnPingTimer catch. Notices go out before receiving starts and before _connected is set, then
	/// ComSocketTick starts the clock sync.
	/// </summary>
	private void connect()
	{
	    if (RemoteAddr != null)
	    {
		//старый сокет закроем
		if (client.Client != null)
		    client.Close();

		//создаем сокет и подключаемся
		client = new TcpClient(RemoteAddr.Address.ToString(), RemoteAddr.Port);

		//всё хорошо, то окончательно запоминаем сокет
		if (client.Client != null)
		    if (client.Connected)
		    {
			Interlocked.Exchange(ref lastSendTick, GUtils.TickCount);
			Interlocked.Exchange(ref lastReadTick, GUtils.TickCount);
			Interlocked.Exchange(ref readPingCount, 0);

			ComSocketConnect connected = new ComSocketConnect();
			connected.ConnectionID = ID;
			GCommands.Execute(this, connected.Build());
			if (id != UIN.EmptyUin)
			{
			    ComSocketConnect connected2 = new ComSocketConnect();
			    connected2.ConnectionID = ID;
			    GCommands.Execute(this, connected2.Build(), id);
			}

			ComSocketConnect connected3 = new ComSocketConnect();
			connected3.ConnectionID = ID;
			GCommands.Execute(this, connected3.Build(), clientComID);

			//начинаем прием
			InitReceive();

			_connected = true;

			ComSocketTick com = new ComSocketTick();
			com.ClientTick = GUtils.TickCount;
			SendCommand(com);
		    }
	    }
	}

	/// <summary>
	/// Подключиться к серверу
	/// </summary>
	/// <param name="addr">IP адрес</param>
	/// <param name="port">порт</param>
	public void Connect(string addr, int port)
	{
	    try
	    {
		// An empty address or a port of zero or less is ignored; a malformed address makes
		// IPAddress.Parse throw and is logged.
		if ((addr != "") && (port > 0))
		{
		    RemoteAddr = new IPEndPoint(IPAddress.Parse(addr), port);
		    connect();
		}
	    }
	    catch (Exception e)
	    {
		GError.AddError(GUtils.GetCurrentMethodName() + " " + e.Message);
	    }
	}
	private void disconnect()
	{
	    try
	    {
		if (client.Client != null)
		    if (client.Connected)
			client.Close();
		// Without a prior successful connect no notice is raised; the finally clears the flag even
		// if a handler throws.
		if (_connected)
		{
		    ComSocketDisconnect disconnected = new ComSocketDisconnect();
		    disconnected.ConnectionID = ID;
		    GCommands.Execute(this, disconnected.Build());

		    if (id != UIN.EmptyUin)
		    {
			ComSocketDisconnect disconnected2 = new ComSocketDisconnect();
			disconnected2.ConnectionID = ID;
			GCommands.Execute(this, disconnected2.Build(), id);
		    }

		    ComSocketDisconnect disconnected3 = new ComSocketDisconnect();
		    disconnected3.ConnectionID = ID;
		    GCommands.Execute(this, disconnected3.Build(), clientComID);
		}
	    }
	    finally //Вне зависимости от результата, пометить, что отключились
	    {
		_connected = false;
	    }
	}

	public void InitReceive()
	{
	    try
	    {
		NetworkStream strm = client.GetStream();
		// Only one read is outstanding, since the next one starts after the completion has parsed
		// its chunk; this keeps the single shared buffer from being overwritten mid-parse.
		strm.BeginRead(readEventArgBuffer, 0, readEventArgBuffer.Length, readEventArgCompleted, strm);
	    }
	    catch (Exception e)
	    {
		GError.AddError(GUtils.GetCurrentMethodName() + " " + e.Message);
	    }
	}

	/// <summary>
	/// When set, it receives each command instead of the three GCommands.Execute calls.
	/// </summary>
	public GTCPClientReadCommand OnReadCommand;
	//прицепляемся к окончанию приема
	private void readEventArgCompleted(IAsyncResult result)
	{
	    try
	    {
		//если что-то пошло не так, то закрываем соединение
		if (client.Client != null)
		    if (client.Connected)
		    {
			NetworkStream strm = (NetworkStream)result.AsyncState;
			int count = strm.EndRead(result);
			// A zero-byte read means the peer closed the stream, so the whole client is closed.
			if (count == 0)
			{
			    Close();
			}
			else
			{
			    //запоминаем последнее время получения инфы и обнуляем счетчик пингов
			    Interlocked.Exchange(ref lastReadTick, GUtils.TickCount);
			    Interlocked.Exchange(ref readPingCount, 0);

			    //добавляем данные в буфер приема
			    addData(readEventArgBuffer, count);
			    //проверяем буфер
			    byte[] com;
			    // Loops while GProtocol.HaveCommand yields commands from readData, which it takes
			    // by reference.
			    lock (readLocker)
				while (GProtocol.HaveCommand(ref readData, out com))
				{
				    if (com != null)
				    {
					if(OnReadCommand!=null)
					    OnReadCommand(com);
					else
					{
					     GCommands.Execute(this, com);

					if (id != UIN.EmptyUin)
					    GCommands.Execute(this, com, id);

					GCommands.Execute(this, com, clientComID);
					    }
				    }
				}
			    // Receiving restarts only while the socket stays connected and is still the one
			    // read from, so a dropped or redirected link ends this read loop.
			    if (client.Client != null && client.Connected && client.GetStream() == strm)
			    {
				InitReceive();
			    }
			}
		    }
	    }
	    catch (Exception e)
	    {
		GError.AddError(GUtils.GetCurrentMethodName() + " " + e.Message);
	    }
	}

	public void SendCommand(IGCommand command, params object[] parameters)
	{

	    SendData(GProtocol.BuildPacket(command.Build()));
	}

	public void SendCommand(byte[] command)
	{
	    SendData(GProtocol.BuildPacket(command));
	}
	public void SendPacket()
	{
	    var p = packet.GetPacket();
	    if (p != null && p.Length > 0)
		SendData(p);
	}

	public void AddPacket(IGCommand com, params object[] parameters)
	{
	    packet.AddCommand (com);
	}
	public void SendPacket(GCommandPacket p)
	{
	    SendData(p.GetPacket());
	}


	public void SendData(byte[] data, params object[] parameters)
	{
	    try
	    {
		lock (sendLocker)
		{
		    // Nothing is sent for null or empty data or while disconnected, and no error is
		    // reported.
		    if ((data != null) && (data.Length > 0) && (client.Client != null) && (client.Connected))
		    {

			// Any send pushes lastSendTick forward, which postpones the next ping.
			Interlocked.Exchange(ref lastSendTick, GUtils.TickCount);

			var strm = client.GetStream();
			strm.BeginWrite(data, 0, data.Length, sendEventArgCompleted, strm);
		    }
		}
	    }
	    catch (Exception e)
	    {
		GError.AddError(GUtils.GetCurrentMethodName() + " " + e.Message);
	    }
	}
	private void sendEventArgCompleted(IAsyncResult result)
	{
	    try
	    {
		var strm = (NetworkStream)result.AsyncState;
		// Write errors are only logged here; a broken link is detected by the read path or the
		// ping check.
		strm.EndWrite(result);
	    }
	    catch (Exception ex)
	    {
		GError.AddError(GUtils.GetCurrentMethodName() + " " + ex.Message);
	    }
	}
    }

    internal class UdpState
    {
	public UdpClient u;
	public IPEndPoint e;
    }
}
