/*
 * Defines a command that carries an Address string and a Port integer. It can be turned into
 * bytes, a delimited WebSocket text frame or a JSON-like string, and rebuilt from bytes, a field
 * array or a dictionary. Handlers are held in the instance's onCommand delegate, and the static
 * AddEvent overloads first register a default instance and its name with GCommands under
 * Commandid. When data arrives, Execute decodes it with Decode, attaches the sending connection
 * and invokes the handlers. Build and Decode must keep the same field order for each protocol:
 * command ID, CommandToID, Address, Port.
 */
using System;
using System.Collections.Generic;


namespace GServer
{
	/// <summary>
	/// Being a struct, each assignment or return copies every field, including the handler delegate
	/// reference, so handlers added to one copy are not seen by copies taken earlier.
	/// </summary>
	public struct ComSocketTcpDisconnect : IGCommand
	{
		/// <summary>
		/// Multicast handler list; while it is null, both Execute overloads do nothing.
		/// </summary>
		private _ComSocketTcpDisconnectEvent onCommand;
		public string Address;
		public int Port;
		
		#region プロパティ
		/// <summary>
		/// コマンド名
		/// </summary>
		public static string Commandname { get { return "ComSocketTcpDisconnect"; } }
		/// <summary>
		/// コマンドID
		/// </summary>
		public static UIN Commandid { get { return UIN.LoadFromString("4BB52BC1DCDD411B"); } }
		#endregion

		// 以下IGCommand
		#region プロパティ
		public UIN CommandID { get { return Commandid; } }
		/// <summary>
		/// Sent right after the command ID; Decode reads it back, while both FillCommand overloads
		/// leave it at its default.
		/// </summary>
		public UIN CommandToID { get; set; }
		public string CommandName { get { return Commandname; } }
		/// <summary>
		/// Backing field for Client; Decode leaves it null and Execute then stores the receiving
		/// connection on the decoded copy.
		/// </summary>
		private IGConnection cl;
		public IGConnection Client { get { return cl; } set { cl = value; } }
		#endregion

		#region 基本
		/// <summary>
		/// 文字列に変換
		/// </summary>
		/// <returns>コマンド名</returns>
		public override string ToString(){
			return Commandname;
		}
		
		/// <summary>
		/// 配列に変換
		/// </summary>
		/// <returns>フィールド値配列</returns>
		public string[] GetFieldValueList(string trueValue, string falseValue){
			// Values use the same Address, Port order as GetFieldNameList, so index i of one array
			// names index i of the other; trueValue and falseValue go to GConvert.ObjectToString
			// unchanged.
			string[] list = {
				GConvert.ObjectToString(Address, trueValue, falseValue)
				, GConvert.ObjectToString(Port, trueValue, falseValue)
			};
			return list;
		}
		
		public string[] GetFieldNameList(){
			string[] list = {
				"Address"
				, "Port"
			};
			return list;
		}
		
		/// <summary>
		/// 配列から変換
		/// </summary>
		/// <returns>コマンド</returns>
		public IGCommand FillCommand(string[] fieldList){
			// Entries are read by position, Address then Port, and extra entries are ignored; with
			// fewer than two, a default command (null Address, Port 0) is returned, and a null
			// array throws NullReferenceException.
			if(fieldList.Length >= 2){
				ComSocketTcpDisconnect c = new ComSocketTcpDisconnect();
				c.Address = GConvert.StringToObject<string>(fieldList[0]);
				c.Port = GConvert.StringToObject<int>(fieldList[1]);
				return c;
			}
			return new ComSocketTcpDisconnect();
		}

		public IGCommand FillCommand(Dictionary<string, string> dic)
		{
			// Keys are looked up as "address" and "port", the lowercased field names; a missing
			// key leaves that field at its default, and an empty dictionary gives a default
			// command.
			ComSocketTcpDisconnect cm = new ComSocketTcpDisconnect();
			if (dic.Count > 0) {
                															if (dic.ContainsKey("Address".ToLower())) cm.Address = GConvert.StringToObject<string>(dic["Address".ToLower()]);
        									if (dic.ContainsKey("Port".ToLower())) cm.Port = GConvert.StringToObject<int>(dic["Port".ToLower()]);
			}
			return cm;
		}
		#endregion

		#region 処理
		/// <summary>
		/// コマンドを実行
		/// </summary>
		/// <param name="client">接続しているクライアント</param>
		/// <param name="data">受信データ</param>
		public void Execute(IGConnection client, byte[] data){
			// Any exception from decoding or from a handler is caught and only its message is
			// logged through GError.AddError; nothing reaches the caller.
			try{
				if(onCommand != null){
					// Data is decoded only when a handler is attached, and the connection is set
					// on the decoded copy rather than on this instance.
					ComSocketTcpDisconnect c = ComSocketTcpDisconnect.Decode(data);
					c.cl = client;
					onCommand(c);
				}
			}
			catch(Exception er){
				GError.AddError("ComSocketTcpDisconnect.Execute " + er.Message);
			}
		}
		
