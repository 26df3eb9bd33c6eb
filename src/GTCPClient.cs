using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace GServer
{

    /// <summary>
    /// TCP клиент для связи с сервером
    /// </summary>
    public class GTCPClient : IGConnection
    {
	//IP и порт сервера с которым идёт работа
	IPEndPoint RemoteAddr = null;

	//Сокет соединения
	Socket clientSocket = null;
	//Сокет используемый в момент подключения
	Socket sock = null;

	//Таймер автоподключения и пингования
	System.Threading.Timer pingTimer = null;
	//Буфер для входящих данных
	byte[] readData = new byte[0];
	//Локеры
	object readDataLocker = new object();
	/// <summary>
	/// Separate lock objects guard connect, disconnect, the ping timer, sending and receiving.
	/// Close() always takes readLocker, then sendLocker, then timerLocker, the order of the receive
	/// path, whose handlers send while it holds readLocker; any new path that nests these must keep
	/// the same order.
	/// </summary>
	object connectLocker = new object();
	object disconnectLocker = new object();
	object timerLocker = new object();
	object pingLocker = new object();
	object sendLocker = new object();
	object readLocker = new object();

	public int lastSendTick = 0; //время последней отправки
	public int lastReadTick = 0; //время последнего приема данных
	int readPingCount = 0; //счетчик пингов без ответа

	/// <summary>
	/// 1 only between a successful async connect and the next disconnect(). The ping timer uses it
	/// to tell a link that dropped on its own from one that never came up.
	/// </summary>
	int _connected = 0; //признак установленного соединения

	//События соединения
	public OnTCPClientConnectEvent OnConnect;
	public OnTCPClientDisconnectEvent OnDisconnect;
	public OnTCPClientReadEvent OnRead;
	public OnTCPClientReadEvent OnCommand;
	public OnTCPClientSendEvent OnSend;

	/// <summary>
	/// Falls back to the locally generated clientComID until the server assigns an id through
	/// ComSocketFieldsUpdate.
	/// </summary>
	public UIN ID { get { if (id != UIN.EmptyUin) return id; else return clientComID; } set { id = value; } } //UIN соединения
	GCommandPacket packet = new GCommandPacket();
	public string LocalIP { get { return ((IPEndPoint)(sock.LocalEndPoint)).Address.ToString(); } }
	public string PeerIP { get { return RemoteAddr.Address.ToString(); } }
	public int PeerPort { get { return RemoteAddr.Port; } }
	bool reconnect = false;
	public string RemoteIP { get { return RemoteAddr.Address.ToString(); } }
	public int RemotePort { get { return RemoteAddr.Port; } }
	public object Tag { get; set; } //Тег соединения

	bool firstConnect = true;

	//Добавления соединения в списки
	UIN clientComID = UIN.NewUin;
	UIN id = UIN.EmptyUin;
	public UIN UserID { get; set; }
	public UIN ObjectID { get; set; }
	public object User { get; set; }
	public string Name { get; set; } //Имя в игре

	public string Version = "1.0.0.13";
	public int Status { get; set; }
	public int ConnectTick { get; set; }
	public bool Logined { get; set; }
	public int Level { get; set; }

	public GClientType ClientType { get { return GClientType.ClientTcp; } }
	public bool Connected { get { return clientSocket != null && clientSocket.Connected; } }


	public GTCPClient()
	    : base()
	{
	    init();
	    reconnect = true;//автоматическое перподключение 
	}
	public GTCPClient(bool autoReconnect)
	    : base()
	{
	    init();
	    reconnect = autoReconnect;
	}

	private void init()
	{
	    GCommands.AddCommand(ComSocketInfo.Commandid, new ComSocketInfo());
	    GCommands.AddCommand(ComSocketLB.Commandid, new ComSocketLB());
	    GCommands.AddCommand(ComSocketPing.Commandid, new ComSocketPing());
	    GCommands.AddCommand(ComSocketConnect.Commandid, new ComSocketConnect());
	    GCommands.AddCommand(ComSocketDisconnect.Commandid, new ComSocketDisconnect());
	    // Handlers are keyed by ID, which is still clientComID at this point, because id is only
	    // set later by onFieldsUpdate.
	    ComSocketLB.AddEvent(onLoadBalancer, ID);
	    ComSocketPing.AddEvent(onSocketPing, ID);
	    ComSocketTcpDisconnect.AddEvent(onSocketDisconnect, ID);
	    ComSocketFieldsUpdate.AddEvent(onFieldsUpdate, ID);
	    // One SocketAsyncEventArgs is reused for every connect attempt. The connecting flag keeps
	    // it from being handed to a second ConnectAsync while one is in flight.
	    connectArg = new SocketAsyncEventArgs();
	    connectArg.Completed += new EventHandler<SocketAsyncEventArgs>(connectEventArgCompleted);
	}

	private void onFieldsUpdate(ComSocketFieldsUpdate com)
	{
	    id = com.ClientID;
	    ObjectID = com.ObjectID;
	    UserID = com.UserID;
	    Logined = com.Logined;
	    Name = com.Name;
	    Level = com.Level;
	    Status = com.Status;
	    ConnectTick = com.ConnectTick;
	}

	public int PingTime = 0;
	int sendPingTick = 0;

	private void onSocketPing(ComSocketPing com)
	{
	    // Round trip in milliseconds, measured from the most recent ping sent. If the reply
	    // belongs to an older ping, the value comes out too small.
	    PingTime = Environment.TickCount - sendPingTick;
	}

	private void onSocketDisconnect(ComSocketTcpDisconnect com)
	{
	    // Reconnect is cleared before Close so the ping timer does not reopen a link the server
	    // asked to drop.
	    reconnect = false;
	    Close();
	}
	public byte[] SendRequest(IGRequest request)
	{
	    return null;
	}
	private void onLoadBalancer(ComSocketLB com)
	{
	    // The current link is closed first, so the redirect connects to the new address with a
	    // clean socket state.
	    Close();
	    Connect(com.IP, com.Port);
	}

	private void addData(byte[] data, int sz)
	{
	    // Received chunks are appended to readData, so a command split across several reads is
	    // reassembled before parsing. With each append the whole buffer is copied; 100 buffered
	    // bytes plus 50 received gives 150.
	    lock (readDataLocker)
	    {
		int n = readData.Length;
		Array.Resize<byte>(ref readData, readData.Length + sz);
		Buffer.BlockCopy(data, 0, readData, n, sz);
	    }
	}
	//execute command from logic
	private void processCommand(byte[] com)
	{
	    if (OnCommand != null)
		OnCommand(this, com);

	    // Every command goes to three handler groups: global handlers, then those keyed by the
	    // server-assigned id (if any), then those keyed by the local clientComID.
	    GCommands.Execute(this, com);

	    if (id != UIN.EmptyUin)
		GCommands.Execute(this, com, id);

	    GCommands.Execute(this, com, clientComID);
	}
	//закрыть соединение
	public void Close()
	{
	    try
	    {
		lock (readLocker)
		{
		    lock (sendLocker)
		    {
			lock (timerLocker)
			{
			    if (pingTimer != null)
			    {
				pingTimer.Dispose();
				// The timer reference is cleared, so the finally block in connect() can create a
				// fresh timer later.
				Interlocked.Exchange<System.Threading.Timer>(ref pingTimer, null);
			    }
			}
			disconnect();
		    }
		}
	    }
	    catch (Exception e)
	    {
		GError.AddError(e);
	    }
	}

	public void SendPacket(GCommandPacket p)
	{
	    SendData(p.GetPacket());
	}

	public void ProcessSyncCommands()
	{
	    // Only used when SynchroCommand is true. The receive path then queues commands here
	    // instead of running them on the socket thread, and the owner calls this to run them on
	    // its own thread.
	    if (SynchroCommand)
		if (syncList.Count > 0)
		{
		    List<byte[]> syncClone = new List<byte[]>();
		    int i;
		    // The queue is copied and cleared under the lock. Commands then run outside it, so a
		    // handler does not block the receive thread while it works.
		    lock (synclock)
		    {
			for (i = 0; i < syncList.Count; i++)
			    syncClone.Add(syncList[i]);

			syncList.Clear();
		    }
		    foreach (byte[] a in syncClone)
			processCommand(a);
		}
	}
	private List<byte[]> syncList = new List<byte[]>();
	private object synclock = new object();

	public bool SynchroCommand = false;
	/// <summary>
	/// Таймер пингования
	/// </summary>
	/// <param name="source">ссылка на соединение</param>
	public void OnPingTimer(Object source)
	{
	    try
	    {
		lock (pingLocker)
		{
		    //если проблемы с подключением
		    if ((_connected == 1) && (!Connected))
			disconnect();

		    //если соединение отсутствует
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
				GError.AddError(e);
			    }

			}
		    }
		    else //иначе отсылаем ping
		    {
			// Pings go out only after 10 s without any send. Ordinary traffic therefore acts as
			// keep-alive.
			if (Environment.TickCount - lastSendTick >= GConstSocket.TCP_PING_INTERVAL)
			{

			    //пошлем пинг
			    sendPingTick = Environment.TickCount;
			    ComSocketPing com = new ComSocketPing();
			    com.Ping = sendPingTick;

			    SendCommand(com);

			    //если не получали ответа
			    if (Environment.TickCount - lastReadTick >= 20000)
			    {
				//если пингов без ответа слишком много, то отключаемся и попробуем переподключиться
				if (readPingCount >= GConstSocket.TCP_PING_DISCONNECT_COUNT)
				{
				    disconnect();
				}
				else
				    Interlocked.Increment(ref readPingCount);
				Interlocked.Exchange(ref lastReadTick, Environment.TickCount);
			    }
			}
		    }
		}
	    }
	    catch (Exception e)
	    {
		GError.AddError(e);
	    }
	}
	/// <summary>
	/// Отсылает сообщения о подключении
	/// </summary>
	private void onConnectProc()
	{
	    try
	    {
		if (this.OnConnect != null)
		    OnConnect(this);
		ComSocketConnect connected = new ComSocketConnect();
		connected.ConnectionID = ID;
		// Connect notices go to the same three handler groups as received commands. A fresh struct
		// is used for each call.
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
	    }
	    catch (Exception e)
	    {
		GError.AddError(e);
	    }
	}

	SocketAsyncEventArgs connectArg;
	//прицепляемся к окончанию соединения
	private void connectEventArgCompleted(object sender, SocketAsyncEventArgs e)
	{
	    try
	    {
		// Cleared first, so the ping timer's next connect() is not blocked by the flag.
		Interlocked.Exchange(ref connecting, 0);
		if ((e != null) && (e.SocketError == SocketError.Success))
		{
		    //соединились
		    Interlocked.Exchange(ref lastSendTick, Environment.TickCount);
		    // Both clocks are reset, so the ping logic does not treat the gap before connecting as
		    // silence.
		    Interlocked.Exchange(ref lastReadTick, Environment.TickCount);
		    this.ConnectTick = Environment.TickCount;
		    Interlocked.Exchange(ref readPingCount, 0);
		    //начинаем прием
		    InitReceive();
		    // Set after InitReceive, so the ping timer does not see a connected state before
		    // receiving has started.
		    Interlocked.Exchange(ref _connected, 1);
		    onConnectProc();
		}
		else
		{
		    //отсоединение
		    disconnect();
		    // After a failed attempt, the ping timer retries about once a second when reconnect is on.
		}
	    }
	    catch (Exception)
	    {
		disconnect();
	    }
	}
	int connecting = 0;
	/// <summary>
	/// Подключиться к серверу
	/// </summary>
	private void connect()
	{
	    try
	    {
		lock (sendLocker)
		{
		    lock (connectLocker) //должен подключиться только один
		    {
			//если еще не подключились
			if ((Interlocked.CompareExchange(ref connecting, 1, 0) == 0) && (RemoteAddr != null))
			{
			    if (clientSocket != null)
				Interlocked.Exchange<Socket>(ref clientSocket, null);
			    //старый сокет закроем
			    if (sock != null)
			    {
				if (sock.Connected)
				    sock.Disconnect(false);
				sock.Close();
				Interlocked.Exchange<Socket>(ref sock, null);
			    }
			    //создаем сокет
			    sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

			    //подключаемся
			    bool pending;
			    try
			    {
				connectArg.RemoteEndPoint = RemoteAddr;
				pending = sock.ConnectAsync(connectArg);
			    }
			    catch (Exception)
			    {
				sock.Close();
				Interlocked.Exchange<Socket>(ref sock, null);
				// No completion will clear the flag, so it is cleared here.
				Interlocked.Exchange(ref connecting, 0);
				// Returns without storing the socket. The finally block still starts the ping
				// timer, so later retries come from the timer.
				return;
			    }
			    //всё хорошо, то окончательно запоминаем сокет
			    Interlocked.Exchange<Socket>(ref clientSocket, sock);
			    // Completed is not raised when the connect finishes at once, so the handler is queued
			    // to the pool.
			    if (!pending)
				ThreadPool.QueueUserWorkItem(o => connectEventArgCompleted(null, connectArg));
			}
		    }
		}
	    }
	    catch (Exception e)
	    {
		GError.AddError(e);
	    }
	    finally
	    {
		lock (timerLocker)
		{
		    // The timer starts only after the first connect attempt and is created once. With a 1
		    // s period, each ping tick is at most about 1 s late.
		    if ((UsePing) && (pingTimer == null))
		    {
			pingTimer = new System.Threading.Timer(OnPingTimer, null, GConstSocket.TCP_TIMER_INTERVAL, GConstSocket.TCP_TIMER_INTERVAL);
		    }
		}
	    }
	}
	public bool UsePing = true;
	/// <summary>
	/// Подключиться к серверу (асинхронно)
	/// </summary>
	/// <param name="addr">IP адрес</param>
	/// <param name="port">порт</param>
	public void Connect(string addr, int port)
	{
	    try
	    {
		if ((addr != "") && (port > 0))
		{
		    // Each explicit Connect re-arms firstConnect, so a failed first attempt still reports
		    // a disconnect.
		    firstConnect = true;
		    RemoteAddr = new IPEndPoint(IPAddress.Parse(addr), port);
		    connect();
		}
	    }
	    catch (Exception e)
	    {
		GError.AddError(e);
	    }
	}
	private void disconnect()
	{
	    try
	    {
		//пробуем отключиться
		lock (sendLocker)
		{
		    lock (disconnectLocker)
		    {
			if (clientSocket != null)
			    Interlocked.Exchange<Socket>(ref clientSocket, null);
			if (sock != null)
			{
			    if (sock.Connected)
				sock.Disconnect(false);
			    sock.Close();
			    Interlocked.Exchange<Socket>(ref sock, null);
			}
			// Disconnect events fire only for a link that was up, or once for a first attempt that
			// failed. Repeated calls do not report it twice.
			if ((_connected == 1) || (firstConnect))
			{
			    firstConnect = false;
			    onDisconnectProc();
			}
		    }
		}
	    }
	    finally //Вне зависимости от результата, пометить, что отключились
	    {
		// In the finally block, so the flag clears even if closing the socket throws.
		Interlocked.Exchange(ref _connected, 0);
	    }
	}

	public void InitReceive()
	{
	    try
	    {
		if (clientSocket != null)
		{
		    // Each receive uses a pooled 8192-byte buffer, which readEventArgCompleted returns to
		    // the pool.
		    GEventArg e = GEventArgList.GetEventArg(GConstSocket.TCP_READ_BUFFER_SIZE, readEventArgCompleted);
		    //попробуем начать прием
		    if (!clientSocket.ReceiveAsync(e))
			readEventArgCompleted(null, e);
		}
	    }
	    catch (Exception e)
	    {
		GError.AddError(GUtils.GetCurrentMethodName() + " " + e.Message);
	    }
	}


	//прицепляемся к окончанию приема
	private void readEventArgCompleted(object sender, SocketAsyncEventArgs e)
	{
	    try
	    {

		lock (readLocker)
		{
		    Socket readSocket = clientSocket;
		    //если что-то пошло не так, то закрываем соединение
		    if (clientSocket != null)
		    {
			// Zero bytes read means the peer closed the connection.
			if ((e.BytesTransferred == 0) || (e.SocketError != SocketError.Success))
			{
			    disconnect();
			}
			else
			{
			    if (clientSocket.Connected)
			    {
				//запоминаем последнее время получения инфы и обнуляем счетчик пингов
				Interlocked.Exchange(ref lastReadTick, Environment.TickCount);
				Interlocked.Exchange(ref readPingCount, 0);
				//добавляем данные в буфер приема
				addData(e.Buffer, e.BytesTransferred);

				//если обработчик есть, то вызываем его
				if (OnRead != null)
				    OnRead(this, readData);

				//проверяем буфер
				byte[] com;

				// Whole commands are taken out of readData while the lock is held. A partial
				// command stays buffered until more bytes arrive.
				lock (readDataLocker)
				    while (GProtocol.HaveCommand(ref readData, out com))
				    {
					if (com != null)
					{
					    if (SynchroCommand)
					    {
						lock (synclock)
						{
						    //запомним команду для дальнейшей обработки
						    syncList.Add(com);
						}
					    }
					    else//выполняем команду
						processCommand(com);
					}
				    }
				// The next receive is posted only after this chunk is parsed, so chunks are
				// appended in arrival order; a handler that moved the client to a new socket
				// has started that socket's receive already.
				if (clientSocket == readSocket)
				    InitReceive();
			    }
			    else
			    {
				disconnect();
			    }
			}
		    }
		}
	    }
	    catch (Exception ex)
	    {
		GError.AddError(ex);
	    }
	    finally
	    {
		// The args go back to the pool on every path, including the failure ones.
		GEventArgList.FreeEventArg((GEventArg)e);
	    }
	}
	/// <summary>
	/// Отправляет сообщения об отключении
	/// </summary>
	private void onDisconnectProc()
	{
	    try
	    {
		if (this.OnDisconnect != null)
		    OnDisconnect(this);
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
	    catch (Exception e)
	    {
		GError.AddError(e);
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


	/// <summary>
	/// Отправляет подтверждение об отсылке построенного пакета
	/// </summary>
	/// <param name="stateInfo"></param>
	private static void onSendProc(Object stateInfo)
	{
	    try
	    {
		if (stateInfo != null)
		{
		    GTCPClient con = (GTCPClient)stateInfo;
		    if (con.OnSend != null)
			con.OnSend(con);
		}
	    }
	    catch (Exception e)
	    {
		GError.AddError(e);
	    }
	}
	public void SendData(byte[] data, params object[] parameters)
	{
	    try
	    {
		lock (sendLocker)
		{
		    // Empty data, or a missing or closed socket, makes the send a silent no-op; the data
		    // is not queued.
		    if ((data != null) && (data.Length > 0) && (clientSocket != null) && (clientSocket.Connected))
		    {
			// Recorded before sending, which postpones the next keep-alive ping.
			Interlocked.Exchange(ref lastSendTick, Environment.TickCount);

			GEventArg arg = GEventArgList.GetEventArg(data, sendEventArgCompleted);
			// The completion handler is called directly when SendAsync finishes synchronously,
			// because the Completed event is not raised then.
			if ((arg != null) && (!clientSocket.SendAsync(arg)))
			    sendEventArgCompleted(null, arg);
		    }
		}
	    }
	    catch (Exception e)
	    {
		GError.AddError(e);
	    }
	}

	private void sendEventArgCompleted(object sender, SocketAsyncEventArgs e)
	{
	    try
	    {

		if (e.SocketError != SocketError.Success)
		    disconnect();
		else
		    if (OnSend != null)
			onSendProc(this);
	    }
	    catch (Exception ex)
	    {
		GError.AddError(ex);
	    }
	    finally
	    {
		GEventArgList.FreeEventArg((GEventArg)e);
	    }
	}
    }
}
