/*
 * Carries one UIN, ConnectionID, as a command that can be turned into bytes and back in two wire
 * forms: a binary one written with GBufferWriter, and a UTF-8 text one for WebSocket built from
 * GWebSocketProtocol separators. Build and Decode must agree on field order: command ID, then
 * CommandToID, then ConnectionID. Static AddEvent registers a default value of the struct with
 * GCommands under Commandid when the ID is missing, then hands the handler to GCommands.
 * Execute(client, data) decodes bytes, attaches the connection and invokes this value's own
 * onCommand chain, which the instance AddEvent methods extend.
 */
namespace GServer
{
    using System;
    using System.Collections.Generic;
    
    public struct ComSocketConnect : IGCommand
    {
        
        /// <summary>
        /// The connection a decoded command arrived on. Execute sets it after decoding, and Decode
        /// leaves it null.
        /// </summary>
        private IGConnection cl;

        /// <summary>
        /// Handlers of this struct value only. Because this is a struct, copies taken before a
        /// handler was added don't carry that handler.
        /// </summary>
        private _ComSocketConnectEvent onCommand;

        public UIN ConnectionID;

        public static string Commandname
        {
            get
            {
                return "ComSocketConnect";
            }
        }

        public static UIN Commandid
        {
            get
            {
                // Parsed from text on every read. This is the ID that Build writes first and that
                // Decode skips.
                return UIN.LoadFromString("4B6859A56228BBE2");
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
        /// Sits directly after the command ID in both wire forms, and Decode restores it.
        /// </summary>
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
        /// Values and names come in the same order, one entry each, so index i here matches index i
        /// of GetFieldNameList.
        /// </summary>
        public string[] GetFieldValueList(string trueValue, string falseValue)
        {
            return new string[] {
                GConvert.ObjectToString(ConnectionID, trueValue, falseValue)};
        }

        public string[] GetFieldNameList()
        {
            return new string[] {
                "ConnectionID"};
        }

        /// <summary>
        /// Reads only fieldList[0] into ConnectionID. An empty array gives a default command with a
        /// default ConnectionID. The result is a new value, so the handlers and client of this
        /// instance are not carried over.
        /// </summary>
        public IGCommand FillCommand(string[] fieldList)
        {
            if ((fieldList.Length >= 1))
            {
                ComSocketConnect com = default(ComSocketConnect);
                com.ConnectionID = GConvert.StringToObject<UIN>(fieldList[0]);
                return com;
            }
            else
            {
                return default(ComSocketConnect);
            }
        }

        /// <summary>
        /// Looks up the lowercase key "connectionid". An empty dictionary or a missing key leaves
        /// ConnectionID at its default.
        /// </summary>
        public IGCommand FillCommand(Dictionary<string, string> dic)
        {
            ComSocketConnect com = default(ComSocketConnect);
            if (((dic.Count > 0) 
                        && dic.ContainsKey("ConnectionID".ToLower())))
            {
                com.ConnectionID = GConvert.StringToObject<UIN>(dic["ConnectionID".ToLower()]);
            }

            return com;
        }

        /// <summary>
        /// Decodes only when a handler is attached, so bytes nobody listens for are never parsed.
        /// An exception from Decode or from a handler is caught and passed to GError.AddError with
        /// this method's name in front. Handlers after the one that threw are not invoked, because
        /// a multicast delegate stops at the first exception.
        /// </summary>
        public void Execute(IGConnection client, byte[] data)
        {
            try
            {
                if ((onCommand != null))
                {
                    ComSocketConnect com = Decode(data);
                    com.cl = client;
                    onCommand(com);
                }
            }

            catch (Exception ex)
            {
                GError.AddError(("ComSocketConnect.Execute " + ex.Message));
            }
        }

        /// <summary>
        /// Passes the command on without decoding it and without setting its client. A command of
        /// any other type is ignored.
        /// </summary>
        public void Execute(IGCommand com)
        {
            try
            {
                if (((onCommand != null)
                            && (com is ComSocketConnect)))
                {
                    onCommand(((ComSocketConnect)(com)));
                }
            }

            catch (Exception ex)
            {
                GError.AddError(("ComSocketConnect.Execute(IGCommand) " + ex.Message));
            }
        }

        public void ClearEvents()
        {
            onCommand = null;
        }

        /// <summary>
        /// Registers a default value, with its name, as the command for Commandid only if
        /// GCommands.ComList has no entry for that ID yet, so repeated AddEvent calls register it
        /// once.
        /// </summary>
        private static void addCommand()
        {
            if ((GCommands.ComList.ContainsKey(Commandid) == false))
            {
                GCommands.AddCommand(Commandid, default(ComSocketConnect));
                GCommands.AddCommandName(Commandid, "ComSocketConnect");
            }
        }

        /// <summary>
        /// Registers that default value first, then hands the handler to GCommands together with
        /// objID.
        /// </summary>
        public static void AddEvent(_ComSocketConnectEvent comEvent, UIN objID)
        {
            addCommand();
            GCommands.Add<ComSocketConnect, _ComSocketConnectEvent>(Commandid, comEvent, objID);
        }

        public static void AddEvent(_ComSocketConnectEvent comEvent)
        {
            addCommand();
            GCommands.Add(Commandid, comEvent);
        }

        public static void RemoveEvent(_ComSocketConnectEvent comEvent, UIN objID)
        {
            GCommands.Remove(Commandid, comEvent, objID);
        }

        public static void RemoveEvent(_ComSocketConnectEvent comEvent)
        {
            GCommands.Remove(Commandid, comEvent);
        }

        /// <summary>
        /// A handler of another delegate type is ignored without error.
        /// </summary>
        public void AddEvent<T>(T e)
        {
            if ((e is _ComSocketConnectEvent))
            {
                onCommand += ((_ComSocketConnectEvent)((object)(e)));
            }
        }

        public void RemoveEvent<T>(T e)
        {
            if ((e is _ComSocketConnectEvent))
            {
                onCommand -= ((_ComSocketConnectEvent)((object)(e)));
            }
        }

        /// <summary>
        /// Uses nothing of this value; the module ID goes straight to GCommands.RemoveByModule.
        /// </summary>
        public void RemoveModuleEvents(UIN dmid)
        {
            GCommands.RemoveByModule(dmid);
        }

        /// <summary>
        /// Under GCommands.ComLocker, records the handler with this command's ID in the module's
        /// list, creating the list on first use. It then adds the handler to this value's own
        /// chain. Other delegate types are ignored.
        /// </summary>
        public void AddEvent<T>(UIN dmid, T e)
        {
            if ((e is _ComSocketConnectEvent))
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

                    onCommand += ((_ComSocketConnectEvent)((object)(e)));
                }
            }
        }

