/*
 * Defines a network command that carries a request: a file name, a body, a session ID, a platform
 * code, and two byte arrays for parameters and headers. It converts itself to and from a binary
 * layout or a delimited UTF-8 WebSocket text form, and can be filled from a string array or a
 * lowercase-keyed dictionary. Handlers are added through the static AddEvent methods, which
 * register the command with GCommands first, or through the instance AddEvent methods. Execute
 * decodes incoming bytes, attaches the connection, and calls the handlers. Build and Decode share
 * a fixed field order that both must keep.
 */
namespace GServer
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using GServer;

    //  <summary>
    /// http coms get
    ///  <summary>
    public struct ComSocketHttpGet : IGCommand
    {
        /// <summary>
        /// Connection for this command. Execute sets it on the decoded copy before the handlers
        /// run, and Decode leaves it null.
        /// </summary>
        private IGConnection cl;
        /// <summary>
        /// Handlers on this instance. The AddEvent&lt;T&gt; overloads add to it,
        /// RemoveEvent&lt;T&gt; removes from it, and ClearEvents sets it to null.
        /// </summary>
        private _ComSocketHttpGetEvent onCommand;
        ///  <summary>
        /// filename
        ///  <summary>
        public string FileName;
        ///  <summary>
        /// param
        ///  <summary>
        public byte[] ParamDictionary;
        ///  <summary>
        /// body
        ///  <summary>
        public string Body;
        ///  <summary>
        /// header
        ///  <summary>
        public byte[] HeaderDictionary;
        ///  <summary>
        /// session
        ///  <summary>
        public string SessionID;
        ///  <summary>
        /// Platform Code
        ///  <summary>
        public string PCID;
        public static string Commandname
        {
            get
            {
                return "ComSocketHttpGet";
            }
        }
        public static UIN Commandid
        {
            get
            {
                // Each read parses a fresh UIN from the fixed text. It identifies this command in
                // GCommands and is the first value of every built message.
                return UIN.LoadFromString("4E8C1689C0103564".ToString());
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
        /// Not part of the field lists or either FillCommand. It travels second in both formats.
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
        /// The six values follow GetFieldNameList. The byte arrays are turned into text by
        /// GConvert.ObjectToString, just like the strings.
        /// </summary>
        public string[] GetFieldValueList(string trueValue, string falseValue)
        {
            return new string[] { 
				GConvert.ObjectToString(FileName, trueValue, falseValue),
				GConvert.ObjectToString(ParamDictionary, trueValue, falseValue),
				GConvert.ObjectToString(Body, trueValue, falseValue),
				GConvert.ObjectToString(HeaderDictionary, trueValue, falseValue),
				GConvert.ObjectToString(SessionID, trueValue, falseValue),
				GConvert.ObjectToString(PCID, trueValue, falseValue)
			};
        }
        public string[] GetFieldNameList()
        {
            return new string[] { 
				"FileName",
				"ParamDictionary",
				"Body",
				"HeaderDictionary",
				"SessionID",
				"PCID"
			};
        }
        /// <summary>
        /// Fields are read by position, from index 0 as FileName to index 5 as PCID, and extra
        /// entries are ignored.
        /// </summary>
        public IGCommand FillCommand(string[] fieldList)
        {
            // With 5 entries or fewer the result is a default command in which every field is
            // null.
            if (fieldList.Length < 6)
            {
                return default(ComSocketHttpGet);
            }
            else
            {
                ComSocketHttpGet result = default(ComSocketHttpGet);
                result.FileName = GConvert.StringToObject<string>(fieldList[0]);
                // The byte-array fields are parsed from text by GConvert.StringToObject<byte[]>.
                result.ParamDictionary = GConvert.StringToObject<byte[]>(fieldList[1]);
                result.Body = GConvert.StringToObject<string>(fieldList[2]);
                result.HeaderDictionary = GConvert.StringToObject<byte[]>(fieldList[3]);
                result.SessionID = GConvert.StringToObject<string>(fieldList[4]);
                result.PCID = GConvert.StringToObject<string>(fieldList[5]);
                return result;
            }
        }
        /// <summary>
        /// Looks up each field by its lowercased name, so ParamDictionary is found under
        /// "paramdictionary". Absent keys leave the field null.
        /// </summary>
        public IGCommand FillCommand(Dictionary<string, string> dic)
        {
            ComSocketHttpGet result = default(ComSocketHttpGet);
            if (dic.Count > 0)
            {
                if (dic.ContainsKey("FileName".ToLower()))
                {
                    result.FileName = GConvert.StringToObject<string>(dic["FileName".ToLower()]);
                }
                if (dic.ContainsKey("ParamDictionary".ToLower()))
                {
                    result.ParamDictionary = GConvert.StringToObject<byte[]>(dic["ParamDictionary".ToLower()]);
                }
                if (dic.ContainsKey("Body".ToLower()))
                {
                    result.Body = GConvert.StringToObject<string>(dic["Body".ToLower()]);
                }
                if (dic.ContainsKey("HeaderDictionary".ToLower()))
                {
                    result.HeaderDictionary = GConvert.StringToObject<byte[]>(dic["HeaderDictionary".ToLower()]);
                }
                if (dic.ContainsKey("SessionID".ToLower()))
                {
                    result.SessionID = GConvert.StringToObject<string>(dic["SessionID".ToLower()]);
                }
                if (dic.ContainsKey("PCID".ToLower()))
                {
                    result.PCID = GConvert.StringToObject<string>(dic["PCID".ToLower()]);
                }
            }
            return result;
        }
        /// <summary>
        /// Raw-byte entry point. It decodes, sets the connection, and calls the handlers.
        /// </summary>
        public void Execute(IGConnection client, byte[] data)
        {
            try
            {
                // With no handler attached, the bytes are never decoded.
                if (this.onCommand != null)
                {
                    ComSocketHttpGet com = ComSocketHttpGet.Decode(data);
                    // Handlers rely on this for the sender, because Decode returns the connection
                    // as null.
                    com.cl = client;
                    this.onCommand(com);
                }
            }
            catch (Exception ex)
            {
                // Catches both decode failures and exceptions thrown by handlers, and logs only
                // the message text.
                GError.AddError("ComSocketHttpGet.Execute " + ex.Message);
            }
        }
        public void Execute(IGCommand com)
        {
            try
            {
                // Any command that is not of this type is dropped without a log entry.
                if (this.onCommand != null && com is ComSocketHttpGet)
                {
                    this.onCommand((ComSocketHttpGet)com);
                }
            }
            catch (Exception ex)
            {
                GError.AddError("ComSocketHttpGet.Execute(IGCommand) " + ex.Message);
            }
        }
        public void ClearEvents()
        {
            this.onCommand = null;
        }
        private static void addCommand()
        {
            // The ContainsKey check makes registration happen once per ID, no matter how often a
            // static AddEvent runs.
            if (!GCommands.ComList.ContainsKey(Commandid))
            {
                GCommands.AddCommand(Commandid, default(ComSocketHttpGet));
                GCommands.AddCommandName(Commandid, "ComSocketHttpGet");
            }
        }
        ///  <summary>
        /// 增加事件方法
        ///  <summary>
        ///  <param name="comEvent">方法定义</param>
        ///  <param name="objID">对象编号</param>
        public static void AddEvent(_ComSocketHttpGetEvent comEvent, UIN objID)
        {
            // Calls addCommand first, so the prototype and its name are registered before the
            // handler is added.
            addCommand();
            GCommands.Add<ComSocketHttpGet, _ComSocketHttpGetEvent>(Commandid, comEvent, objID);
        }
        ///  <summary>
        /// 增加事件方法
        ///  <summary>
        ///  <param name="comEvent">方法定义</param>
        public static void AddEvent(_ComSocketHttpGetEvent comEvent)
        {
            addCommand();
            GCommands.Add<_ComSocketHttpGetEvent>(Commandid, comEvent);
        }
        ///  <summary>
        /// 移除事件方法
        ///  <summary>
        ///  <param name="comEvent">方法定义</param>
        ///  <param name="objID">对象编号</param>
        public static void RemoveEvent(_ComSocketHttpGetEvent comEvent, UIN objID)
        {
            GCommands.Remove<_ComSocketHttpGetEvent>(Commandid, comEvent, objID);
        }
        ///  <summary>
        /// 移除事件方法
        ///  <summary>
        ///  <param name="comEvent">方法定义</param>
        public static void RemoveEvent(_ComSocketHttpGetEvent comEvent)
        {
            GCommands.Remove<_ComSocketHttpGetEvent>(Commandid, comEvent);
        }
        /// <summary>
        /// Arguments of other types are ignored. Because this is a struct, the change affects only
        /// the instance the call is made on.
        /// </summary>
        public void AddEvent<T>(T e)
        {
            if (e is _ComSocketHttpGetEvent)
            {
                onCommand += (_ComSocketHttpGetEvent)(object)e;
            }
        }
        public void RemoveEvent<T>(T e)
        {
            if (e is _ComSocketHttpGetEvent)
            {
                onCommand -= (_ComSocketHttpGetEvent)(object)e;
            }
        }
        /// <summary>
        /// Passes the module ID to GCommands.RemoveByModule and does not touch onCommand here.
        /// </summary>
        public void RemoveModuleEvents(UIN dmid)
        {
            GCommands.RemoveByModule(dmid);
        }
        public void AddEvent<T>(UIN dmid, T e)
        {
            if (e is _ComSocketHttpGetEvent)
            {
                // The module list and the handler chain are both updated while GCommands.ComLocker
                // is held.
                lock (GCommands.ComLocker)
                {
                    if (!GCommands.OnCommandList.ContainsKey(dmid))
                    {
                        // The list for a new module ID is created before the first item is added
                        // to it.
                        GCommands.OnCommandList[dmid] = new List<GModuleCommandItem>();
                    }
                    GCommands.OnCommandList[dmid].Add(new GModuleCommandItem
                    {
                        CommandID = CommandID,
                        CommandEvent = e
                    });
                    onCommand += (_ComSocketHttpGetEvent)(object)e;
                }
            }
        }
        public void RemoveEvent<T>(UIN dmid, T e)
        {
            if (e is _ComSocketHttpGetEvent)
            {
            }
        }

        ///  <summary>
        /// 建立命令
        ///  <summary>
        ///  <returns>byte[] 返回字节流</returns>
        public byte[] Build()
        {
            // The binary layout is the command ID, then CommandToID, then FileName,
            // ParamDictionary, Body, HeaderDictionary, SessionID and PCID. Decode depends on this
            // order.
            using (GBufferWriter writer = new GBufferWriter())
            {
                // The ID uses Write, which matches the ReadUIN that Decode uses to skip it.
                writer.Write(CommandID);
                writer.WriteOptimized(CommandToID);
                writer.WriteOptimized(FileName);
                writer.WriteOptimized(ParamDictionary);
                writer.WriteOptimized(Body);
                writer.WriteOptimized(HeaderDictionary);
                writer.WriteOptimized(SessionID);
                writer.WriteOptimized(PCID);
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
            // Default gives the binary form, and WebSocket gives delimited UTF-8 text.
            if (pType == GProtocolType.Default)
            {
                return Build();
            }
            if (pType == GProtocolType.WebSocket)
            {
                // Each field goes through BuildValue and is followed by COM_CHAR_VALUE, including
                // a trailing one. The two IDs are joined as plain text.
                return Encoding.UTF8.GetBytes(GWebSocketProtocol.COM_CHAR_FIRST + CommandID + GWebSocketProtocol.COM_CHAR_VALUE + CommandToID + GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(FileName) + GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(ParamDictionary) + GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(Body) + GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(HeaderDictionary) + GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(SessionID) + GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(PCID) + GWebSocketProtocol.COM_CHAR_VALUE);
            }
            // Any other protocol type gives null.
            return null;
        }
        /// <summary>
        /// All values are emitted as quoted strings with backslashes and double quotes escaped. A
        /// null string is written as empty text, and the byte[] fields as hex.
        /// </summary>
        public string BuildToString()
        {
            string str = "{";
            
            str = str + "\"filename\":\"" + (FileName ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            // GConvert.ToString is given the type name "byte[]" to choose how the array is
            // formatted.
            str = str + ",\"paramdictionary\":\"" + GConvert.ToString(ParamDictionary, "byte[]") + "\"";
            str = str + ",\"body\":\"" + (Body ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            str = str + ",\"headerdictionary\":\"" + GConvert.ToString(HeaderDictionary, "byte[]") + "\"";
            str = str + ",\"sessionid\":\"" + (SessionID ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            str = str + ",\"pcid\":\"" + (PCID ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            str += "}";
            return str;
        }
        ///  <summary>
        /// 提取命令
        ///  <summary>
        ///  <param name="data">字节流</param>
        public static ComSocketHttpGet Decode(byte[] data)
        {
            // The format is chosen from the bytes themselves, so one Decode serves both
            // transports.
            if (GWebSocketProtocol.IsWebSocketProtocolData(data))
            {
                string str = Encoding.UTF8.GetString(data);
                ComSocketHttpGet result = default(ComSocketHttpGet);

                // Reads past the leading command ID without using it.
                GWebSocketProtocol.GetNextValue(ref str);
                result.CommandToID = (UIN)GWebSocketProtocol.GetNextValue(ref str);
                result.FileName = GWebSocketProtocol.GetNextValue(ref str);
                // The text value is turned into bytes with UTF-8.
                result.ParamDictionary = Encoding.UTF8.GetBytes(GWebSocketProtocol.GetNextValue(ref str));
                result.Body = GWebSocketProtocol.GetNextValue(ref str);
                result.HeaderDictionary = Encoding.UTF8.GetBytes(GWebSocketProtocol.GetNextValue(ref str));
                result.SessionID = GWebSocketProtocol.GetNextValue(ref str);
                result.PCID = GWebSocketProtocol.GetNextValue(ref str);
                return result;
            }
            using (GBufferReader reader = new GBufferReader(data))
            {
                // Skips the command ID without checking it against Commandid.
                reader.ReadUIN();
                ComSocketHttpGet result = default(ComSocketHttpGet);
                result.cl = null;
                result.CommandToID = reader.ReadOptimizedUIN();
                result.FileName = reader.ReadOptimizedString();
                // Byte arrays are read with ReadOptimizedBytes, matching the WriteOptimized calls
                // in Build.
                result.ParamDictionary = reader.ReadOptimizedBytes();
                result.Body = reader.ReadOptimizedString();
                result.HeaderDictionary = reader.ReadOptimizedBytes();
                result.SessionID = reader.ReadOptimizedString();
                result.PCID = reader.ReadOptimizedString();
                return result;
            }
        }
    }
}
