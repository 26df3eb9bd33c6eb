/*
 * Defines a network command that carries the fields of one socket connection: client, user and
 * object IDs, login flag, connect tick, name, status, level, and peer address and port. It turns
 * that data into bytes and back in two formats, a compact binary layout or a delimited UTF-8 text
 * form for WebSocket. It can also fill the fields from a string array or a dictionary, or write
 * them out as JSON text. Handlers are added through the static AddEvent methods or the instance
 * ones, and Execute decodes incoming bytes and passes the result to every handler that was added.
 * Build and Decode must walk the fields in the same order, or the values land in the wrong fields.
 */
namespace GServer
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using GServer;

    //  <summary>
    /// 套接字字段更新
    ///  <summary>
    public struct ComSocketFieldsUpdate : IGCommand
    {
        /// <summary>
        /// Connection that the command arrived on. Execute sets it on the decoded copy, Decode sets
        /// it to null, and Client reads or replaces it.
        /// </summary>
        private IGConnection cl;
        /// <summary>
        /// Multicast handler list for this instance. AddEvent&lt;T&gt; adds to it,
        /// RemoveEvent&lt;T&gt; takes from it, and ClearEvents empties it. While it is null, both
        /// Execute overloads do nothing.
        /// </summary>
        private _ComSocketFieldsUpdateEvent onCommand;
        ///  <summary>
        /// 客户端
        ///  <summary>
        public UIN ClientID;
        ///  <summary>
        /// 用户
        ///  <summary>
        public UIN UserID;
        ///  <summary>
        /// 对象编号
        ///  <summary>
        public UIN ObjectID;
        ///  <summary>
        /// 登录
        ///  <summary>
        public bool Logined;
        ///  <summary>
        /// 连接时间
        ///  <summary>
        public int ConnectTick;
        ///  <summary>
        /// 姓名
        ///  <summary>
        public string Name;
        ///  <summary>
        /// 状态
        ///  <summary>
        public int Status;
        ///  <summary>
        /// 等级
        ///  <summary>
        public int Level;
        ///  <summary>
        /// 端口IP
        ///  <summary>
        public string PeerIP;
        ///  <summary>
        /// 端口
        ///  <summary>
        public int PeerPort;
        /// <summary>
        /// The same text is returned by ToString and CommandName and is registered as the name in
        /// addCommand.
        /// </summary>
        public static string Commandname
        {
            get
            {
                return "ComSocketFieldsUpdate";
            }
        }
        /// <summary>
        /// Each read parses a new UIN from the fixed text. That value is the key used with
        /// GCommands and is the first value Build writes.
        /// </summary>
        public static UIN Commandid
        {
            get
            {
                return UIN.LoadFromString("4AAEAD2DC19B03AA".ToString());
            }
        }
        public UIN CommandID
        {
            get
            {
                return Commandid;
            }
        }
        /// <summary>
        /// Not listed by GetFieldNameList or GetFieldValueList, and not set by either FillCommand.
        /// Build writes it second, and Decode restores it.
        /// </summary>
        public UIN CommandToID
        {
            get;
            set;
        }
        public string CommandName
        {
            get
            {
                return Commandname;
            }
        }
        public IGConnection Client
        {
            get
            {
                return cl;
            }
            set
            {
                cl = value;
            }
        }
        public override string ToString()
        {
            return Commandname;
        }
        /// <summary>
        /// Entries follow the order of GetFieldNameList and the index order that
        /// FillCommand(string[]) reads. trueValue and falseValue are passed to
        /// GConvert.ObjectToString for every field, not just the bool one.
        /// </summary>
        public string[] GetFieldValueList(string trueValue, string falseValue)
        {
            return new string[] { 
				GConvert.ObjectToString(ClientID, trueValue, falseValue),
				GConvert.ObjectToString(UserID, trueValue, falseValue),
				GConvert.ObjectToString(ObjectID, trueValue, falseValue),
				GConvert.ObjectToString(Logined, trueValue, falseValue),
				GConvert.ObjectToString(ConnectTick, trueValue, falseValue),
				GConvert.ObjectToString(Name, trueValue, falseValue),
				GConvert.ObjectToString(Status, trueValue, falseValue),
				GConvert.ObjectToString(Level, trueValue, falseValue),
				GConvert.ObjectToString(PeerIP, trueValue, falseValue),
				GConvert.ObjectToString(PeerPort, trueValue, falseValue)
			};
        }
        public string[] GetFieldNameList()
        {
            return new string[] { 
				"ClientID",
				"UserID",
				"ObjectID",
				"Logined",
				"ConnectTick",
				"Name",
				"Status",
				"Level",
				"PeerIP",
				"PeerPort"
			};
        }
        /// <summary>
        /// Reads fields by position, with index 0 as ClientID through index 9 as PeerPort. Entries
        /// after the tenth are ignored.
        /// </summary>
        public IGCommand FillCommand(string[] fieldList)
        {
            // With 9 entries or fewer nothing is parsed, and the result is an all-default command:
            // zero and false values, with null strings.
            if (fieldList.Length < 10)
            {
                return default(ComSocketFieldsUpdate);
            }
            else
            {
                ComSocketFieldsUpdate result = default(ComSocketFieldsUpdate);
                result.ClientID = GConvert.StringToObject<UIN>(fieldList[0]);
                result.UserID = GConvert.StringToObject<UIN>(fieldList[1]);
                result.ObjectID = GConvert.StringToObject<UIN>(fieldList[2]);
                result.Logined = GConvert.StringToObject<bool>(fieldList[3]);
                result.ConnectTick = GConvert.StringToObject<int>(fieldList[4]);
                result.Name = GConvert.StringToObject<string>(fieldList[5]);
                result.Status = GConvert.StringToObject<int>(fieldList[6]);
                result.Level = GConvert.StringToObject<int>(fieldList[7]);
                result.PeerIP = GConvert.StringToObject<string>(fieldList[8]);
                result.PeerPort = GConvert.StringToObject<int>(fieldList[9]);
                return result;
            }
        }
        /// <summary>
        /// Only keys that are present are copied, so missing fields keep their defaults, and an
        /// empty dictionary gives a default command.
        /// </summary>
        public IGCommand FillCommand(Dictionary<string, string> dic)
        {
            ComSocketFieldsUpdate result = default(ComSocketFieldsUpdate);
            if (dic.Count > 0)
            {
                // Keys are matched in lowercase, so ClientID is found under "clientid". Whether
                // other casings match depends on the dictionary's own comparer.
                if (dic.ContainsKey("ClientID".ToLower()))
                {
                    result.ClientID = GConvert.StringToObject<UIN>(dic["ClientID".ToLower()]);
                }
                if (dic.ContainsKey("UserID".ToLower()))
                {
                    result.UserID = GConvert.StringToObject<UIN>(dic["UserID".ToLower()]);
                }
                if (dic.ContainsKey("ObjectID".ToLower()))
                {
                    result.ObjectID = GConvert.StringToObject<UIN>(dic["ObjectID".ToLower()]);
                }
                if (dic.ContainsKey("Logined".ToLower()))
                {
                    result.Logined = GConvert.StringToObject<bool>(dic["Logined".ToLower()]);
                }
                if (dic.ContainsKey("ConnectTick".ToLower()))
                {
                    result.ConnectTick = GConvert.StringToObject<int>(dic["ConnectTick".ToLower()]);
                }
                if (dic.ContainsKey("Name".ToLower()))
                {
                    result.Name = GConvert.StringToObject<string>(dic["Name".ToLower()]);
                }
                if (dic.ContainsKey("Status".ToLower()))
                {
                    result.Status = GConvert.StringToObject<int>(dic["Status".ToLower()]);
                }
                if (dic.ContainsKey("Level".ToLower()))
                {
                    result.Level = GConvert.StringToObject<int>(dic["Level".ToLower()]);
                }
                if (dic.ContainsKey("PeerIP".ToLower()))
                {
                    result.PeerIP = GConvert.StringToObject<string>(dic["PeerIP".ToLower()]);
                }
                if (dic.ContainsKey("PeerPort".ToLower()))
                {
                    result.PeerPort = GConvert.StringToObject<int>(dic["PeerPort".ToLower()]);
                }
            }
            return result;
        }
        /// <summary>
        /// Runs for raw incoming bytes. The bytes are decoded into a new command and handed to the
        /// handlers on this instance.
        /// </summary>
        public void Execute(IGConnection client, byte[] data)
        {
            try
            {
                // Decoding is skipped when no handler is attached, so a command with no listener
                // costs nothing to parse.
                if (this.onCommand != null)
                {
                    ComSocketFieldsUpdate com = ComSocketFieldsUpdate.Decode(data);
                    // Decode always returns cl as null, so the connection has to be set here for
                    // handlers to see the sender.
                    com.cl = client;
                    this.onCommand(com);
                }
            }
            catch (Exception ex)
            {
                // Decode errors and handler exceptions end up here. Only the message is logged,
                // and the exception is not rethrown.
                GError.AddError("ComSocketFieldsUpdate.Execute " + ex.Message);
            }
        }
        public void Execute(IGCommand com)
        {
            try
            {
                // A command of any other type is ignored without a log entry.
                if (this.onCommand != null && com is ComSocketFieldsUpdate)
                {
                    this.onCommand((ComSocketFieldsUpdate)com);
                }
            }
            catch (Exception ex)
            {
                GError.AddError("ComSocketFieldsUpdate.Execute(IGCommand) " + ex.Message);
            }
        }
        public void ClearEvents()
        {
            this.onCommand = null;
        }
        /// <summary>
        /// Registers a default instance as the prototype for this ID, together with its name.
        /// </summary>
        private static void addCommand()
        {
            // The ContainsKey check keeps each ID from being registered more than once, even when
            // AddEvent is called many times.
            if (!GCommands.ComList.ContainsKey(Commandid))
            {
                GCommands.AddCommand(Commandid, default(ComSocketFieldsUpdate));
                GCommands.AddCommandName(Commandid, "ComSocketFieldsUpdate");
            }
        }
        ///  <summary>
        /// 增加事件方法
        ///  <summary>
        ///  <param name="comEvent">方法定义</param>
        ///  <param name="objID">对象编号</param>
        public static void AddEvent(_ComSocketFieldsUpdateEvent comEvent, UIN objID)
        {
            // Registration comes first, so the command ID is known to GCommands before the handler
            // is attached to it.
            addCommand();
            GCommands.Add<ComSocketFieldsUpdate, _ComSocketFieldsUpdateEvent>(Commandid, comEvent, objID);
        }
        ///  <summary>
        /// 增加事件方法
        ///  <summary>
        ///  <param name="comEvent">方法定义</param>
        public static void AddEvent(_ComSocketFieldsUpdateEvent comEvent)
        {
            addCommand();
            GCommands.Add<_ComSocketFieldsUpdateEvent>(Commandid, comEvent);
        }
        ///  <summary>
        /// 移除事件方法
        ///  <summary>
        ///  <param name="comEvent">方法定义</param>
        ///  <param name="objID">对象编号</param>
        public static void RemoveEvent(_ComSocketFieldsUpdateEvent comEvent, UIN objID)
        {
            GCommands.Remove<_ComSocketFieldsUpdateEvent>(Commandid, comEvent, objID);
        }
        ///  <summary>
        /// 移除事件方法
        ///  <summary>
        ///  <param name="comEvent">方法定义</param>
        public static void RemoveEvent(_ComSocketFieldsUpdateEvent comEvent)
        {
            GCommands.Remove<_ComSocketFieldsUpdateEvent>(Commandid, comEvent);
        }
        /// <summary>
        /// Values of any other type are ignored. The cast goes through object because T has no
        /// constraint. Since this is a struct, the change applies only to the instance the method
        /// is called on.
        /// </summary>
        public void AddEvent<T>(T e)
        {
            if (e is _ComSocketFieldsUpdateEvent)
            {
                onCommand += (_ComSocketFieldsUpdateEvent)(object)e;
            }
        }
        public void RemoveEvent<T>(T e)
        {
            if (e is _ComSocketFieldsUpdateEvent)
            {
                onCommand -= (_ComSocketFieldsUpdateEvent)(object)e;
            }
        }
        /// <summary>
        /// Hands the module ID to GCommands.RemoveByModule and leaves this instance's onCommand as
        /// it is.
        /// </summary>
        public void RemoveModuleEvents(UIN dmid)
        {
            GCommands.RemoveByModule(dmid);
        }
        /// <summary>
        /// Under GCommands.ComLocker, records the handler in the module's list, so it can later be
        /// found by module ID, and also adds it to this instance's handlers.
        /// </summary>
        public void AddEvent<T>(UIN dmid, T e)
        {
            if (e is _ComSocketFieldsUpdateEvent)
            {
                lock (GCommands.ComLocker)
                {
                    // The list for a module ID is created on first use, so the first handler from
                    // a new module needs no earlier setup.
                    if (!GCommands.OnCommandList.ContainsKey(dmid))
                    {
                        GCommands.OnCommandList[dmid] = new List<GModuleCommandItem>();
                    }
                    GCommands.OnCommandList[dmid].Add(new GModuleCommandItem
                    {
                        CommandID = CommandID,
                        CommandEvent = e
                    });
                    onCommand += (_ComSocketFieldsUpdateEvent)(object)e;
                }
            }
        }
        public void RemoveEvent<T>(UIN dmid, T e)
        {
            if (e is _ComSocketFieldsUpdateEvent)
            {
            }
        }

        ///  <summary>
        /// 建立命令
        ///  <summary>
        ///  <returns>byte[] 返回字节流</returns>
        public byte[] Build()
        {
            // The layout is the command ID, then CommandToID, then the ten fields in declaration
            // order. Decode reads them back in exactly this order.
            using (GBufferWriter writer = new GBufferWriter())
            {
                // The ID is written with Write rather than WriteOptimized. Decode skips it with
                // ReadUIN to match.
                writer.Write(CommandID);
                writer.WriteOptimized(CommandToID);
                writer.WriteOptimized(ClientID);
                writer.WriteOptimized(UserID);
                writer.WriteOptimized(ObjectID);
                writer.WriteOptimized(Logined);
                writer.WriteOptimized(ConnectTick);
                writer.WriteOptimized(Name);
                writer.WriteOptimized(Status);
                writer.WriteOptimized(Level);
                writer.WriteOptimized(PeerIP);
                writer.WriteOptimized(PeerPort);
                return writer.ToArray();
            }
        }
        ///  <summary>
        /// 建立命令
        ///  <summary>
        ///  <param name="pType">协议类型</param>
        ///  <returns>byte[] 返回字节流</returns>
        public byte[] Build(GProtocolType pType)
        {
            // Picks the format for the given protocol type. Default gives the binary layout, and
            // WebSocket gives delimited text.
            if (pType == GProtocolType.Default)
            {
                return Build();
            }
            if (pType == GProtocolType.WebSocket)
            {
                // The text is COM_CHAR_FIRST, then the command ID, then CommandToID and the ten
                // fields, each followed by COM_CHAR_VALUE, including after the last one. The two
                // IDs are joined with their ToString text, while the fields go through BuildValue.
                return Encoding.UTF8.GetBytes(GWebSocketProtocol.COM_CHAR_FIRST + CommandID + GWebSocketProtocol.COM_CHAR_VALUE + CommandToID + GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(ClientID) + GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(UserID) + GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(ObjectID) + GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(Logined) + GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(ConnectTick) + GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(Name) + GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(Status) + GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(Level) + GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(PeerIP) + GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(PeerPort) + GWebSocketProtocol.COM_CHAR_VALUE);
            }
            // Any other protocol type gives null, so callers must check the result before sending
            // it.
            return null;
        }
        /// <summary>
        /// Hand-built JSON in which every value, including numbers and booleans, is a quoted
        /// string. Backslashes and double quotes are escaped.
        /// </summary>
        public string BuildToString()
        {
            string str = "{";
            
            str = str + "\"clientid\":\"" + ClientID.ToString().Replace("\"", "\\\"") + "\"";
            str = str + ",\"userid\":\"" + UserID.ToString().Replace("\"", "\\\"") + "\"";
            str = str + ",\"objectid\":\"" + ObjectID.ToString().Replace("\"", "\\\"") + "\"";
            // bool.ToString gives "True" or "False", so this writes, for example,
            // "logined":"True".
            str = str + ",\"logined\":\"" + Logined.ToString().Replace("\"", "\\\"") + "\"";
            str = str + ",\"connecttick\":\"" + ConnectTick.ToString().Replace("\"", "\\\"") + "\"";
            // Name and PeerIP are used without ToString; null is written as empty text.
            str = str + ",\"name\":\"" + (Name ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            str = str + ",\"status\":\"" + Status.ToString().Replace("\"", "\\\"") + "\"";
            str = str + ",\"level\":\"" + Level.ToString().Replace("\"", "\\\"") + "\"";
            str = str + ",\"peerip\":\"" + (PeerIP ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            str = str + ",\"peerport\":\"" + PeerPort.ToString().Replace("\"", "\\\"") + "\"";
            str += "}";
            return str;
        }
        ///  <summary>
        /// 提取命令
        ///  <summary>
        ///  <param name="data">字节流</param>
        public static ComSocketFieldsUpdate Decode(byte[] data)
        {
            // The same method handles both formats, choosing by whether the bytes look like
            // WebSocket protocol text.
            if (GWebSocketProtocol.IsWebSocketProtocolData(data))
            {
                string str = Encoding.UTF8.GetString(data);
                ComSocketFieldsUpdate result = default(ComSocketFieldsUpdate);

                // The first value is the command ID. It is read only to move past it.
                GWebSocketProtocol.GetNextValue(ref str);
                // The text values are converted with an explicit cast to UIN.
                result.CommandToID = (UIN)GWebSocketProtocol.GetNextValue(ref str);
                result.ClientID = (UIN)GWebSocketProtocol.GetNextValue(ref str);
                result.UserID = (UIN)GWebSocketProtocol.GetNextValue(ref str);
                result.ObjectID = (UIN)GWebSocketProtocol.GetNextValue(ref str);
                // Convert.ToBoolean accepts "True" or "False" in any case and throws on other
                // text. Convert.ToInt32 throws on text that is not a number. When called through
                // Execute, those exceptions are logged.
                result.Logined = Convert.ToBoolean(GWebSocketProtocol.GetNextValue(ref str));
                result.ConnectTick = Convert.ToInt32(GWebSocketProtocol.GetNextValue(ref str));
                result.Name = GWebSocketProtocol.GetNextValue(ref str);
                result.Status = Convert.ToInt32(GWebSocketProtocol.GetNextValue(ref str));
                result.Level = Convert.ToInt32(GWebSocketProtocol.GetNextValue(ref str));
                result.PeerIP = GWebSocketProtocol.GetNextValue(ref str);
                result.PeerPort = Convert.ToInt32(GWebSocketProtocol.GetNextValue(ref str));
                return result;
            }
            using (GBufferReader reader = new GBufferReader(data))
            {
                // Moves past the command ID that Build wrote with Write. The value itself is not
                // checked.
                reader.ReadUIN();
                ComSocketFieldsUpdate result = default(ComSocketFieldsUpdate);
                // Default already makes cl null. Execute attaches the connection afterwards.
                result.cl = null;
                result.CommandToID = reader.ReadOptimizedUIN();
                result.ClientID = reader.ReadOptimizedUIN();
                result.UserID = reader.ReadOptimizedUIN();
                result.ObjectID = reader.ReadOptimizedUIN();
                result.Logined = reader.ReadOptimizedBoolean();
                result.ConnectTick = reader.ReadOptimizedInt32();
                result.Name = reader.ReadOptimizedString();
                result.Status = reader.ReadOptimizedInt32();
                result.Level = reader.ReadOptimizedInt32();
                result.PeerIP = reader.ReadOptimizedString();
                result.PeerPort = reader.ReadOptimizedInt32();
                return result;
            }
        }
    }
}
