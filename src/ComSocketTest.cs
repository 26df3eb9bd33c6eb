/*
 * Defines a command struct that carries three strings, three ints and one UIN, together with the
 * hooks GCommands uses to register and dispatch it. Static AddEvent calls make sure a default
 * instance is registered under Commandid before attaching a handler. Execute decodes received
 * bytes, attaches the sending connection and passes the result to onCommand. Build and Decode form
 * matching pairs for a binary form and a WebSocket text form. FillCommand, GetFieldNameList and
 * GetFieldValueList map the same seven fields to and from plain strings.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;

namespace GServer
{
    /// <summary>
    /// ComSocketTest
    /// </summary>
    /// <remarks>
    /// Str1 string
    /// Str2 string
    /// Str3 string
    /// Int1 int
    /// Int2 int
    /// Int3 int
    /// ID1 UIN
    /// </remarks>
    public struct ComSocketTest : IGCommand
    {
        #region Private Fields

        /// <summary>
        /// Filled in by Execute after decoding, so handlers know the sending connection; Decode and
        /// FillCommand leave it null.
        /// </summary>
        private IGConnection cl;
        /// <summary>
        /// Handler delegate for this command. Since this is a struct, subscribing through one copy
        /// does not affect other copies.
        /// </summary>
        private _ComSocketTestEvent onCommand;

        #endregion

        #region Static

        public static string Commandname
        {
            get
            {
                return "ComSocketTest";
            }
        }
        public static UIN Commandid
        {
            get
            {
                // Parses the fixed id string anew on every access. This id leads each binary
                // message and is the key used in GCommands.
                return UIN.LoadFromString("423E997EDCE38DE3");
            }
        }

        #endregion

        #region Public Properties

        public UIN CommandID
        {
            get
            {
                return Commandid;
            }
        }
        public UIN CommandToID { get; set; }
        public string CommandName
        {
            get
            {
                return Commandname;
            }
        }

        public IGConnection Client
        {
            get { return cl; }
            set { cl = value; }
        }




        public string Str1;
        public string Str2;
        public string Str3;
        public int Int1;
        public int Int2;
        public int Int3;
        public UIN ID1;

        #endregion

        #region override

        public override string ToString()
        {
            return Commandname;
        }
        public string[] GetFieldValueList(string trueValue, string falseValue)
        {
            // The seven values follow the same order as GetFieldNameList: Str1, Str2, Str3, Int1,
            // Int2, Int3, ID1. Callers pairing names with values depend on the two arrays staying
            // aligned.
            string[] ss = new string[]{
				
                GConvert.ObjectToString(Str1, trueValue, falseValue),
                GConvert.ObjectToString(Str2, trueValue, falseValue),
                GConvert.ObjectToString(Str3, trueValue, falseValue),
                GConvert.ObjectToString(Int1, trueValue, falseValue),
                GConvert.ObjectToString(Int2, trueValue, falseValue),
                GConvert.ObjectToString(Int3, trueValue, falseValue),
                GConvert.ObjectToString(ID1, trueValue, falseValue)				};
            return ss;

        }
        public string[] GetFieldNameList()
        {
            string[] ss = new string[]{
                "Str1",
                "Str2",
                "Str3",
                "Int1",
                "Int2",
                "Int3",
                "ID1"
			};
            return ss;
        }
        /// <summary>
        /// 处理接收到的命令
        /// </summary>
        /// <param name="fieldList"></param>
        public IGCommand FillCommand(string[] fieldList)
        {
            // All seven positions are needed; with six or fewer entries nothing is parsed and a
            // default instance comes back, with null strings, zero ints and a default UIN.
            if (fieldList.Length >= 7)
            {
                return new ComSocketTest()
                {
                    Str1 = GConvert.StringToObject<string>(fieldList[0]),
                    Str2 = GConvert.StringToObject<string>(fieldList[1]),
                    Str3 = GConvert.StringToObject<string>(fieldList[2]),
                    Int1 = GConvert.StringToObject<int>(fieldList[3]),
                    Int2 = GConvert.StringToObject<int>(fieldList[4]),
                    Int3 = GConvert.StringToObject<int>(fieldList[5]),
                    ID1 = GConvert.StringToObject<UIN>(fieldList[6])
                };
            }
            return default(ComSocketTest);
        }
        /// <summary>
        /// 处理接收到的命令
        /// </summary>
        /// <param name="dic"></param>
        public IGCommand FillCommand(Dictionary<string, string> dic)
        {
            // Each field is set only when its lowercase key ("str1" to "str3", "int1" to "int3",
            // "id1") is present. Otherwise it keeps its default, so a partial dictionary yields a
            // partially filled command.
            ComSocketTest com = new ComSocketTest();
            if (dic.Count > 0)
            {
                if (dic.ContainsKey("Str1".ToLower()))
                {
                    com.Str1 = GConvert.StringToObject<string>(dic["Str1".ToLower()]);
                }
                if (dic.ContainsKey("Str2".ToLower()))
                {
                    com.Str2 = GConvert.StringToObject<string>(dic["Str2".ToLower()]);
                }
                if (dic.ContainsKey("Str3".ToLower()))
                {
                    com.Str3 = GConvert.StringToObject<string>(dic["Str3".ToLower()]);
                }
                if (dic.ContainsKey("Int1".ToLower()))
                {
                    com.Int1 = GConvert.StringToObject<int>(dic["Int1".ToLower()]);
                }
                if (dic.ContainsKey("Int2".ToLower()))
                {
                    com.Int2 = GConvert.StringToObject<int>(dic["Int2".ToLower()]);
                }
                if (dic.ContainsKey("Int3".ToLower()))
                {
                    com.Int3 = GConvert.StringToObject<int>(dic["Int3".ToLower()]);
                }
                if (dic.ContainsKey("ID1".ToLower()))
                {
                    com.ID1 = GConvert.StringToObject<UIN>(dic["ID1".ToLower()]);
                }
            }
            return com;
        }

        #endregion

        #region Membership IGCommand

        public void Execute(IGConnection client, byte[] data)
        {
            try
            {
                // Decoding is skipped when no handler is subscribed. Any exception from Decode or
                // from a handler is swallowed here, and only its message goes to GError.
                if (onCommand != null)
                {
                    ComSocketTest com = Decode(data);
                    com.cl = client;
                    onCommand(com);
                }
            }
            catch (Exception ex)
            {
                GError.AddError("ComSocketTest.Execute " + ex.Message);
            }
        }
        public void Execute(IGCommand com)
        {
            try
            {
                if (onCommand != null)
                {
                    // The argument is unboxed only when it really is a ComSocketTest; other
                    // commands pass through silently.
                    if (com is ComSocketTest)
                        onCommand((ComSocketTest)com);
                }
            }
            catch (Exception ex)
            {
                GError.AddError("ComSocketTest.Execute(IGCommand) " + ex.Message);
            }
        }
        public void ClearEvents()
        {
            onCommand = null;
        }
        #endregion

        #region Events

        private static void addCommand()
        {
            // Guards against registering the same command id twice; the prototype stored is
            // default(ComSocketTest).
            if (!GCommands.ComList.ContainsKey(ComSocketTest.Commandid))
            {
                GCommands.AddCommand(ComSocketTest.Commandid, default(ComSocketTest));
                GCommands.AddCommandName(ComSocketTest.Commandid, "ComSocketTest");
            }
        }
        /// <summary>
        /// 让某个对象类型＋ComSocketTest对应一种方法
        /// </summary>
        /// <param name="comEvent">方法，格式由DealCommand定义（自己定义），须和注册方法一致</param>
        /// <param name="objID">对象类型</param>
        public static void AddEvent(_ComSocketTestEvent comEvent, UIN objID)
        {
            // Registration comes first so that GCommands already lists this command when the
            // handler is added for objID.
            addCommand();
            GCommands.Add<ComSocketTest, _ComSocketTestEvent>(ComSocketTest.Commandid, comEvent, objID);
        }
        /// <summary>
        /// 让所有ComSocketTest命令对应一种方法
        /// </summary>
        public static void AddEvent(_ComSocketTestEvent comEvent)
        {
            addCommand();
            GCommands.Add<_ComSocketTestEvent>(ComSocketTest.Commandid, comEvent);
        }
        /// <summary>
        /// 让某个对象类型＋ComSocketTest不触发方法
        /// </summary>
        /// <param name="comEvent">ComSocketTest命令对应的方法</param>
        /// <param name="objID">触发ComSocketTest命令的对象类型</param>
        public static void RemoveEvent(_ComSocketTestEvent comEvent, UIN objID)
        {
            // Does not call addCommand; removing from an unregistered command is left to
            // GCommands.Remove.
            GCommands.Remove<_ComSocketTestEvent>(ComSocketTest.Commandid, comEvent, objID);
        }
        /// <summary>
        /// 让ComSocketTest不触发方法
        /// </summary>
        public static void RemoveEvent(_ComSocketTestEvent comEvent)
        {
            GCommands.Remove<_ComSocketTestEvent>(ComSocketTest.Commandid, comEvent);
        }
        public void AddEvent<T>(T e)
        {
            // Only a _ComSocketTestEvent is accepted; anything else leaves onCommand unchanged.
            if (e is _ComSocketTestEvent)
            {
                onCommand += (_ComSocketTestEvent)(object)e;
            }
        }
        public void RemoveEvent<T>(T e)
        {
            if (e is _ComSocketTestEvent)
                onCommand -= (_ComSocketTestEvent)(object)e;
        }
        /// <summary>
        /// 删除某个mid的所有事件
        /// </summary>
        public void RemoveModuleEvents(UIN dmid)
        {
            // Leaves onCommand of this instance alone; the module-wide removal happens inside
            // GCommands.RemoveByModule.
            GCommands.RemoveByModule(dmid);
        }
        /// <summary>
        /// 加入事件
        /// </summary>
        /// <param name="dmid">模块id</param>
        /// <param name="e">方法</param>
        public void AddEvent<T>(UIN dmid, T e)
        {
            if (e is _ComSocketTestEvent)
            {
                // The shared OnCommandList is changed only while ComLocker is held. The handler is
                // stored under the module id with this command's id and is also added to this
                // instance's delegate.
                lock (GCommands.ComLocker)
                {
                    if (!GCommands.OnCommandList.ContainsKey(dmid))
                    {
                        GCommands.OnCommandList[dmid] = new List<GModuleCommandItem>();
                    }
                    GCommands.OnCommandList[dmid].Add(new GModuleCommandItem() { CommandID = this.CommandID, CommandEvent = e });
                    onCommand += (_ComSocketTestEvent)(object)e;
                }
            }

        }
        public void RemoveEvent<T>(UIN dmid, T e)
        {
        }
        #endregion

        #region Serialization

        public byte[] Build()
        {
            using (GBufferWriter bw = new GBufferWriter())
            {
                // The field order here must match the binary branch of Decode exactly: id,
                // CommandToID, three strings, three ints, then ID1. Inserting or reordering a
                // field means changing both places.
                bw.Write(ComSocketTest.Commandid);
                bw.WriteOptimized(this.CommandToID);
                bw.WriteOptimized(this.Str1);
                bw.WriteOptimized(this.Str2);
                bw.WriteOptimized(this.Str3);
                bw.WriteOptimized(this.Int1);
                bw.WriteOptimized(this.Int2);
                bw.WriteOptimized(this.Int3);
                bw.WriteOptimized(this.ID1);
                return bw.ToArray();
            }
        }
        public byte[] Build(GProtocolType pType)
        {
            // Default returns the binary form, and WebSocket returns UTF-8 text. Any other
            // protocol type produces null, so callers must handle a null result.
            if (pType == GProtocolType.Default)
            {
                return this.Build();
            }
            if (pType == GProtocolType.WebSocket)
            {
                // The text starts with COM_CHAR_FIRST and the command id, then CommandToID and the
                // seven fields, each value followed by COM_CHAR_VALUE, including the last.
                string ss = GWebSocketProtocol.COM_CHAR_FIRST + this.CommandID + GWebSocketProtocol.COM_CHAR_VALUE + this.CommandToID + GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(this.Str1) + GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(this.Str2) + GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(this.Str3) + GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(this.Int1) + GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(this.Int2) + GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(this.Int3) + GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(this.ID1) + GWebSocketProtocol.COM_CHAR_VALUE;
                return Encoding.UTF8.GetBytes(ss);
            }
            return null;
        }

        public string BuildToString()
        {
            string ss = "{";
            // A null string is written as empty text. Backslashes and double quotes are escaped, and
            // all values, including the ints, are written as quoted strings.
            ss += "\"str1\":\"" + (this.Str1 ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            ss += ",\"str2\":\"" + (this.Str2 ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            ss += ",\"str3\":\"" + (this.Str3 ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            ss += ",\"int1\":\"" + this.Int1.ToString().Replace("\"", "\\\"") + "\"";
            ss += ",\"int2\":\"" + this.Int2.ToString().Replace("\"", "\\\"") + "\"";
            ss += ",\"int3\":\"" + this.Int3.ToString().Replace("\"", "\\\"") + "\"";
            ss += ",\"id1\":\"" + this.ID1.ToString().Replace("\"", "\\\"") + "\"";
            ss += "}";
            return ss;
        }

        public static ComSocketTest Decode(byte[] data)
        {
            if (GWebSocketProtocol.IsWebSocketProtocolData(data))
            {
                string ss = Encoding.UTF8.GetString(data);
                ComSocketTest c = new ComSocketTest();
                // Drops the leading command id, then reads values in the order the WebSocket Build
                // writes them. A non-numeric int value makes Convert.ToInt32 throw, and the
                // exception reaches Execute's catch.
                GWebSocketProtocol.GetNextValue(ref ss);
                // The text value is turned into a UIN through the type's explicit conversion; ID1
                // below is read the same way.
                c.CommandToID = (UIN)GWebSocketProtocol.GetNextValue(ref ss);
                c.Str1 = GWebSocketProtocol.GetNextValue(ref ss);
                c.Str2 = GWebSocketProtocol.GetNextValue(ref ss);
                c.Str3 = GWebSocketProtocol.GetNextValue(ref ss);
                c.Int1 = Convert.ToInt32(GWebSocketProtocol.GetNextValue(ref ss));
                c.Int2 = Convert.ToInt32(GWebSocketProtocol.GetNextValue(ref ss));
                c.Int3 = Convert.ToInt32(GWebSocketProtocol.GetNextValue(ref ss));
                c.ID1 = (UIN)GWebSocketProtocol.GetNextValue(ref ss);
                return c;
            }
            else
            {
                using (GBufferReader br = new GBufferReader(data))
                {
                    // The command id is read and discarded; the remaining reads mirror Build field
                    // for field.
                    br.ReadUIN();
                    ComSocketTest c = new ComSocketTest();
                    c.cl = null;
                    c.CommandToID = br.ReadOptimizedUIN();
                    c.Str1 = br.ReadOptimizedString();
                    c.Str2 = br.ReadOptimizedString();
                    c.Str3 = br.ReadOptimizedString();
                    c.Int1 = br.ReadOptimizedInt32();
                    c.Int2 = br.ReadOptimizedInt32();
                    c.Int3 = br.ReadOptimizedInt32();
                    c.ID1 = br.ReadOptimizedUIN();
                    return c;
                }
            }
        }
        #endregion
    }
}
