/*
 * Carries one int, Ping, as a command with two wire forms: binary through GBufferWriter and
 * GBufferReader, and UTF-8 text for the WebSocket protocol. In either form the order is command
 * ID, CommandToID, Ping, and Decode reads back what Build wrote in that order. Static AddEvent
 * registers a default value with GCommands under Commandid the first time, then passes the handler
 * on. Execute(client, data) decodes bytes and invokes this value's onCommand chain with the
 * connection attached.
 */
namespace GServer
{
    using System;
    using System.Collections.Generic;
    
    public struct ComSocketPing : IGCommand
    {
        
        /// <summary>
        /// Set by Execute after decoding, and null in anything Decode returns.
        /// </summary>
        private IGConnection cl;

        /// <summary>
        /// The handler chain of this struct value. Copies made before a handler was added do not
        /// include it.
        /// </summary>
        private _ComSocketPingEvent onCommand;

        public int Ping;

        public static string Commandname
        {
            get
            {
                return "ComSocketPing";
            }
        }

        public static UIN Commandid
        {
            get
            {
                // Parsed on every access. Build writes it first, and Decode reads it only to skip
                // it.
                return UIN.LoadFromString("48ADED9F5483E5A2");
            }
        }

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
        /// One value, at the same index as its name in GetFieldNameList.
        /// </summary>
        public string[] GetFieldValueList(string trueValue, string falseValue)
        {
            return new string[] {
                GConvert.ObjectToString(Ping, trueValue, falseValue)};
        }

        public string[] GetFieldNameList()
        {
            return new string[] {
                "Ping"};
        }

        /// <summary>
        /// Converts fieldList[0] to int through GConvert and ignores any further elements. With no
        /// elements, the default command comes back, with Ping 0.
        /// </summary>
        public IGCommand FillCommand(string[] fieldList)
        {
            if ((fieldList.Length >= 1))
            {
                ComSocketPing com = default(ComSocketPing);
                com.Ping = GConvert.StringToObject<int>(fieldList[0]);
                return com;
            }
            else
            {
                return default(ComSocketPing);
            }
        }

        /// <summary>
        /// The key must be the lowercase "ping". Without it, Ping stays 0.
        /// </summary>
        public IGCommand FillCommand(Dictionary<string, string> dic)
        {
            ComSocketPing com = default(ComSocketPing);
            if (((dic.Count > 0) 
                        && dic.ContainsKey("Ping".ToLower())))
            {
                com.Ping = GConvert.StringToObject<int>(dic["Ping".ToLower()]);
            }

            return com;
        }

        /// <summary>
        /// The handler check comes first, so nothing is decoded when nothing listens. A failure in
        /// Decode, such as a WebSocket value that Convert.ToInt32 cannot read, or a failure in a
        /// handler ends the call. It goes to GError.AddError instead of out to the caller.
        /// </summary>
        public void Execute(IGConnection client, byte[] data)
        {
            try
            {
                if ((onCommand != null))
                {
                    ComSocketPing com = Decode(data);
                    com.cl = client;
                    onCommand(com);
                }
            }

            catch (Exception ex)
            {
                GError.AddError(("ComSocketPing.Execute " + ex.Message));
            }
        }

        /// <summary>
        /// The given command goes to the handlers unchanged, with its Client left as it was. Other
        /// command types do nothing.
        /// </summary>
        public void Execute(IGCommand com)
        {
            try
            {
                if (((onCommand != null)
                            && (com is ComSocketPing)))
                {
                    onCommand(((ComSocketPing)(com)));
                }
            }

            catch (Exception ex)
            {
                GError.AddError(("ComSocketPing.Execute(IGCommand) " + ex.Message));
            }
        }

        public void ClearEvents()
        {
            onCommand = null;
        }

        /// <summary>
        /// Adds the default value and the name for Commandid only when GCommands.ComList doesn't
        /// have the ID yet.
        /// </summary>
        private static void addCommand()
        {
            if ((GCommands.ComList.ContainsKey(Commandid) == false))
            {
                GCommands.AddCommand(Commandid, default(ComSocketPing));
                GCommands.AddCommandName(Commandid, "ComSocketPing");
            }
        }

        public static void AddEvent(_ComSocketPingEvent comEvent, UIN objID)
        {
            addCommand();
            GCommands.Add<ComSocketPing, _ComSocketPingEvent>(Commandid, comEvent, objID);
        }

        /// <summary>
        /// Registers the default value, then adds the handler to GCommands without an object ID.
        /// </summary>
        public static void AddEvent(_ComSocketPingEvent comEvent)
        {
            addCommand();
            GCommands.Add(Commandid, comEvent);
        }