		/// <summary>
		/// コマンドを実行
		/// </summary>
		/// <param name="com">コマンド</param>
		public void Execute(IGCommand com){
			// A command of another type, or no attached handler, makes this call do nothing.
			try{
				if(onCommand != null && com is ComSocketTcpDisconnect)
					onCommand((ComSocketTcpDisconnect)com);
			}
			catch(Exception er){
				GError.AddError("ComSocketTcpDisconnect.Execute(IGCommand) " + er.Message);
			}
		}
		
		/// <summary>
		/// コマンドに関連付けられているイベントを削除
		/// </summary>
		public void ClearEvents(){
			// Drops every handler of this instance at once; registrations held by GCommands are
			// not touched here.
			onCommand = null;
		}
		#endregion

		#region イベント
		/// <summary>
		/// 基本コマンドリストに追加
		/// </summary>
		private static void addCommand(){
			// Registers one default instance and its name per command ID; once the ID is in
			// ComList, later calls skip both steps.
			if(!GCommands.ComList.ContainsKey(Commandid)){
				GCommands.AddCommand(Commandid, new ComSocketTcpDisconnect());
				GCommands.AddCommandName(Commandid, "ComSocketTcpDisconnect");
			}
		}
		/// <summary>
		/// ComSocketTcpDisconnectコマンドにイベントを追加
		/// </summary>
		/// <param name="comEvent">イベント</param>
		public static void AddEvent(_ComSocketTcpDisconnectEvent comEvent, UIN objID){
			// Registration runs first so GCommands already holds an instance under Commandid when
			// the handler and objID are added.
			addCommand();
			GCommands.Add<ComSocketTcpDisconnect, _ComSocketTcpDisconnectEvent>(Commandid, comEvent, objID);
		}

		/// <summary>
		/// ComSocketTcpDisconnectコマンドにイベントを追加
		/// </summary>
		/// <param name="comEvent">イベント</param>
		public static void AddEvent(_ComSocketTcpDisconnectEvent comEvent){
			addCommand();
			GCommands.Add(Commandid, comEvent);
		}
		
		/// <summary>
		/// ComSocketTcpDisconnectコマンドにイベントを削除
		/// </summary>
		/// <param name="comEvent">イベント</param>
		public static void RemoveEvent(_ComSocketTcpDisconnectEvent comEvent, UIN objID){
			GCommands.Remove(Commandid, comEvent, objID);
		}

		/// <summary>
		/// ComSocketTcpDisconnectコマンドにイベントを削除
		/// </summary>
		/// <param name="comEvent">イベント</param>
		public static void RemoveEvent(_ComSocketTcpDisconnectEvent comEvent){
			GCommands.Remove(Commandid, comEvent);
		}
		#endregion

		#region インスタンスイベント
		/// <summary>
		/// コマンドからイベントを追加
		/// </summary>
		/// <typeparam name="T">デリゲートの型</typeparam>
		public void AddEvent<T>(T e){
			// The value is boxed to object before the cast because C# does not allow a direct cast
			// from an unconstrained type parameter to a delegate type; values of any other type
			// are ignored.
			if(e is _ComSocketTcpDisconnectEvent)
				onCommand += (_ComSocketTcpDisconnectEvent)(object)e;
		}
		/// <summary>
		/// コマンドからイベントを削除
		/// </summary>
		/// <typeparam name="T">デリゲートの型</typeparam>
		public void RemoveEvent<T>(T e){
			if(e is _ComSocketTcpDisconnectEvent)
				onCommand -= (_ComSocketTcpDisconnectEvent)(object)e;
		}

		/// <summary>
		/// 指定モジュールのイベントを削除
		/// </summary>
		/// <param name="dmid">モジュールID</param>
		public void RemoveModuleEvents(UIN dmid){
			// Only the module ID is passed, so which handlers go is decided by
			// GCommands.RemoveByModule, not by this command.
			GCommands.RemoveByModule(dmid);
		}

