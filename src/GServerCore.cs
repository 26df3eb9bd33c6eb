/*
 * Declares the shared contracts of the GServer networking layer, with no logic of its own.
 * IGCommand is the interface that command structs such as ComRewardCoins implement. IGConnection
 * is the connection that commands are attached to and sent through. The file also holds protocol
 * and encryption interfaces, socket constants, client and protocol type enums, and delegate types
 * for command handlers and custom protocol hooks.
 */
using System.Collections.Generic;


namespace GServer
{
	internal struct ABCDStruct
	{
		public uint A;
		public uint B;
		public uint C;
		public uint D;
	}

	public delegate UIN GAddModuleCommand(UIN comID, string comName);

	public enum GClientType : int
	{
		/// <summary>
		/// ClientNone is 0, so a default GClientType value means no client type is set.
		/// </summary>
		ClientNone = 0,
		ClientTcp = 1,
		ClientUdp = 2,
		ClientHttp = 3,
		ClientWebSocket = 4,
	}

	public delegate void GComDataEvent(object client, byte[] data);

	public static class GConstSocket
	{
		public const int TCP_TIMER_INTERVAL = 1000;
		public const int TCP_PING_INTERVAL = 10000;
		public const int TCP_CLOSE_TO_FREE_INTERVAL = 1000;
		public const int TCP_CLOSE_BY_PING_INTERVAL = 60000;
		public const int HTTP_CLOSE_BY_PING_INTERVAL = 5000;
		public const int TCP_PING_DISCONNECT_COUNT = 4;
		public const int TCP_READ_BUFFER_SIZE = 8192;
		public const int UDP_READ_BUFFER_SIZE = 8192;
		/// <summary>
		/// TCP_USED, TCP_FREE and TCP_CLOSED form one set of values and the TCP_CLOSE_BY_*
		/// constants form another. The sets overlap: TCP_FREE and TCP_CLOSE_BY_PING are both 2, and
		/// TCP_USED and TCP_CLOSE_BY_SEND are both 3. A value therefore only means something when
		/// compared with constants from its own set.
		/// </summary>
		public const int TCP_USED = 3;
		public const int TCP_FREE = 2;
		public const int TCP_CLOSED = 0;
		public const int TCP_CLOSE_BY_READ = 1;
		public const int TCP_CLOSE_BY_PING = 2;
		public const int TCP_CLOSE_BY_SEND = 3;
		public const int TCP_CLOSE_BY_ERROR = 4;
		public const int UDP_UNUSED_CLOSE_INTERVAL = 60000;
		public const int LIVE_SEND_INTERVAL = 3000;
		public const int LIVE_PING_INTERVAL = 10000;
		public const int LIVE_PING_DISCONNECT_COUNT = 3;
	}

	public delegate byte[] GCustomProtocolBuildCommand(IGCommand com);
	public delegate byte[] GCustomProtocolBuildPacket(byte[] data);
	public delegate byte[] GCustomProtocolDecode(byte[] data);
	public delegate byte[] GCustomProtocolEncode(byte[] data);
	/// <summary>
	/// The buffer is passed by ref, so an implementation can replace the caller's buffer while it
	/// hands one command out through com.
	/// </summary>
	public delegate bool GCustomProtocolGetCommand(ref byte[] data, out byte[] com);
	public delegate byte[] GGetDataEvent(byte[] data);
	public delegate byte[] GGetEvent(IGCommand com);
	public delegate void GPeerObjAddCommandEvent(UIN objID, UIN comID);
	public delegate void GPeerObjDelCommandEvent(UIN objID, UIN comID);

	public enum GProtocolType : int
	{
		/// <summary>
		/// Build(GProtocolType) in the command structs handles Default and WebSocket and returns
		/// null for Json.
		/// </summary>
		Default = 0,
		WebSocket = 1,
		Json = 2,
	}

	public delegate void GSetDataEvent(byte[] data);
	public delegate void GSetEvent(IGCommand com);
	public delegate void GTCPClientReadCommand(byte[] comData);
	public delegate void GUDPClientReadCommand(byte[] comData);

	/// <summary>
	/// In the command structs, Build and Decode use one field order. GetFieldNameList and
	/// GetFieldValueList are index-aligned, and FillCommand(string[]) reads those same positions.
	/// Both FillCommand overloads return a new instance instead of filling the one they are called
	/// on.
	/// </summary>
	public interface IGCommand
	{
		UIN CommandID { get; }
		/// <summary>
		/// CommandID is fixed for each command type, while CommandToID is set per message and is
		/// written into both wire formats.
		/// </summary>
		UIN CommandToID { get; set; }
		string CommandName { get; }
		/// <summary>
		/// Decode leaves Client null, and Execute sets it to the connection the bytes came from
		/// before handlers see the command.
		/// </summary>
		IGConnection Client { get; set; }
		byte[] Build();
		byte[] Build(GProtocolType pType);
		string BuildToString();
		/// <summary>
		/// Execute(client, data) decodes raw bytes, and Execute(com) takes a command that is
		/// already decoded. In the command structs, both only reach subscribed handlers and log
		/// their exceptions.
		/// </summary>
		void Execute(IGConnection client, byte[] data);
		void Execute(IGCommand com);
		void ClearEvents();
		void AddEvent<T>(T e);
		void RemoveEvent<T>(T e);
		/// <summary>
		/// In the command structs, this overload records the handler in GCommands.OnCommandList
		/// under dmid. dmid is the same key that RemoveModuleEvents passes to
		/// GCommands.RemoveByModule.
		/// </summary>
		void AddEvent<T>(UIN dmid, T e);
		void RemoveEvent<T>(UIN dmid, T e);
		void RemoveModuleEvents(UIN dmid);
		IGCommand FillCommand(string[] fieldList);
		IGCommand FillCommand(Dictionary<string, string> fieldList);
		string[] GetFieldValueList(string trueValue, string falseValue);
		string[] GetFieldNameList();
	}