        public void RemoveEvent<T>(UIN dmid, T e)
        {
        }

        /// <summary>
        /// The command ID goes out with Write and the two fields with WriteOptimized. Decode reads
        /// them back with ReadUIN and ReadOptimizedUIN in the same order.
        /// </summary>
        public byte[] Build()
        {
            using (GBufferWriter writer = new GBufferWriter())
            {
                writer.Write(CommandID);
                writer.WriteOptimized(CommandToID);
                writer.WriteOptimized(ConnectionID);
                return writer.ToArray();
            }
        }

        /// <summary>
        /// The WebSocket form is COM_CHAR_FIRST and the command ID, then CommandToID and
        /// ConnectionID, each behind a COM_CHAR_VALUE, closed by one more COM_CHAR_VALUE. Any
        /// protocol type other than WebSocket and Default gives null.
        /// </summary>
        public byte[] Build(GProtocolType pType)
        {
            if ((pType == GProtocolType.WebSocket))
            {
                return System.Text.Encoding.UTF8.GetBytes((GWebSocketProtocol.COM_CHAR_FIRST + CommandID) 
                            + (GWebSocketProtocol.COM_CHAR_VALUE + CommandToID) 
                            + (GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(ConnectionID)) 
                            + GWebSocketProtocol.COM_CHAR_VALUE);
            }
            else if ((pType == GProtocolType.Default))
            {
                return Build();
            }

            return null;
        }

        /// <summary>
        /// Gives a one-key object such as {"connectionid":"X"}, where X is ConnectionID's text with
        /// double quotes backslash-escaped. CommandToID is not included.
        /// </summary>
        public string BuildToString()
        {
            string ret = "{";
            ret = (ret + ("\"connectionid\":\"" + (ConnectionID.ToString().Replace("\"", "\\\"") + "\"")));
            ret += ("}");
            return ret;
        }

        /// <summary>
        /// The text form is recognised by GWebSocketProtocol.IsWebSocketProtocolData. Its first
        /// value, the command ID, is read and dropped, so the remaining values come in Build's
        /// order.
        /// </summary>
        public static ComSocketConnect Decode(byte[] data)
        {
            if (GWebSocketProtocol.IsWebSocketProtocolData(data))
            {
                string raw = System.Text.Encoding.UTF8.GetString(data);
                ComSocketConnect ret = default(ComSocketConnect);
                GWebSocketProtocol.GetNextValue(ref raw);
                ret.CommandToID = GWebSocketProtocol.GetNextValue(ref raw);
                ret.ConnectionID = GWebSocketProtocol.GetNextValue(ref raw);
                return ret;
            }

            using (GBufferReader reader = new GBufferReader(data))
            {
                // Reads past the command ID that Build wrote first.
                reader.ReadUIN();
				ComSocketConnect ret = new ComSocketConnect();
				ret.cl = null;
                ret.CommandToID = reader.ReadOptimizedUIN();
                ret.ConnectionID = reader.ReadOptimizedUIN();

                return ret;
            }
        }
    }
}
