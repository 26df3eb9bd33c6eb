namespace GServer
{
    /// <summary>
    /// Member Data Field.
    /// </summary>
    public struct ComSocketInfo : IGCommand
    {
        /// <summary>
        /// The connection is filled in only by Execute and is never encoded.
        /// </summary>
        private IGConnection cl; //IGConnection object
        /// <summary>
        /// Each struct copy keeps its own delegate. Only the instance kept by the registry receives
        /// the handlers added later.
        /// </summary>
        private _ComSocketInfoEvent onCommand;

        /// <summary>
        /// A member data field.
        /// </summary>
        public string IP;

        /// <summary>
        /// A member data field.
        /// </summary>
        public int Port;

        /// <summary>
        /// A member data field.
        /// </summary>
        public UIN HostID;

        /// <summary>
        /// A member data field.
        /// </summary>
        public string HostName;

        /// <summary>
        /// Command name.
        /// </summary>
        public static string Commandname
        {
            get
            {
                return "ComSocketInfo";
            }
        }

        /// <summary>
        /// Command ID.
        /// </summary>
        public static UIN Commandid
        {
            get
            {
                // This must match the first value Build writes, because the dispatcher keys this
                // type by it.
                return UIN.LoadFromString("4C9B8F4DE0F9361B");
            }
        }

        /// <summary>
        /// Data request type command ID.
        /// </summary>
        public UIN CommandID
        {
            get
            {
                return Commandid;
            }
        }

        /// <summary>
        /// Data request type target object ID.
        /// </summary>
        public UIN CommandToID
        {
            // Both encodings carry this field, but FillCommand leaves it at the default.
            get;
            set;
        }

        /// <summary>
        /// Data request type command name.
        /// </summary>
        public string CommandName
        {
            get
            {
                return Commandname;
            }
        }

        /// <summary>
        /// Returns a command to the object.
        /// </summary>
        public IGConnection Client
        {
            get
            {
                return this.cl;
            }
            set
            {
                this.cl = value;
            }
        }

        /// <summary>
        /// Command name.
        /// </summary>
        /// <returns>Command name</returns>
        public override string ToString()
        {
            return Commandname;
        }

        /// <summary>
        /// Gets the method for all member data fields of the data request type with a string.
        /// </summary>
        /// <param name="trueValue">Bool value is true deposit</param>
        /// <param name="falseValue">Bool value is false deposit</param>
        /// <returns>Member value of data fields</returns>
        public string[] GetFieldValueList(string trueValue, string falseValue)
        {
            return new string[]{GConvert.ObjectToString(this.IP, trueValue, falseValue), GConvert.ObjectToString(this.Port, trueValue, falseValue), GConvert.ObjectToString(this.HostID, trueValue, falseValue), GConvert.ObjectToString(this.HostName, trueValue, falseValue)};
        }

        /// <summary>
        /// Gets the method for all member data fields of the data request type with a string.
        /// </summary>
        /// <returns>Member field list</returns>
        public string[] GetFieldNameList()
        {
            // These names fix the index order that FillCommand(string[]) reads.
            return new string[]{"IP", "Port", "HostID", "HostName"};
        }

        /// <summary>
        /// Fills the command data method.
        /// </summary>
        /// <param name="fieldList">Data request type member data field value list</param>
        /// <returns>Returns the command object</returns>
        public IGCommand FillCommand(string[] fieldList)
        {
            // When fewer than four values are given, the result is an all-default command with a
            // null IP and HostName.
            if (fieldList.Length >= 4)
            {
                ComSocketInfo com = default(ComSocketInfo);
                com.IP = GConvert.StringToObject<string>(fieldList[0]);
                com.Port = GConvert.StringToObject<int>(fieldList[1]);
                com.HostID = GConvert.StringToObject<UIN>(fieldList[2]);
                com.HostName = GConvert.StringToObject<string>(fieldList[3]);
                return com as IGCommand;
            }
            else
            {
                return default(ComSocketInfo) as IGCommand;
            }
        }

        /// <summary>
        /// Fills the command data method.
        /// </summary>
        /// <param name="dic">Stores member dictionaries for request data types</param>
        /// <returns>Returns the command object</returns>
        public IGCommand FillCommand(System.Collections.Generic.Dictionary<string, string> dic)
        {
            //实例化ComSocketInfo对象
            ComSocketInfo obj = default(ComSocketInfo);
            // Lookups use the lower-cased names such as "ip" and "port". Keys in any other case
            // are ignored.
            if (dic.Count > 0)
            {
                if (dic.ContainsKey("IP".ToLower())) { obj.IP = GConvert.StringToObject<string>(dic["IP".ToLower()]); }
                if (dic.ContainsKey("Port".ToLower())) { obj.Port = GConvert.StringToObject<int>(dic["Port".ToLower()]); }
                if (dic.ContainsKey("HostID".ToLower())) { obj.HostID = GConvert.StringToObject<UIN>(dic["HostID".ToLower()]); }
                if (dic.ContainsKey("HostName".ToLower())) { obj.HostName = GConvert.StringToObject<string>(dic["HostName".ToLower()]); }
            }
            return obj as IGCommand;
        }

        /// <summary>
        /// Command execution method.
        /// </summary>
        /// <param name='client'>IGConnection object</param>
        /// <param name='data'>Received data</param>
        public void Execute(IGConnection client, byte[] data)
        {
            try
            {
                // Data is decoded only when a handler is bound.
                if (this.onCommand != null)
                {
                    ComSocketInfo com = Decode(data);
                    // The sender is attached to the decoded copy only, leaving the registry
                    // instance untouched.
                    com.cl = client;
                    this.onCommand(com);
                }
            }
            catch (System.Exception ex)
            {
                // Decode errors, such as a bad port value, and handler exceptions are logged and
                // do not propagate.
                GError.AddError("ComSocketInfo.Execute " + ex.Message);
            }
        }

        /// <summary>
        /// Command execution method.
        /// </summary>
        /// <param name='com'>Command object to be executed</param>
        public void Execute(IGCommand com)
        {
            try
            {
                if (this.onCommand != null && com is ComSocketInfo)
                {
                    this.onCommand((ComSocketInfo)com);
                }
            }
            catch (System.Exception ex)
            {
                GError.AddError("ComSocketInfo.Execute(IGCommand) " + ex.Message);
            }
        }

        /// <summary>
        /// Clears the event object.
        /// </summary>
        public void ClearEvents()
        {
            this.onCommand = null;
        }

        private static void addCommand()
        {
            // The check and the add run outside GCommands.ComLocker, so registration is not
            // atomic.
            if (!GCommands.ComList.ContainsKey(ComSocketInfo.Commandid))
            {
                GCommands.AddCommand(ComSocketInfo.Commandid, new ComSocketInfo());
                GCommands.AddCommandName(ComSocketInfo.Commandid, "ComSocketInfo");
            }
        }

        /// <summary>
        /// Add command association event method "object ID".
        /// </summary>
        /// <param name="comEvent">Bind data event method</param>
        /// <param name="objID">Data request type target object ID</param>
        public static void AddEvent(_ComSocketInfoEvent comEvent, UIN objID)
        {
            // Registration must come first so that dispatch can find the type by its id.
            addCommand();
            GCommands.Add<ComSocketInfo, _ComSocketInfoEvent>(ComSocketInfo.Commandid, comEvent, objID);
        }

        /// <summary>
        /// Add command association event method "without object ID".
        /// </summary>
        /// <param name="comEvent">Bind data event method</param>
        public static void AddEvent(_ComSocketInfoEvent comEvent)
        {
            addCommand();
            GCommands.Add<_ComSocketInfoEvent>(ComSocketInfo.Commandid, comEvent);
        }

        /// <summary>
        /// Remove the command association event method "object ID".
        /// </summary>
        /// <param name="comEvent">Bind data event method</param>
        /// <param name="objID">Data request type target object ID</param>
        public static void RemoveEvent(_ComSocketInfoEvent comEvent, UIN objID)
        {
            GCommands.Remove<_ComSocketInfoEvent>(ComSocketInfo.Commandid, comEvent, objID);
        }

        /// <summary>
        /// Remove the command association event method "without object ID".
        /// </summary>
        /// <param name="comEvent">Bind data event method</param>
        public static void RemoveEvent(_ComSocketInfoEvent comEvent)
        {
            GCommands.Remove<_ComSocketInfoEvent>(ComSocketInfo.Commandid, comEvent);
        }

        /// <summary>
        /// Add command execution methods.
        /// </summary>
        /// <param name="e">Command execution method</param>
        public void AddEvent<T>(T e)
        {
            // Delegates of any other type are dropped without any error.
            if (e is _ComSocketInfoEvent) { this.onCommand += e as _ComSocketInfoEvent; }
        }

        /// <summary>
        /// Remove the command execution method.
        /// </summary>
        /// <param name="e">Command execution method</param>
        public void RemoveEvent<T>(T e)
        {
            if (e is _ComSocketInfoEvent) { this.onCommand -= e as _ComSocketInfoEvent; }
        }

        /// <summary>
        /// Remove all command execution methods of a module.
        /// </summary>
        /// <param name="dmid">Module ID</param>
        public void RemoveModuleEvents(UIN dmid)
        {
            GCommands.RemoveByModule(dmid);
        }

        /// <summary>
        /// Add command execution method to the module.
        /// </summary>
        /// <param name="dmid">Module ID</param>
        /// <param name="e">Command execution method</param>
        public void AddEvent<T>(UIN dmid, T e)
        {
            if (e is _ComSocketInfoEvent)
            {
                // Both the module bookkeeping and the delegate field change under one lock.
                lock (GCommands.ComLocker)
                {
                    if (!GCommands.OnCommandList.ContainsKey(dmid))
                    {
                        GCommands.OnCommandList[dmid] = new System.Collections.Generic.List<GModuleCommandItem>();
                    }
                    GCommands.OnCommandList[dmid].Add(new GModuleCommandItem(){CommandID = this.CommandID, CommandEvent = e});
                    this.onCommand += e as _ComSocketInfoEvent;
                }
            }
        }

        public void RemoveEvent<T>(UIN dmid, T e)
        {
        }

        /// <summary>
        /// Command construction method.
        /// </summary>
        /// <returns>Command binary data</returns>
        public byte[] Build()
        {
            // The field order is id, target, IP, Port, HostID, HostName. Decode must read the same
            // order.
            using (var bw = new GBufferWriter())
            {
                bw.Write(this.CommandID);
                bw.WriteOptimized(this.CommandToID);
                bw.WriteOptimized(this.IP);
                bw.WriteOptimized(this.Port);
                bw.WriteOptimized(this.HostID);
                bw.WriteOptimized(this.HostName);
                return bw.ToArray();
            }
        }

        /// <summary>
        /// Command construction method.
        /// </summary>
        /// <param name="pType">Protocol type</param>
        /// <returns>Command binary data</returns>
        public byte[] Build(GProtocolType pType)
        {
            switch (pType)
            {
                case GProtocolType.Default:
                    return this.Build();
                case GProtocolType.WebSocket:
                    // A COM_CHAR_VALUE follows every value, and Decode splits on it in the same
                    // field order.
                    return System.Text.Encoding.UTF8.GetBytes(
                        GWebSocketProtocol.COM_CHAR_FIRST + this.CommandID + GWebSocketProtocol.COM_CHAR_VALUE + this.CommandToID + GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(this.IP) + GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(this.Port) + GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(this.HostID) + GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(this.HostName) + GWebSocketProtocol.COM_CHAR_VALUE
                    );
                default:
                    // Any other protocol type returns null.
                    return null;
            }
        }

        /// <summary>
        /// Build command data return string.
        /// </summary>
        /// <returns>Command binary data's string representation</returns>
        public string BuildToString()
        {
            string json = "{";
            // A null IP or HostName, as left by a default or short-filled command, is written as "".
            json += "\"ip\":\"" + (this.IP ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            // The port is written quoted, for example "port":"80".
            json += ",\"port\":\"" + this.Port.ToString().Replace("\"", "\\\"") + "\"";
            json += ",\"hostid\":\"" + this.HostID.ToString().Replace("\"", "\\\"") + "\"";
            json += ",\"hostname\":\"" + (this.HostName ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            json += "}";
            return json;
        }

        /// <summary>
        /// Decode the command from binary data.
        /// </summary>
        /// <param name="data">Binary data</param>
        /// <returns>Command object</returns>
        public static ComSocketInfo Decode(byte[] data)
        {
            // Data that is not recognized as text is parsed as binary, with nothing else checked.
            if (GWebSocketProtocol.IsWebSocketProtocolData(data))
            {
                var rstr = System.Text.Encoding.UTF8.GetString(data);
                ComSocketInfo com = default(ComSocketInfo);
                // This discards the command id, which dispatch has already matched.
                GWebSocketProtocol.GetNextValue(ref rstr);
                com.CommandToID = (UIN)GWebSocketProtocol.GetNextValue(ref rstr);
                com.IP = GWebSocketProtocol.GetNextValue(ref rstr);
                // A port that is not numeric or is out of range makes Convert.ToInt32 throw.
                com.Port = System.Convert.ToInt32(GWebSocketProtocol.GetNextValue(ref rstr));
                com.HostID = (UIN)GWebSocketProtocol.GetNextValue(ref rstr);
                com.HostName = GWebSocketProtocol.GetNextValue(ref rstr);
                return com;
            }
            using (var br = new GBufferReader(data))
            {
                // The id is read only to skip past it, and its value is not verified.
                br.ReadUIN();
                ComSocketInfo com = default(ComSocketInfo); 
                com.cl = null;
                com.CommandToID = br.ReadOptimizedUIN();
                com.IP = br.ReadOptimizedString();
                com.Port = br.ReadOptimizedInt32();
                com.HostID = br.ReadOptimizedUIN();
                com.HostName = br.ReadOptimizedString();
                return com;
            }
        }
    }
}