	public interface IGConnection
	{
		object User { get; set; }
		object Tag { get; set; }
		UIN ID { get; set; }
		UIN UserID { get; set; }
		UIN ObjectID { get; set; }
		bool Logined { get; set; }
		int ConnectTick { get; set; }
		string Name { get; set; }
		int Status { get; set; }
		int Level { get; set; }
		string PeerIP { get; }
		int PeerPort { get; }
		string RemoteIP { get; }
		int RemotePort { get; }
		GClientType ClientType { get; }
		void Close();
		void SendCommand(IGCommand com, params object[] parameters);
		void SendData(byte[] data, params object[] parameters);
		void SendPacket(GCommandPacket p);
		void SendPacket();
		void AddPacket(IGCommand com, params object[] parameters);
	}

	public interface IGEncrypt
	{
		byte[] Encode(byte[] data);
		byte[] Decode(byte[] data);
	}

	public interface IGProtocol
	{
		byte[] BuildCommand(IGCommand com);
		byte[] BuildPacket(byte[] data);
		/// <summary>
		/// Like GCustomProtocolGetCommand, this takes the buffer by ref and hands out one command
		/// through com. The bool result reports whether a command was produced.
		/// </summary>
		bool GetCommand(ref byte[] data, out byte[] com);
	}

	public interface IGRequest
	{
		UIN ID { get; }
		byte[] Build();
		byte[] Execute(byte[] com);
		byte[] Execute(IGRequest com);
		void ClearEvents();
		void AddEvent<T>(T e);
		void RemoveEvent<T>(T e);
	}

	public interface IGRequestSender
	{
		byte[] SendRequest(UIN obj, byte[] data);
	}

	public interface IJsonError
	{
		string ErrorType { get; set; }
		string ErrorCode { get; set; }
		string ErrorText { get; set; }
	}

	public interface IUIN
	{
		UIN Value { get; }
	}

	public delegate void OnTCPClientConnectEvent(GTCPClient client);
	public delegate void OnTCPClientDisconnectEvent(GTCPClient client);
	public delegate void OnTCPClientReadEvent(GTCPClient client, byte[] data);
	public delegate void OnTCPClientSendEvent(GTCPClient client);

	/// <summary>
	/// These are handler delegate types for other commands, each taking the command it handles.
	/// ComRewardCoins and ComRewardCoinsProcessed declare theirs beside their own structs.
	/// </summary>
	public delegate void _ComGetPlayerDataRequestEvent(ComGetPlayerDataRequest com);
	public delegate void _ComSaveDataEvent(ComSaveData com);
	public delegate void _ComSharedGetFileEvent(ComSharedGetFile com);
	public delegate void _ComSharedSetFileEvent(ComSharedSetFile com);
	public delegate void _ComSharedUpdateFileEvent(ComSharedUpdateFile com);
	public delegate void _ComSocketConnectEvent(ComSocketConnect com);
	public delegate void _ComSocketDisconnectEvent(ComSocketDisconnect com);
	public delegate void _ComSocketFieldsUpdateEvent(ComSocketFieldsUpdate com);
	public delegate void _ComSocketHttpAnswerEvent(ComSocketHttpAnswer com);
	public delegate void _ComSocketHttpCloseEvent(ComSocketHttpClose com);
	public delegate void _ComSocketHttpConnectEvent(ComSocketHttpConnect com);
	public delegate void _ComSocketHttpErrorEvent(ComSocketHttpError com);
	public delegate void _ComSocketHttpGetEvent(ComSocketHttpGet com);
	public delegate void _ComSocketHttpPingEvent(ComSocketHttpPing com);
	public delegate void _ComSocketHttpPostEvent(ComSocketHttpPost com);
	public delegate void _ComSocketInfoEvent(ComSocketInfo com);
	public delegate void _ComSocketLBEvent(ComSocketLB com);
	public delegate void _ComSocketPingEvent(ComSocketPing com);
	public delegate void _ComSocketTcpDisconnectEvent(ComSocketTcpDisconnect com);
	public delegate void _ComSocketTestEvent(ComSocketTest com);
	public delegate void _ComSocketTickEvent(ComSocketTick com);
	public delegate void _ComSocketUDPLiveEvent(ComSocketUDPLive com);
	public delegate void _ComSocketUdpConnectEvent(ComSocketUdpConnect com);
	public delegate void _ComSocketUdpDisconnectEvent(ComSocketUdpDisconnect com);
	public delegate void _ComUpdatePlayerDataEvent(ComUpdatePlayerData com);
}
