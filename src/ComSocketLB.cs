/*
 * Defines a command struct that carries an IP string and an int Port, plus the hooks the GCommands
 * registry uses to dispatch it. A handler is registered through a static AddEvent, which first
 * makes sure a default instance is listed in GCommands under Commandid. Incoming bytes reach
 * Execute, which turns them into a new instance with Decode, attaches the sending connection and
 * calls the onCommand delegate. Outgoing messages are produced by Build as binary or WebSocket
 * text, and Decode must read the fields in exactly the order Build writes them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;

namespace GServer
{
    /// <summary>
    /// ComSocketLB
    /// </summary>
    /// <remarks>
    /// IP string
    /// Port int
    /// </remarks>
    public struct ComSocketLB : IGCommand
    {
        #region Private Fields

        /// <summary>
        /// Execute sets this on the decoded copy so handlers can see which connection sent the
        /// command; Decode leaves it null.
        /// </summary>
        private IGConnection cl;
        /// <summary>
        /// Handlers for this command. Because the type is a struct, += and -= change only the
        /// instance, or boxed copy, that the call is made on.
        /// </summary>
        private _ComSocketLBEvent onCommand;

        #endregion

        #region Static

        public static string Commandname
        {
            get
            {
                return "ComSocketLB";
            }
        }
        public static UIN Commandid
        {
            get
            {
                // A new UIN is parsed from the fixed string on every get. The same value heads
                // every binary message and keys this command in GCommands.
                return UIN.LoadFromString("4EF3A9C6B37DBC44");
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




        public string IP;
        public int Port;

        #endregion

        #region override

        public override string ToString()
        {
            return Commandname;
        }
        public string[] GetFieldValueList(string trueValue, string falseValue)
        {
            // Values come in the same order as the names from GetFieldNameList, so index i of both
            // arrays refers to the same field.
            string[] ss = new string[]{
				
                GConvert.ObjectToString(IP, trueValue, falseValue),
                GConvert.ObjectToString(Port, trueValue, falseValue)				};
            return ss;

        }
        public string[] GetFieldNameList()
        {
            string[] ss = new string[]{
                "IP",
                "Port"
			};
            return ss;
        }
        /// <summary>
        /// 处理接收到的命令
        /// </summary>
        /// <param name="fieldList"></param>
        public IGCommand FillCommand(string[] fieldList)
        {
            // Fields are read by position: index 0 is IP and index 1 is Port. With fewer than two
            // entries the result is a default instance with IP null and Port 0; extra entries are
            // ignored.
            if (fieldList.Length >= 2)
            {
                return new ComSocketLB()
                {
                    IP = GConvert.StringToObject<string>(fieldList[0]),
                    Port = GConvert.StringToObject<int>(fieldList[1])
                };
            }
            return default(ComSocketLB);
        }
        /// <summary>
        /// 处理接收到的命令
        /// </summary>
        /// <param name="dic"></param>
        public IGCommand FillCommand(Dictionary<string, string> dic)
        {
            // Keys are looked up in lowercase, "ip" and "port". A missing key, or an empty
            // dictionary, leaves that field at its default, and CommandToID and the client are
            // never set here.
            ComSocketLB com = new ComSocketLB();
            if (dic.Count > 0)
            {
                if (dic.ContainsKey("IP".ToLower()))
                {
                    com.IP = GConvert.StringToObject<string>(dic["IP".ToLower()]);
                }
                if (dic.ContainsKey("Port".ToLower()))
                {
                    com.Port = GConvert.StringToObject<int>(dic["Port".ToLower()]);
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
                // With no handler subscribed, the data is not even decoded. A decode failure or an
                // exception thrown by a handler is caught below, and only its message is logged.
                if (onCommand != null)
                {
                    ComSocketLB com = Decode(data);
                    com.cl = client;
                    onCommand(com);
                }
            }
            catch (Exception ex)
            {
                GError.AddError("ComSocketLB.Execute " + ex.Message);
            }
        }
        public void Execute(IGCommand com)
        {
            try
            {
                if (onCommand != null)
                {
                    // A command of any other type is ignored without logging.
                    if (com is ComSocketLB)
                        onCommand((ComSocketLB)com);
                }
            }
            catch (Exception ex)
            {
                GError.AddError("ComSocketLB.Execute(IGCommand) " + ex.Message);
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
            // The default instance is registered only once per command id, so repeated AddEvent
            // calls do not add it again.
            if (!GCommands.ComList.ContainsKey(ComSocketLB.Commandid))
            {
                GCommands.AddCommand(ComSocketLB.Commandid, default(ComSocketLB));
                GCommands.AddCommandName(ComSocketLB.Commandid, "ComSocketLB");
            }
        }
        /// <summary>
        /// 让某个对象类型＋ComSocketLB对应一种方法
        /// </summary>
        /// <param name="comEvent">方法，格式由DealCommand定义（自己定义），须和注册方法一致</param>
        /// <param name="objID">对象类型</param>
        public static void AddEvent(_ComSocketLBEvent comEvent, UIN objID)
        {
            // The command has to be known to GCommands before a handler is attached to it.
            addCommand();
            GCommands.Add<ComSocketLB, _ComSocketLBEvent>(ComSocketLB.Commandid, comEvent, objID);
        }
        /// <summary>
        /// 让所有ComSocketLB命令对应一种方法
        /// </summary>
        public static void AddEvent(_ComSocketLBEvent comEvent)
        {
            addCommand();
            GCommands.Add<_ComSocketLBEvent>(ComSocketLB.Commandid, comEvent);
        }
        /// <summary>
        /// 让某个对象类型＋ComSocketLB不触发方法
        /// </summary>
        /// <param name="comEvent">ComSocketLB命令对应的方法</param>
        /// <param name="objID">触发ComSocketLB命令的对象类型</param>
        public static void RemoveEvent(_ComSocketLBEvent comEvent, UIN objID)
        {
            // Unlike AddEvent, removal does not register the command first.
            GCommands.Remove<_ComSocketLBEvent>(ComSocketLB.Commandid, comEvent, objID);
        }
        /// <summary>
        /// 让ComSocketLB不触发方法
        /// </summary>
        public static void RemoveEvent(_ComSocketLBEvent comEvent)
        {
            GCommands.Remove<_ComSocketLBEvent>(ComSocketLB.Commandid, comEvent);
        }
        public void AddEvent<T>(T e)
        {
            // A delegate of any other type is ignored. The cast goes through object because T is
            // an unconstrained type parameter.
            if (e is _ComSocketLBEvent)
            {
                onCommand += (_ComSocketLBEvent)(object)e;
            }
        }
        public void RemoveEvent<T>(T e)
        {
            if (e is _ComSocketLBEvent)
                onCommand -= (_ComSocketLBEvent)(object)e;
        }
        /// <summary>
        /// 删除某个mid的所有事件
        /// </summary>
        public void RemoveModuleEvents(UIN dmid)
        {
            // No field of this instance is touched; what gets removed for the module is decided
            // entirely by GCommands.RemoveByModule.
            GCommands.RemoveByModule(dmid);
        }
        /// <summary>
        /// 加入事件
        /// </summary>
        /// <param name="dmid">模块id</param>
        /// <param name="e">方法</param>
        public void AddEvent<T>(UIN dmid, T e)
        {
            if (e is _ComSocketLBEvent)
            {
                // Under GCommands.ComLocker, the module's list is created on first use and the
                // handler is recorded with this command's id. It is also subscribed to this
                // instance's onCommand.
                lock (GCommands.ComLocker)
                {
                    if (!GCommands.OnCommandList.ContainsKey(dmid))
                    {
                        GCommands.OnCommandList[dmid] = new List<GModuleCommandItem>();
                    }
                    GCommands.OnCommandList[dmid].Add(new GModuleCommandItem() { CommandID = this.CommandID, CommandEvent = e });
                    onCommand += (_ComSocketLBEvent)(object)e;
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
                // The id is written with Write and the rest with WriteOptimized. The binary branch
                // of Decode mirrors this with ReadUIN followed by optimized reads in the same
                // order.
                bw.Write(ComSocketLB.Commandid);
                bw.WriteOptimized(this.CommandToID);
                bw.WriteOptimized(this.IP);
                bw.WriteOptimized(this.Port);
                return bw.ToArray();
            }
        }
        public byte[] Build(GProtocolType pType)
        {
            // Default gives the binary form. WebSocket gives UTF-8 text that begins with
            // COM_CHAR_FIRST and ends every value with COM_CHAR_VALUE. Any other protocol type
            // returns null.
            if (pType == GProtocolType.Default)
            {
                return this.Build();
            }
            if (pType == GProtocolType.WebSocket)
            {
                string ss = GWebSocketProtocol.COM_CHAR_FIRST + this.CommandID + GWebSocketProtocol.COM_CHAR_VALUE + this.CommandToID + GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(this.IP) + GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(this.Port) + GWebSocketProtocol.COM_CHAR_VALUE;
                return Encoding.UTF8.GetBytes(ss);
            }
            return null;
        }

        public string BuildToString()
        {
            string ss = "{";
            ss += "\"ip\":\"" + (this.IP ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            ss += ",\"port\":\"" + this.Port.ToString().Replace("\"", "\\\"") + "\"";
            ss += "}";
            return ss;
        }

        public static ComSocketLB Decode(byte[] data)
        {
            if (GWebSocketProtocol.IsWebSocketProtocolData(data))
            {
                string ss = Encoding.UTF8.GetString(data);
                ComSocketLB c = new ComSocketLB();
                // The first value is the command id and is discarded; the rest are read in the
                // order Build(GProtocolType) writes them. A Port that is not a number makes
                // Convert.ToInt32 throw, which Execute catches.
                GWebSocketProtocol.GetNextValue(ref ss);
                c.CommandToID = (UIN)GWebSocketProtocol.GetNextValue(ref ss);
                c.IP = GWebSocketProtocol.GetNextValue(ref ss);
                c.Port = Convert.ToInt32(GWebSocketProtocol.GetNextValue(ref ss));
                return c;
            }
            else
            {
                using (GBufferReader br = new GBufferReader(data))
                {
                    // Skips the command id that Build wrote first.
                    br.ReadUIN();
                    ComSocketLB c = new ComSocketLB();
                    c.cl = null;
                    c.CommandToID = br.ReadOptimizedUIN();
                    c.IP = br.ReadOptimizedString();
                    c.Port = br.ReadOptimizedInt32();
                    return c;
                }
            }
        }
        #endregion
    }
}
