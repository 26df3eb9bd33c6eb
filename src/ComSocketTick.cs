/*
 * Defines a command struct that carries two ints, ClientTick and ServerTick, along with its
 * registration and dispatch hooks for GCommands. The static AddEvent overloads register a default
 * instance under Commandid on first use and then attach handlers. Received bytes go through
 * Execute, which decodes them, attaches the sending connection and invokes onCommand. Build writes
 * the binary or WebSocket form that Decode reads back, so the two must keep the same field order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;

namespace GServer
{
    /// <summary>
    /// ComSocketTick
    /// </summary>
    /// <remarks>
    /// ClientTick int
    /// ServerTick int
    /// </remarks>
    public struct ComSocketTick : IGCommand
    {
        #region Private Fields

        /// <summary>
        /// Holds the sending connection once Execute has attached it; a freshly decoded or filled
        /// instance has null here.
        /// </summary>
        private IGConnection cl;
        /// <summary>
        /// Subscribed handlers. This field lives in a struct, so a handler added through one copy
        /// is not seen by another.
        /// </summary>
        private _ComSocketTickEvent onCommand;

        #endregion

        #region Static

        public static string Commandname
        {
            get
            {
                return "ComSocketTick";
            }
        }
        public static UIN Commandid
        {
            get
            {
                // A UIN is parsed from the fixed string on each get; it prefixes every binary
                // message and identifies the command in GCommands.
                return UIN.LoadFromString("498653892611AE48");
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




        public int ClientTick;
        public int ServerTick;

        #endregion

        #region override

        public override string ToString()
        {
            return Commandname;
        }
        public string[] GetFieldValueList(string trueValue, string falseValue)
        {
            // Order matches GetFieldNameList, ClientTick first and ServerTick second.
            string[] ss = new string[]{
				
                GConvert.ObjectToString(ClientTick, trueValue, falseValue),
                GConvert.ObjectToString(ServerTick, trueValue, falseValue)				};
            return ss;

        }
        public string[] GetFieldNameList()
        {
            string[] ss = new string[]{
                "ClientTick",
                "ServerTick"
			};
            return ss;
        }
        /// <summary>
        /// 处理接收到的命令
        /// </summary>
        /// <param name="fieldList"></param>
        public IGCommand FillCommand(string[] fieldList)
        {
            // Positional parsing: for example {"5", "9"} gives ClientTick 5 and ServerTick 9. With
            // fewer than two entries a default instance with both ticks 0 is returned.
            if (fieldList.Length >= 2)
            {
                return new ComSocketTick()
                {
                    ClientTick = GConvert.StringToObject<int>(fieldList[0]),
                    ServerTick = GConvert.StringToObject<int>(fieldList[1])
                };
            }
            return default(ComSocketTick);
        }
        /// <summary>
        /// 处理接收到的命令
        /// </summary>
        /// <param name="dic"></param>
        public IGCommand FillCommand(Dictionary<string, string> dic)
        {
            // Only the lowercase keys "clienttick" and "servertick" are looked up. An absent key
            // leaves that tick at 0, and an empty dictionary returns an all-default command.
            ComSocketTick com = new ComSocketTick();
            if (dic.Count > 0)
            {
                if (dic.ContainsKey("ClientTick".ToLower()))
                {
                    com.ClientTick = GConvert.StringToObject<int>(dic["ClientTick".ToLower()]);
                }
                if (dic.ContainsKey("ServerTick".ToLower()))
                {
                    com.ServerTick = GConvert.StringToObject<int>(dic["ServerTick".ToLower()]);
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
                // No handler means no decoding at all. Failures in Decode or in a handler are
                // caught and only their message is logged.
                if (onCommand != null)
                {
                    ComSocketTick com = Decode(data);
                    com.cl = client;
                    onCommand(com);
                }
            }
            catch (Exception ex)
            {
                GError.AddError("ComSocketTick.Execute " + ex.Message);
            }
        }
        public void Execute(IGCommand com)
        {
            try
            {
                if (onCommand != null)
                {
                    // Non-matching command types are dropped without any log entry.
                    if (com is ComSocketTick)
                        onCommand((ComSocketTick)com);
                }
            }
            catch (Exception ex)
            {
                GError.AddError("ComSocketTick.Execute(IGCommand) " + ex.Message);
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
            // The default instance is added only when the id is not yet in ComList, so the name is
            // also recorded just once.
            if (!GCommands.ComList.ContainsKey(ComSocketTick.Commandid))
            {
                GCommands.AddCommand(ComSocketTick.Commandid, default(ComSocketTick));
                GCommands.AddCommandName(ComSocketTick.Commandid, "ComSocketTick");
            }
        }
        /// <summary>
        /// 让某个对象类型＋ComSocketTick对应一种方法
        /// </summary>
        /// <param name="comEvent">方法，格式由DealCommand定义（自己定义），须和注册方法一致</param>
        /// <param name="objID">对象类型</param>
        public static void AddEvent(_ComSocketTickEvent comEvent, UIN objID)
        {
            // Ensures the command is registered in GCommands before the handler for objID is
            // stored.
            addCommand();
            GCommands.Add<ComSocketTick, _ComSocketTickEvent>(ComSocketTick.Commandid, comEvent, objID);
        }
        /// <summary>
        /// 让所有ComSocketTick命令对应一种方法
        /// </summary>
        public static void AddEvent(_ComSocketTickEvent comEvent)
        {
            addCommand();
            GCommands.Add<_ComSocketTickEvent>(ComSocketTick.Commandid, comEvent);
        }
        /// <summary>
        /// 让某个对象类型＋ComSocketTick不触发方法
        /// </summary>
        /// <param name="comEvent">ComSocketTick命令对应的方法</param>
        /// <param name="objID">触发ComSocketTick命令的对象类型</param>
        public static void RemoveEvent(_ComSocketTickEvent comEvent, UIN objID)
        {
            // Removal skips addCommand and goes straight to GCommands.Remove.
            GCommands.Remove<_ComSocketTickEvent>(ComSocketTick.Commandid, comEvent, objID);
        }
        /// <summary>
        /// 让ComSocketTick不触发方法
        /// </summary>
        public static void RemoveEvent(_ComSocketTickEvent comEvent)
        {
            GCommands.Remove<_ComSocketTickEvent>(ComSocketTick.Commandid, comEvent);
        }
        public void AddEvent<T>(T e)
        {
            // A value of any other type is silently ignored. The cast through object is required
            // because T carries no constraint.
            if (e is _ComSocketTickEvent)
            {
                onCommand += (_ComSocketTickEvent)(object)e;
            }
        }
        public void RemoveEvent<T>(T e)
        {
            if (e is _ComSocketTickEvent)
                onCommand -= (_ComSocketTickEvent)(object)e;
        }
        /// <summary>
        /// 删除某个mid的所有事件
        /// </summary>
        public void RemoveModuleEvents(UIN dmid)
        {
            // Nothing in this struct changes; GCommands.RemoveByModule decides what is dropped for
            // the module.
            GCommands.RemoveByModule(dmid);
        }
        /// <summary>
        /// 加入事件
        /// </summary>
        /// <param name="dmid">模块id</param>
        /// <param name="e">方法</param>
        public void AddEvent<T>(UIN dmid, T e)
        {
            if (e is _ComSocketTickEvent)
            {
                // While holding ComLocker, the module gets a list if it has none, the handler is
                // recorded there with this command's id, and it is added to onCommand.
                lock (GCommands.ComLocker)
                {
                    if (!GCommands.OnCommandList.ContainsKey(dmid))
                    {
                        GCommands.OnCommandList[dmid] = new List<GModuleCommandItem>();
                    }
                    GCommands.OnCommandList[dmid].Add(new GModuleCommandItem() { CommandID = this.CommandID, CommandEvent = e });
                    onCommand += (_ComSocketTickEvent)(object)e;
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
                // Binary layout: command id via Write, then CommandToID, ClientTick and ServerTick
                // via WriteOptimized. Decode reads them back in this same order.
                bw.Write(ComSocketTick.Commandid);
                bw.WriteOptimized(this.CommandToID);
                bw.WriteOptimized(this.ClientTick);
                bw.WriteOptimized(this.ServerTick);
                return bw.ToArray();
            }
        }
        public byte[] Build(GProtocolType pType)
        {
            // Default gives bytes from Build(); WebSocket gives UTF-8 text with COM_CHAR_FIRST
            // before the id and COM_CHAR_VALUE after every value. Other protocol types return
            // null.
            if (pType == GProtocolType.Default)
            {
                return this.Build();
            }
            if (pType == GProtocolType.WebSocket)
            {
                string ss = GWebSocketProtocol.COM_CHAR_FIRST + this.CommandID + GWebSocketProtocol.COM_CHAR_VALUE + this.CommandToID + GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(this.ClientTick) + GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(this.ServerTick) + GWebSocketProtocol.COM_CHAR_VALUE;
                return Encoding.UTF8.GetBytes(ss);
            }
            return null;
        }

        public string BuildToString()
        {
            // Both ticks are written as quoted strings under lowercase keys. For example,
            // ClientTick 120 and ServerTick 0 give {"clienttick":"120","servertick":"0"}.
            string ss = "{";
            ss += "\"clienttick\":\"" + this.ClientTick.ToString().Replace("\"", "\\\"") + "\"";
            ss += ",\"servertick\":\"" + this.ServerTick.ToString().Replace("\"", "\\\"") + "\"";
            ss += "}";
            return ss;
        }

        public static ComSocketTick Decode(byte[] data)
        {
            if (GWebSocketProtocol.IsWebSocketProtocolData(data))
            {
                string ss = Encoding.UTF8.GetString(data);
                ComSocketTick c = new ComSocketTick();
                // The command id is read and thrown away, then CommandToID and the two ticks
                // follow. Convert.ToInt32 throws on non-numeric text, and Execute catches that.
                GWebSocketProtocol.GetNextValue(ref ss);
                c.CommandToID = (UIN)GWebSocketProtocol.GetNextValue(ref ss);
                c.ClientTick = Convert.ToInt32(GWebSocketProtocol.GetNextValue(ref ss));
                c.ServerTick = Convert.ToInt32(GWebSocketProtocol.GetNextValue(ref ss));
                return c;
            }
            else
            {
                using (GBufferReader br = new GBufferReader(data))
                {
                    // Consumes the command id written first by Build; the next reads must follow
                    // Build's order.
                    br.ReadUIN();
                    ComSocketTick c = new ComSocketTick();
                    c.cl = null;
                    c.CommandToID = br.ReadOptimizedUIN();
                    c.ClientTick = br.ReadOptimizedInt32();
                    c.ServerTick = br.ReadOptimizedInt32();
                    return c;
                }
            }
        }
        #endregion
    }
}
