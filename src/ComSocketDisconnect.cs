namespace GServer
{
    /// <summary>
    /// Member Data Field.
    /// </summary>
    public struct ComSocketDisconnect : IGCommand
    {
        /// <summary>
        /// The connection is never written to the wire; it is attached only on the receive path in
        /// Execute and is null after a bare Decode.
        /// </summary>
        private IGConnection cl; //IGConnection object
        /// <summary>
        /// Handlers live in this struct's own field, so only the copy registered through
        /// GCommands.AddCommand keeps them. A copy made before a handler was added never sees it.
        /// </summary>
        private _ComSocketDisconnectEvent onCommand;

        /// <summary>
        /// A member data field.
        /// </summary>
        public UIN ConnectionID;

        /// <summary>
        /// Command name.
        /// </summary>
        public static string Commandname
        {
            get
            {
                return "ComSocketDisconnect";
            }
        }

        /// <summary>
        /// Command ID.
        /// </summary>
        public static UIN Commandid
        {
            get
            {
                // The identifier is parsed again on every read. It must equal the id Build writes
                // first, which is also the registry key used to pick this type.
                return UIN.LoadFromString("42B22E1EFBBCB552");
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
            // This field is carried in both wire forms, but neither FillCommand overload sets it,
            // so filled commands keep the default value.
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
            return new string[]{GConvert.ObjectToString(this.ConnectionID, trueValue, falseValue)};
        }

        /// <summary>
        /// Gets the method for all member data fields of the data request type with a string.
        /// </summary>
        /// <returns>Member field list</returns>
        public string[] GetFieldNameList()
        {
            return new string[]{"ConnectionID"};
        }

        /// <summary>
        /// Fills the command data method.
        /// </summary>
        /// <param name="fieldList">Data request type member data field value list</param>
        /// <returns>Returns the command object</returns>
        public IGCommand FillCommand(string[] fieldList)
        {
            // With fewer than one value the result is the default command. A short list is not
            // treated as an error.
            if (fieldList.Length >= 1)
            {
                // Values are read by position. The order must match GetFieldNameList, where
                // ConnectionID is index 0.
                ComSocketDisconnect com = default(ComSocketDisconnect);
                com.ConnectionID = GConvert.StringToObject<UIN>(fieldList[0]);
                return com as IGCommand;
            }
            else
            {
                // This returns an all-default command, not null, so callers cannot tell an empty
                // input from a real one.
                return default(ComSocketDisconnect) as IGCommand;
            }
        }

        /// <summary>
        /// Fills the command data method.
        /// </summary>
        /// <param name="dic">Stores member dictionaries for request data types</param>
        /// <returns>Returns the command object</returns>
        public IGCommand FillCommand(System.Collections.Generic.Dictionary<string, string> dic)
        {
            //Define ComSocketDisconnect object instance
            ComSocketDisconnect obj = default(ComSocketDisconnect);
            // Keys are looked up in lower case. A dictionary filled with "ConnectionID" in its
            // original case matches nothing and leaves the field at its default.
            if (dic.Count > 0)
            {
                if (dic.ContainsKey("ConnectionID".ToLower())) { obj.ConnectionID = GConvert.StringToObject<UIN>(dic["ConnectionID".ToLower()]); }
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
                // Decoding is skipped when no handler is bound, so malformed data only fails when
                // someone is listening.
                if (this.onCommand != null)
                {
                    ComSocketDisconnect com = Decode(data);
                    // The connection is set on the decoded copy, not on this registry instance, so
                    // concurrent messages do not share it.
                    com.cl = client;
                    this.onCommand(com);
                }
            }
            catch (System.Exception ex)
            {
                // Errors from Decode and from the handler are logged and swallowed, so the caller
                // never sees the failure.
                GError.AddError("ComSocketDisconnect.Execute " + ex.Message);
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
                // The type test drops commands of any other type without a log entry.
                if (this.onCommand != null && com is ComSocketDisconnect)
                {
                    this.onCommand((ComSocketDisconnect)com);
                }
            }
            catch (System.Exception ex)
            {
                GError.AddError("ComSocketDisconnect.Execute(IGCommand) " + ex.Message);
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
            // This check runs outside GCommands.ComLocker, so two threads registering together can
            // both pass the test.
            if (!GCommands.ComList.ContainsKey(ComSocketDisconnect.Commandid))
            {
                // A fresh default instance is stored. Later handler additions go to that stored
                // copy through the instance AddEvent methods.
                GCommands.AddCommand(ComSocketDisconnect.Commandid, new ComSocketDisconnect());
                GCommands.AddCommandName(ComSocketDisconnect.Commandid, "ComSocketDisconnect");
            }
        }

        /// <summary>
        /// Add command association event method "object ID".
        /// </summary>
        /// <param name="comEvent">Bind data event method</param>
        /// <param name="objID">Data request type target object ID</param>
        public static void AddEvent(_ComSocketDisconnectEvent comEvent, UIN objID)
        {
            // The command is registered before the handler is bound, so that Execute can reach the
            // type by its id.
            addCommand();
            GCommands.Add<ComSocketDisconnect, _ComSocketDisconnectEvent>(ComSocketDisconnect.Commandid, comEvent, objID);
        }

        /// <summary>
        /// Add command association event method "without object ID".
        /// </summary>
        /// <param name="comEvent">Bind data event method</param>
        public static void AddEvent(_ComSocketDisconnectEvent comEvent)
        {
            addCommand();
            GCommands.Add<_ComSocketDisconnectEvent>(ComSocketDisconnect.Commandid, comEvent);
        }

        /// <summary>
        /// Remove the command association event method "object ID".
        /// </summary>
        /// <param name="comEvent">Bind data event method</param>
        /// <param name="objID">Data request type target object ID</param>
        public static void RemoveEvent(_ComSocketDisconnectEvent comEvent, UIN objID)
        {
            GCommands.Remove<_ComSocketDisconnectEvent>(ComSocketDisconnect.Commandid, comEvent, objID);
        }

        /// <summary>
        /// Remove the command association event method "without object ID".
        /// </summary>
        /// <param name="comEvent">Bind data event method</param>
        public static void RemoveEvent(_ComSocketDisconnectEvent comEvent)
        {
            GCommands.Remove<_ComSocketDisconnectEvent>(ComSocketDisconnect.Commandid, comEvent);
        }

        /// <summary>
        /// Add command execution methods.
        /// </summary>
        /// <param name="e">Command execution method</param>
        public void AddEvent<T>(T e)
        {
            // Other delegate types are ignored without any error.
            if (e is _ComSocketDisconnectEvent) { this.onCommand += e as _ComSocketDisconnectEvent; }
        }

        /// <summary>
        /// Remove the command execution method.
        /// </summary>
        /// <param name="e">Command execution method</param>
        public void RemoveEvent<T>(T e)
        {
            if (e is _ComSocketDisconnectEvent) { this.onCommand -= e as _ComSocketDisconnectEvent; }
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
            if (e is _ComSocketDisconnectEvent)
            {
                // The lock covers both the module list and the delegate field, so one module's
                // bookkeeping and the bound handler change together.
                lock (GCommands.ComLocker)
                {
                    if (!GCommands.OnCommandList.ContainsKey(dmid))
                    {
                        GCommands.OnCommandList[dmid] = new System.Collections.Generic.List<GModuleCommandItem>();
                    }
                    // The item records the handler under its module so that RemoveByModule can
                    // unbind it later.
                    GCommands.OnCommandList[dmid].Add(new GModuleCommandItem(){CommandID = this.CommandID, CommandEvent = e});
                    this.onCommand += e as _ComSocketDisconnectEvent;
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
            // The field order here is the wire contract. Decode must read the same fields in the
            // same order: id, target, then ConnectionID.
            using (var bw = new GBufferWriter())
            {
                // The command id is written plainly while the other fields use the optimized form.
                // Decode mirrors this with ReadUIN followed by ReadOptimizedUIN.
                bw.Write(this.CommandID);
                bw.WriteOptimized(this.CommandToID);
                bw.WriteOptimized(this.ConnectionID);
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
                    // In the text form every value, including the last, is followed by
                    // COM_CHAR_VALUE. Decode depends on this to split the values with
                    // GetNextValue.
                    return System.Text.Encoding.UTF8.GetBytes(
                        GWebSocketProtocol.COM_CHAR_FIRST + this.CommandID + GWebSocketProtocol.COM_CHAR_VALUE + this.CommandToID + GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(this.ConnectionID) + GWebSocketProtocol.COM_CHAR_VALUE
                    );
                default:
                    // Any protocol other than Normal and WebSocket yields null rather than bytes.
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
            // Only double quotes are escaped. Backslashes and control characters pass through
            // unchanged.
            json += "\"connectionid\":\"" + this.ConnectionID.ToString().Replace("\"", "\\\"") + "\"";
            json += "}";
            return json;
        }

        /// <summary>
        /// Decode the command from binary data.
        /// </summary>
        /// <param name="data">Binary data</param>
        /// <returns>Command object</returns>
        public static ComSocketDisconnect Decode(byte[] data)
        {
            // Text data is checked first. Anything that fails the test is parsed as binary, with
            // no further check.
            if (GWebSocketProtocol.IsWebSocketProtocolData(data))
            {
                var rstr = System.Text.Encoding.UTF8.GetString(data);
                ComSocketDisconnect com = default(ComSocketDisconnect);
                // The first value is the command id. It is skipped here because the dispatcher has
                // already chosen this type.
                GWebSocketProtocol.GetNextValue(ref rstr);
                com.CommandToID = (UIN)GWebSocketProtocol.GetNextValue(ref rstr);
                com.ConnectionID = (UIN)GWebSocketProtocol.GetNextValue(ref rstr);
                return com;
            }
            using (var br = new GBufferReader(data))
            {
                // The leading id is read only to move past it. Its value is not compared with
                // Commandid.
                br.ReadUIN();
                ComSocketDisconnect com = default(ComSocketDisconnect); 
                com.cl = null;
                com.CommandToID = br.ReadOptimizedUIN();
                com.ConnectionID = br.ReadOptimizedUIN();
                return com;
            }
        }
    }
}