        public static void RemoveEvent(_ComSocketPingEvent comEvent, UIN objID)
        {
            GCommands.Remove(Commandid, comEvent, objID);
        }

        public static void RemoveEvent(_ComSocketPingEvent comEvent)
        {
            GCommands.Remove(Commandid, comEvent);
        }

        public void AddEvent<T>(T e)
        {
            if ((e is _ComSocketPingEvent))
            {
                onCommand += ((_ComSocketPingEvent)((object)(e)));
            }
        }

        /// <summary>
        /// Removing a handler that is not in the chain leaves the chain as it was. Other delegate
        /// types are ignored.
        /// </summary>
        public void RemoveEvent<T>(T e)
        {
            if ((e is _ComSocketPingEvent))
            {
                onCommand -= ((_ComSocketPingEvent)((object)(e)));
            }
        }

        public void RemoveModuleEvents(UIN dmid)
        {
            GCommands.RemoveByModule(dmid);
        }

        /// <summary>
        /// Holds GCommands.ComLocker while it creates the module's list if needed, adds an item
        /// with this command ID and the handler, and joins the handler to this value's chain.
        /// </summary>
        public void AddEvent<T>(UIN dmid, T e)
        {
            if ((e is _ComSocketPingEvent))
            {
                lock (GCommands.ComLocker)
                {
                    if ((GCommands.OnCommandList.ContainsKey(dmid) == false))
                    {
                        GCommands.OnCommandList[dmid] = new List<GModuleCommandItem> { };
                    }

                    GCommands.OnCommandList[dmid].Add(new GModuleCommandItem
                    {
                        CommandID = this.CommandID,
                        CommandEvent = e           
                    });

                    onCommand += ((_ComSocketPingEvent)((object)(e)));
                }
            }
        }

        public void RemoveEvent<T>(UIN dmid, T e)
        {
        }

        /// <summary>
        /// Field order must match Decode: the ID through Write, then CommandToID and Ping through
        /// WriteOptimized.
        /// </summary>
        public byte[] Build()
        {
            using (GBufferWriter writer = new GBufferWriter())
            {
                writer.Write(CommandID);
                writer.WriteOptimized(CommandToID);
                writer.WriteOptimized(Ping);
                return writer.ToArray();
            }
        }

        /// <summary>
        /// For WebSocket, the UTF-8 text is COM_CHAR_FIRST plus the ID, then CommandToID and the
        /// Ping value, each after a COM_CHAR_VALUE, and a final COM_CHAR_VALUE. Default gives the
        /// binary form, and any other type gives null.
        /// </summary>
        public byte[] Build(GProtocolType pType)
        {
            if ((pType == GProtocolType.WebSocket))
            {
                return System.Text.Encoding.UTF8.GetBytes((GWebSocketProtocol.COM_CHAR_FIRST + CommandID) 
                            + (GWebSocketProtocol.COM_CHAR_VALUE + CommandToID) 
                            + (GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(Ping)) 
                            + GWebSocketProtocol.COM_CHAR_VALUE);
            }
            else if ((pType == GProtocolType.Default))
            {
                return Build();
            }

            return null;
        }

        /// <summary>
        /// Yields, for example, {"ping":"42"} for Ping 42. The number is written as a quoted
        /// string, and the quote escaping never changes an int's text.
        /// </summary>
        public string BuildToString()
        {
            string ret = "{";
            ret = (ret + ("\"ping\":\"" + (Ping.ToString().Replace("\"", "\\\"") + "\"")));
            ret += ("}");
            return ret;
        }

        /// <summary>
        /// In the text branch, the first value read is the command ID and is dropped. The last
        /// value is converted with Convert.ToInt32.
        /// </summary>
        public static ComSocketPing Decode(byte[] data)
        {
            if (GWebSocketProtocol.IsWebSocketProtocolData(data))
            {
                string raw = System.Text.Encoding.UTF8.GetString(data);
                ComSocketPing ret = default(ComSocketPing);
                GWebSocketProtocol.GetNextValue(ref raw);
                ret.CommandToID = GWebSocketProtocol.GetNextValue(ref raw);
                ret.Ping = Convert.ToInt32(GWebSocketProtocol.GetNextValue(ref raw));
                return ret;
            }

            using (GBufferReader reader = new GBufferReader(data))
            {
                // Skips the command ID. The struct is built with new, so every field starts at its
                // default.
                reader.ReadUIN();
				ComSocketPing ret = new ComSocketPing();
				ret.cl = null;
                ret.CommandToID = reader.ReadOptimizedUIN();
                ret.Ping = reader.ReadOptimizedInt32();

                return ret;
            }
        }
    }
}
