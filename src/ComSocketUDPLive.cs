namespace GServer
{
    /// <summary>
    /// Member Data Field.
    /// </summary>
    public struct ComSocketUDPLive : IGCommand
    {
        /// <summary>
        /// The connection is not serialized; it is set only when Execute receives data.
        /// </summary>
        private IGConnection cl; //IGConnection object
        /// <summary>
        /// Handlers are held per struct copy. Only the instance stored by addCommand accumulates
        /// them.
        /// </summary>
        private _ComSocketUDPLiveEvent onCommand;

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
                return "ComSocketUDPLive";
            }
        }

        /// <summary>
        /// Command ID.
        /// </summary>
        public static UIN Commandid
        {
            get
            {
                // This must match the id written first by Build, because dispatch looks the type
                // up by it.
                return UIN.LoadFromString("49D95CE0008C90AE");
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
            // Neither FillCommand overload sets this field, so a filled command keeps the default
            // target.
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
            // The order of these names defines the positional order that FillCommand(string[])
            // expects: IP, Port, HostID, HostName.
            return new string[]{"IP", "Port", "HostID", "HostName"};
        }

        /// <summary>
        /// Fills the command data method.
        /// </summary>
        /// <param name="fieldList">Data request type member data field value list</param>
        /// <returns>Returns the command object</returns>
        public IGCommand FillCommand(string[] fieldList)
        {
            // Fewer than four values gives a default command with every field unset, including a
            // null IP and HostName.
            if (fieldList.Length >= 4)
            {
                ComSocketUDPLive com = default(ComSocketUDPLive);
                com.IP = GConvert.StringToObject<string>(fieldList[0]);
                // The port is converted by GConvert. How a non-number is handled depends on that
                // helper.
                com.Port = GConvert.StringToObject<int>(fieldList[1]);
                com.HostID = GConvert.StringToObject<UIN>(fieldList[2]);
                com.HostName = GConvert.StringToObject<string>(fieldList[3]);
                return com as IGCommand;
            }
            else
            {
                return default(ComSocketUDPLive) as IGCommand;
            }
        }

        /// <summary>
        /// Fills the command data method.
        /// </summary>
        /// <param name="dic">Stores member dictionaries for request data types</param>
        /// <returns>Returns the command object</returns>
        public IGCommand FillCommand(System.Collections.Generic.Dictionary<string, string> dic)
        {
            //Define ComSocketUDPLive object instance
            ComSocketUDPLive obj = default(ComSocketUDPLive);
            // Keys must be lower case, for example "hostid" and not "HostID". Missing keys leave
            // their fields at the default.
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
                // Without a bound handler the data is not even decoded.
                if (this.onCommand != null)
                {
                    ComSocketUDPLive com = Decode(data);
                    com.cl = client;
                    // The handler receives a copy holding the sending connection. Changes it makes
                    // to that copy do not reach this instance.
                    this.onCommand(com);
                }
            }
            catch (System.Exception ex)
            {
                // Decode and handler failures both end up here, so a bad Port string is only
                // logged.
                GError.AddError("ComSocketUDPLive.Execute " + ex.Message);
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
                if (this.onCommand != null && com is ComSocketUDPLive)
                {
                    this.onCommand((ComSocketUDPLive)com);
                }
            }
            catch (System.Exception ex)
            {
                GError.AddError("ComSocketUDPLive.Execute(IGCommand) " + ex.Message);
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
            // The contains-then-add pair is not under GCommands.ComLocker, so simultaneous first
            // registrations can both pass the check.
            if (!GCommands.ComList.ContainsKey(ComSocketUDPLive.Commandid))
            {
                GCommands.AddCommand(ComSocketUDPLive.Commandid, new ComSocketUDPLive());
                GCommands.AddCommandName(ComSocketUDPLive.Commandid, "ComSocketUDPLive");
            }
        }

        /// <summary>
        /// Add command association event method "object ID".
        /// </summary>
        /// <param name="comEvent">Bind data event method</param>
        /// <param name="objID">Data request type target object ID</param>
        public static void AddEvent(_ComSocketUDPLiveEvent comEvent, UIN objID)
        {
            // The command must be registered first so that incoming data for this id finds the
            // type.
            addCommand();
            GCommands.Add<ComSocketUDPLive, _ComSocketUDPLiveEvent>(ComSocketUDPLive.Commandid, comEvent, objID);
        }

        /// <summary>
        /// Add command association event method "without object ID".
        /// </summary>
        /// <param name="comEvent">Bind data event method</param>
        public static void AddEvent(_ComSocketUDPLiveEvent comEvent)
        {
            addCommand();
            GCommands.Add<_ComSocketUDPLiveEvent>(ComSocketUDPLive.Commandid, comEvent);
        }

        /// <summary>
        /// Remove the command association event method "object ID".
        /// </summary>
        /// <param name="comEvent">Bind data event method</param>
        /// <param name="objID">Data request type target object ID</param>
        public static void RemoveEvent(_ComSocketUDPLiveEvent comEvent, UIN objID)
        {
            GCommands.Remove<_ComSocketUDPLiveEvent>(ComSocketUDPLive.Commandid, comEvent, objID);
        }

        /// <summary>
        /// Remove the command association event method "without object ID".
        /// </summary>
        /// <param name="comEvent">Bind data event method</param>
        public static void RemoveEvent(_ComSocketUDPLiveEvent comEvent)
        {
            GCommands.Remove<_ComSocketUDPLiveEvent>(ComSocketUDPLive.Commandid, comEvent);
        }

        /// <summary>
        /// Add command execution methods.
        /// </summary>
        /// <param name="e">Command execution method</param>
        public void AddEvent<T>(T e)
        {
            // A delegate of any other type is ignored without any error.
            if (e is _ComSocketUDPLiveEvent) { this.onCommand += e as _ComSocketUDPLiveEvent; }
        }

        /// <summary>
        /// Remove the command execution method.
        /// </summary>
        /// <param name="e">Command execution method</param>
        public void RemoveEvent<T>(T e)
        {
            if (e is _ComSocketUDPLiveEvent) { this.onCommand -= e as _ComSocketUDPLiveEvent; }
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
            if (e is _ComSocketUDPLiveEvent)
            {
                // The lock keeps the module list and the delegate field consistent with each
                // other.
                lock (GCommands.ComLocker)
                {
                    if (!GCommands.OnCommandList.ContainsKey(dmid))
                    {
                        GCommands.OnCommandList[dmid] = new System.Collections.Generic.List<GModuleCommandItem>();
                    }
                    GCommands.OnCommandList[dmid].Add(new GModuleCommandItem(){CommandID = this.CommandID, CommandEvent = e});
                    this.onCommand += e as _ComSocketUDPLiveEvent;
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
            // The binary layout is the command id, the target, IP, Port, HostID, then HostName.
            // Decode reads the fields in exactly this order.
            using (var bw = new GBufferWriter())
            {
                bw.Write(this.CommandID);
                bw.WriteOptimized(this.CommandToID);
                bw.WriteOptimized(this.IP);
                // Port is written with the optimized int form and read back with
                // ReadOptimizedInt32. Both sides must change together.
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
                    // Each value is followed by COM_CHAR_VALUE, giving six separated values that
                    // Decode consumes in order.
                    return System.Text.Encoding.UTF8.GetBytes(
                        GWebSocketProtocol.COM_CHAR_FIRST + this.CommandID + GWebSocketProtocol.COM_CHAR_VALUE + this.CommandToID + GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(this.IP) + GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(this.Port) + GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(this.HostID) + GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(this.HostName) + GWebSocketProtocol.COM_CHAR_VALUE
                    );
                default:
                    // Unknown protocol types produce null.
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
            // A null IP, as left by a default or short-filled command, is written as "". The same
            // applies to HostName below.
            json += "\"ip\":\"" + (this.IP ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            // Port is emitted as a quoted string, for example "port":"8080", and not as a JSON
            // number.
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
        public static ComSocketUDPLive Decode(byte[] data)
        {
            // Data that fails the text test is read as binary with no further validation.
            if (GWebSocketProtocol.IsWebSocketProtocolData(data))
            {
                var rstr = System.Text.Encoding.UTF8.GetString(data);
                ComSocketUDPLive com = default(ComSocketUDPLive);
                // This skips the command id, which is already known from dispatch.
                GWebSocketProtocol.GetNextValue(ref rstr);
                com.CommandToID = (UIN)GWebSocketProtocol.GetNextValue(ref rstr);
                com.IP = GWebSocketProtocol.GetNextValue(ref rstr);
                // Convert.ToInt32 throws on a value that is not numeric or is out of range. Inside
                // Execute that exception is only logged.
                com.Port = System.Convert.ToInt32(GWebSocketProtocol.GetNextValue(ref rstr));
                com.HostID = (UIN)GWebSocketProtocol.GetNextValue(ref rstr);
                com.HostName = GWebSocketProtocol.GetNextValue(ref rstr);
                return com;
            }
            using (var br = new GBufferReader(data))
            {
                // The id is consumed only to advance the reader. It is never checked.
                br.ReadUIN();
                ComSocketUDPLive com = default(ComSocketUDPLive); 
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