		/// <summary>
		/// コマンドからモジュールイベントを追加
		/// </summary>
		/// <param name="dmid">モジュールID</param>
		/// <typeparam name="T">デリゲートの型</typeparam>
		public void AddEvent<T>(UIN dmid, T e){
			if(e is _ComSocketTcpDisconnectEvent){
				// Under GCommands.ComLocker the module's list is created on first use, the handler
				// is recorded with this command's ID and also added to onCommand, so the record
				// and the local handler change together.
				lock(GCommands.ComLocker){
					if(!GCommands.OnCommandList.ContainsKey(dmid))
						GCommands.OnCommandList[dmid] = new List<GModuleCommandItem>();

					GCommands.OnCommandList[dmid].Add(new GModuleCommandItem{
						CommandID = CommandID,
						CommandEvent = e
					});
					onCommand += (_ComSocketTcpDisconnectEvent)(object)e;
				}
			}
		}
		
		/// <summary>
		/// モジュールイベントからイベントを削除
		/// </summary>
		/// <param name="dmid">モジュールID</param>
		/// <typeparam name="T">デリゲートの型</typeparam>
		public void RemoveEvent<T>(UIN dmid, T e){
		}
		#endregion

		#region Create
		/// <summary>
		/// 送受信用のバイト列を作成
		/// </summary>
		/// <returns>作成されたバイナリデータ</returns>
		public byte[] Build()
		{
			using(GBufferWriter w = new GBufferWriter())
			{
				// The command ID uses plain Write and the other fields WriteOptimized; Decode
				// reads them back with ReadUIN and the matching ReadOptimized calls in this same
				// order.
				w.Write(CommandID);
				w.WriteOptimized(CommandToID);
				w.WriteOptimized(this.Address);
				w.WriteOptimized(this.Port);
				return w.ToArray();
			}
		}
		/// <summary>送受信用のバイト列を作成</summary>
		/// <param name="pType">通信プロトコルのタイプ</param>
		public byte[] Build(GProtocolType pType){
			// Any protocol type other than Default and WebSocket yields null.
			switch(pType){
				case GProtocolType.Default:
					return Build();
				case GProtocolType.WebSocket:
					// Text layout is COM_CHAR_FIRST, then command ID, CommandToID, Address and
					// Port, each followed by COM_CHAR_VALUE; Decode takes the values back in that
					// order.
					return System.Text.Encoding.UTF8.GetBytes(GWebSocketProtocol.COM_CHAR_FIRST + CommandID.ToString() + GWebSocketProtocol.COM_CHAR_VALUE + CommandToID.ToString() + GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(this.Address) + GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(this.Port) + GWebSocketProtocol.COM_CHAR_VALUE);
			}
			return null;
		}
		/// <summary>
		/// 文字列に変換して取得
		/// </summary>
		/// <returns>作成された文字列</returns>
		public string BuildToString()
		{
			// Example: Address a"b and Port 80 give {"address":"a\"b","port":"80"}.
			string line = "{";
			// A null Address is written as empty text. Backslashes and double quotes are escaped,
			// and the port is written as a quoted string, not as a number.
			line += "\"address\":\"" + (this.Address ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
			line += ",\"port\":\"" + this.Port.ToString().Replace("\"", "\\\"") + "\"";
			line += "}";
			return line;
		}
		#endregion

		#region Restore

		/// <summary>
		/// 受信データを変換
		/// </summary>
		/// <param name="data">受信データ</param>
		/// <returns>復元されたオブジェクト</returns>
		public static ComSocketTcpDisconnect Decode(byte[] data)
		{
			// Data that GWebSocketProtocol recognises is parsed as UTF-8 text; anything else is
			// read as the binary layout written by Build().
			if (GWebSocketProtocol.IsWebSocketProtocolData(data)) {
				string datastring = System.Text.Encoding.UTF8.GetString(data);
				ComSocketTcpDisconnect c = new ComSocketTcpDisconnect();
				// The first value is the command ID and is discarded, since this type already
				// fixes it.
				GWebSocketProtocol.GetNextValue(ref datastring);
				c.CommandToID = (UIN)GWebSocketProtocol.GetNextValue(ref datastring);
				c.Address = GWebSocketProtocol.GetNextValue(ref datastring);
				// Convert.ToInt32 throws FormatException on non-numeric text and OverflowException
				// outside the int range; when called from Execute, these are logged.
				c.Port = Convert.ToInt32(GWebSocketProtocol.GetNextValue(ref datastring));
				return c;
			}
			else {
				using(GBufferReader r = new GBufferReader(data))
				{
					// コマンドID
					r.ReadUIN();
		
					ComSocketTcpDisconnect c = new ComSocketTcpDisconnect();
					// Client stays null here; Execute sets it after decoding.
					c.cl = null;
					c.CommandToID = r.ReadOptimizedUIN();
					c.Address = r.ReadOptimizedString();
					c.Port = r.ReadOptimizedInt32();
					return c;
				}
			}
		}

		#endregion
	}
}
