/*
 * Defines three command value types for a shared file, each implementing IGCommand: one sets a
 * file with its bytes and a client id, one updates a file by name, and one gets a file by name for
 * a client id. Each type converts its fields to and from three forms: a positional or keyed string
 * list, a binary buffer, and a WebSocket text frame; it can also render them as JSON-like text. A
 * static AddEvent first registers a default instance and name under the fixed command id in
 * GCommands, then hands over the handler. Incoming bytes reach Execute, which runs Decode,
 * attaches the connection and invokes the handler delegate held in the value. Build and Decode
 * must write and read the fields in the same order for each form.
 */
namespace GServer
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    
    /// <summary>
    /// Carries a file name, the file's bytes and a client id. As a struct, its client and handler
    /// delegate belong to each copy, not to a shared object.
    /// </summary>
    public struct ComSharedSetFile : IGCommand
    {
        
        /// <summary>
        /// Set by Execute(IGConnection, byte[]) on the decoded copy or through Client; Decode
        /// leaves it null.
        /// </summary>
        private IGConnection cl;

        /// <summary>
        /// Combining with += or -= creates a new delegate, so copies of this struct taken earlier
        /// keep the old handler list.
        /// </summary>
        private _ComSharedSetFileEvent onCommand;

        public string FileName;

        public byte[] FileData;

        public UIN ClientID;

        public static string Commandname
        {
            get
            {
                return "ComSharedSetFile";
            }
        }

        /// <summary>
        /// Parsed from the string on every get; the id is written first in both wire forms and is
        /// the key used with GCommands.
        /// </summary>
        public static UIN Commandid
        {
            get
            {
                return UIN.LoadFromString("55AB05D63A400002");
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
        /// Written second in both wire forms; neither FillCommand overload sets it, so it stays
        /// default there.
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
        /// The order of values matches GetFieldNameList and the positional FillCommand, so the
        /// three must change together.
        /// </summary>
        public string[] GetFieldValueList(string trueValue, string falseValue)
        {
            return new string[] {
                GConvert.ObjectToString(FileName, trueValue, falseValue),
                GConvert.ObjectToString(FileData, trueValue, falseValue),
                GConvert.ObjectToString(ClientID, trueValue, falseValue)};
        }

        public string[] GetFieldNameList()
        {
            return new string[] {
                "FileName",
                "FileData",
                "ClientID"};
        }

        /// <summary>
        /// Reads fields by position, so at least three entries are needed and extras are ignored;
        /// with fewer, every field stays default (null name and data). CommandToID and the client
        /// are never set here.
        /// </summary>
        public IGCommand FillCommand(string[] fieldList)
        {
            if ((fieldList.Length >= 3))
            {
                ComSharedSetFile com = default(ComSharedSetFile);
                com.FileName = GConvert.StringToObject<string>(fieldList[0]);
                com.FileData = GConvert.StringToObject<byte[]>(fieldList[1]);
                com.ClientID = GConvert.StringToObject<UIN>(fieldList[2]);
                return com;
            }
            else
            {
                return default(ComSharedSetFile);
            }
        }

        /// <summary>
        /// Keys are looked up in lower case ("filename", "filedata", "clientid"); a missing key
        /// leaves that field default, and an empty dictionary returns an all-default command.
        /// </summary>
        public IGCommand FillCommand(Dictionary<string, string> dic)
        {
            ComSharedSetFile com = default(ComSharedSetFile);
            if ((dic.Count > 0))
            {
                if (dic.ContainsKey("FileName".ToLower()))
                {
                    com.FileName = GConvert.StringToObject<string>(dic["FileName".ToLower()]);
                }

                if (dic.ContainsKey("FileData".ToLower()))
                {
                    com.FileData = GConvert.StringToObject<byte[]>(dic["FileData".ToLower()]);
                }

                if (dic.ContainsKey("ClientID".ToLower()))
                {
                    com.ClientID = GConvert.StringToObject<UIN>(dic["ClientID".ToLower()]);
                }

            }

            return com;
        }

        /// <summary>
        /// Decoding happens only when a handler is attached, so with none the data is not parsed at
        /// all. Any exception from Decode or the handler is logged with this prefix and swallowed,
        /// so the caller sees no failure.
        /// </summary>
        public void Execute(IGConnection client, byte[] data)
        {
            try
            {
                if ((onCommand != null))
                {
                    ComSharedSetFile com = Decode(data);
                    // The connection is attached here because Decode always returns a copy with no
                    // client; handlers read it through Client.
                    com.cl = client;
                    onCommand(com);
                }
            }

            catch (Exception ex)
            {
                GError.AddError(("ComSharedSetFile.Execute " + ex.Message));
            }
        }

        /// <summary>
        /// Forwards an already built command without touching its client; a command of any other
        /// type is ignored silently.
        /// </summary>
        public void Execute(IGCommand com)
        {
            try
            {
                if (((onCommand != null)
                            && (com is ComSharedSetFile)))
                {
                    onCommand(((ComSharedSetFile)(com)));
                }
            }

            catch (Exception ex)
            {
                GError.AddError(("ComSharedSetFile.Execute(IGCommand) " + ex.Message));
            }
        }

        public void ClearEvents()
        {
            onCommand = null;
        }

        /// <summary>
        /// Registers a default instance and the name once per id; the ContainsKey check makes
        /// repeated AddEvent calls register only on the first.
        /// </summary>
        private static void addCommand()
        {
            if ((GCommands.ComList.ContainsKey(Commandid) == false))
            {
                GCommands.AddCommand(Commandid, default(ComSharedSetFile));
                GCommands.AddCommandName(Commandid, "ComSharedSetFile");
            }
        }

        /// <summary>
        /// Makes sure the command is registered, then passes the handler and object id to
        /// GCommands.
        /// </summary>
        public static void AddEvent(_ComSharedSetFileEvent comEvent, UIN objID)
        {
            addCommand();
            GCommands.Add<ComSharedSetFile, _ComSharedSetFileEvent>(Commandid, comEvent, objID);
        }

        /// <summary>
        /// Same as the overload above but without an object id.
        /// </summary>
        public static void AddEvent(_ComSharedSetFileEvent comEvent)
        {
            addCommand();
            GCommands.Add(Commandid, comEvent);
        }

        public static void RemoveEvent(_ComSharedSetFileEvent comEvent, UIN objID)
        {
            GCommands.Remove(Commandid, comEvent, objID);
        }

        public static void RemoveEvent(_ComSharedSetFileEvent comEvent)
        {
            GCommands.Remove(Commandid, comEvent);
        }

        /// <summary>
        /// A T that is not this command's delegate type is ignored silently. The cast goes through
        /// object because a generic T cannot convert straight to the delegate type. Only this
        /// struct value's field changes.
        /// </summary>
        public void AddEvent<T>(T e)
        {
            if ((e is _ComSharedSetFileEvent))
            {
                onCommand += ((_ComSharedSetFileEvent)((object)(e)));
            }
        }

        public void RemoveEvent<T>(T e)
        {
            if ((e is _ComSharedSetFileEvent))
            {
                onCommand -= ((_ComSharedSetFileEvent)((object)(e)));
            }
        }

        /// <summary>
        /// Only the module id is passed, with no command id, so the call is not narrowed to this
        /// command.
        /// </summary>
        public void RemoveModuleEvents(UIN dmid)
        {
            GCommands.RemoveByModule(dmid);
        }

        /// <summary>
        /// Under ComLocker, creates the module's list on first use, appends an item pairing this
        /// command id with the handler, then also attaches the handler to this value; both changes
        /// happen inside the lock.
        /// </summary>
        public void AddEvent<T>(UIN dmid, T e)
        {
            if ((e is _ComSharedSetFileEvent))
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

                    onCommand += ((_ComSharedSetFileEvent)((object)(e)));
                }
            }
        }

        public void RemoveEvent<T>(UIN dmid, T e)
        {
        }

        /// <summary>
        /// Binary layout: the command id written in full, then CommandToID, FileName, FileData and
        /// ClientID in optimized form. Decode reads in this same order, so adding or moving a field
        /// means changing both.
        /// </summary>
        public byte[] Build()
        {
            using (GBufferWriter writer = new GBufferWriter())
            {
                writer.Write(CommandID);
                writer.WriteOptimized(CommandToID);
                writer.WriteOptimized(FileName);
                writer.WriteOptimized(FileData);
                writer.WriteOptimized(ClientID);
                return writer.ToArray();
            }
        }

        /// <summary>
        /// The WebSocket form is UTF-8 text: COM_CHAR_FIRST and the id, then each value behind
        /// COM_CHAR_VALUE, closed by COM_CHAR_END; the field values pass through BuildValue. Any
        /// protocol type other than WebSocket or Default returns null.
        /// </summary>
        public byte[] Build(GProtocolType pType)
        {
            if ((pType == GProtocolType.WebSocket))
            {
                return System.Text.Encoding.UTF8.GetBytes((GWebSocketProtocol.COM_CHAR_FIRST + CommandID) 
                            + (GWebSocketProtocol.COM_CHAR_VALUE + CommandToID) 
                            + (GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(FileName)) 
                            + (GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(FileData)) 
                            + (GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(ClientID)) 
                            + GWebSocketProtocol.COM_CHAR_END);
            }
            else if ((pType == GProtocolType.Default))
            {
                return Build();
            }

            return null;
        }

        /// <summary>
        /// Builds JSON-like text with lower-case keys. A null FileName is written as empty, and
        /// backslashes and quotes in it are escaped, so a"b becomes a\"b. The client id has only
        /// its quotes escaped, and the data text from GConvert.ToString is inserted as it is.
        /// </summary>
        public string BuildToString()
        {
            string ret = "{";
            ret = (ret + ("\"filename\":\"" + ((FileName ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"")));
            ret = (ret + ("," + ("\"filedata\":\"" + (GConvert.ToString(FileData, "byte[]") + "\""))));
            ret = (ret + ("," + ("\"clientid\":\"" + (ClientID.ToString().Replace("\"", "\\\"") + "\""))));
            ret += ("}");
            return ret;
        }

        /// <summary>
        /// Picks the text path or the binary path depending on IsWebSocketProtocolData.
        /// </summary>
        public static ComSharedSetFile Decode(byte[] data)
        {
            if (GWebSocketProtocol.IsWebSocketProtocolData(data))
            {
                string raw = System.Text.Encoding.UTF8.GetString(data);
                ComSharedSetFile ret = default(ComSharedSetFile);
                // Each GetNextValue consumes one value from raw; this first one is the command id,
                // read and discarded so the fields line up.
                GWebSocketProtocol.GetNextValue(ref raw);
                ret.CommandToID = GWebSocketProtocol.GetNextValue(ref raw);
                ret.FileName = GWebSocketProtocol.GetNextValue(ref raw);
                // The data value comes back as text, and its UTF-8 bytes become FileData.
                ret.FileData = System.Text.Encoding.UTF8.GetBytes(GWebSocketProtocol.GetNextValue(ref raw));
                ret.ClientID = GWebSocketProtocol.GetNextValue(ref raw);
                return ret;
            }

            using (GBufferReader reader = new GBufferReader(data))
            {
                // The leading id is read with plain ReadUIN to mirror Write in Build and is
                // discarded; the remaining reads follow Build's order.
                reader.ReadUIN();
				ComSharedSetFile ret = new ComSharedSetFile();
				ret.cl = null;
                ret.CommandToID = reader.ReadOptimizedUIN();
                ret.FileName = reader.ReadOptimizedString();
                ret.FileData = reader.ReadOptimizedBytes();
                ret.ClientID = reader.ReadOptimizedUIN();

                return ret;
            }
        }
    }

    /// <summary>
    /// Carries only a file name and follows the same registration, dispatch and encoding pattern as
    /// the set command.
    /// </summary>
    public struct ComSharedUpdateFile : IGCommand
    {
        
        private IGConnection cl;

        /// <summary>
        /// Per-copy handler list; += on one copy does not reach earlier copies.
        /// </summary>
        private _ComSharedUpdateFileEvent onCommand;

        public string FileName;

        public static string Commandname
        {
            get
            {
                return "ComSharedUpdateFile";
            }
        }

        public static UIN Commandid
        {
            get
            {
                return UIN.LoadFromString("813A055564030064");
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

        public string[] GetFieldValueList(string trueValue, string falseValue)
        {
            return new string[] {
                GConvert.ObjectToString(FileName, trueValue, falseValue)};
        }

        public string[] GetFieldNameList()
        {
            return new string[] {
                "FileName"};
        }

        /// <summary>
        /// One entry is enough; an empty array returns a command whose FileName is null.
        /// </summary>
        public IGCommand FillCommand(string[] fieldList)
        {
            if ((fieldList.Length >= 1))
            {
                ComSharedUpdateFile com = default(ComSharedUpdateFile);
                com.FileName = GConvert.StringToObject<string>(fieldList[0]);
                return com;
            }
            else
            {
                return default(ComSharedUpdateFile);
            }
        }

        /// <summary>
        /// Only the lower-case key "filename" is read; an empty dictionary or a missing key gives a
        /// null FileName.
        /// </summary>
        public IGCommand FillCommand(Dictionary<string, string> dic)
        {
            ComSharedUpdateFile com = default(ComSharedUpdateFile);
            if (((dic.Count > 0) 
                        && dic.ContainsKey("FileName".ToLower())))
            {
                com.FileName = GConvert.StringToObject<string>(dic["FileName".ToLower()]);
            }

            return com;
        }

        /// <summary>
        /// Parses only when a handler exists, attaches the connection to the decoded copy, and logs
        /// and swallows any exception.
        /// </summary>
        public void Execute(IGConnection client, byte[] data)
        {
            try
            {
                if ((onCommand != null))
                {
                    ComSharedUpdateFile com = Decode(data);
                    com.cl = client;
                    onCommand(com);
                }
            }

            catch (Exception ex)
            {
                GError.AddError(("ComSharedUpdateFile.Execute " + ex.Message));
            }
        }

        /// <summary>
        /// Passes the command on unchanged; values of any other type are ignored.
        /// </summary>
        public void Execute(IGCommand com)
        {
            try
            {
                if (((onCommand != null)
                            && (com is ComSharedUpdateFile)))
                {
                    onCommand(((ComSharedUpdateFile)(com)));
                }
            }

            catch (Exception ex)
            {
                GError.AddError(("ComSharedUpdateFile.Execute(IGCommand) " + ex.Message));
            }
        }

        public void ClearEvents()
        {
            onCommand = null;
        }

        /// <summary>
        /// Adds the default instance and name only if the id is not yet in ComList.
        /// </summary>
        private static void addCommand()
        {
            if ((GCommands.ComList.ContainsKey(Commandid) == false))
            {
                GCommands.AddCommand(Commandid, default(ComSharedUpdateFile));
                GCommands.AddCommandName(Commandid, "ComSharedUpdateFile");
            }
        }

        public static void AddEvent(_ComSharedUpdateFileEvent comEvent, UIN objID)
        {
            addCommand();
            GCommands.Add<ComSharedUpdateFile, _ComSharedUpdateFileEvent>(Commandid, comEvent, objID);
        }

        public static void AddEvent(_ComSharedUpdateFileEvent comEvent)
        {
            addCommand();
            GCommands.Add(Commandid, comEvent);
        }

        public static void RemoveEvent(_ComSharedUpdateFileEvent comEvent, UIN objID)
        {
            GCommands.Remove(Commandid, comEvent, objID);
        }

        public static void RemoveEvent(_ComSharedUpdateFileEvent comEvent)
        {
            GCommands.Remove(Commandid, comEvent);
        }

        public void AddEvent<T>(T e)
        {
            if ((e is _ComSharedUpdateFileEvent))
            {
                onCommand += ((_ComSharedUpdateFileEvent)((object)(e)));
            }
        }

        public void RemoveEvent<T>(T e)
        {
            if ((e is _ComSharedUpdateFileEvent))
            {
                onCommand -= ((_ComSharedUpdateFileEvent)((object)(e)));
            }
        }

        public void RemoveModuleEvents(UIN dmid)
        {
            GCommands.RemoveByModule(dmid);
        }

        /// <summary>
        /// Records the module and handler pair in OnCommandList and attaches the handler to this
        /// value, both under ComLocker; other T types do nothing.
        /// </summary>
        public void AddEvent<T>(UIN dmid, T e)
        {
            if ((e is _ComSharedUpdateFileEvent))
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

                    onCommand += ((_ComSharedUpdateFileEvent)((object)(e)));
                }
            }
        }

        public void RemoveEvent<T>(UIN dmid, T e)
        {
        }

        /// <summary>
        /// Binary layout: full command id, then CommandToID and FileName optimized, matching
        /// Decode's read order.
        /// </summary>
        public byte[] Build()
        {
            using (GBufferWriter writer = new GBufferWriter())
            {
                writer.Write(CommandID);
                writer.WriteOptimized(CommandToID);
                writer.WriteOptimized(FileName);
                return writer.ToArray();
            }
        }

        /// <summary>
        /// Text frame with the id, CommandToID and FileName; unknown protocol types return null.
        /// </summary>
        public byte[] Build(GProtocolType pType)
        {
            if ((pType == GProtocolType.WebSocket))
            {
                return System.Text.Encoding.UTF8.GetBytes((GWebSocketProtocol.COM_CHAR_FIRST + CommandID) 
                            + (GWebSocketProtocol.COM_CHAR_VALUE + CommandToID) 
                            + (GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(FileName)) 
                            + GWebSocketProtocol.COM_CHAR_END);
            }
            else if ((pType == GProtocolType.Default))
            {
                return Build();
            }

            return null;
        }

        /// <summary>
        /// With a null FileName the result is {"filename":""}.
        /// </summary>
        public string BuildToString()
        {
            string ret = "{";
            ret = (ret + ("\"filename\":\"" + ((FileName ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"")));
            ret += ("}");
            return ret;
        }

        public static ComSharedUpdateFile Decode(byte[] data)
        {
            if (GWebSocketProtocol.IsWebSocketProtocolData(data))
            {
                string raw = System.Text.Encoding.UTF8.GetString(data);
                ComSharedUpdateFile ret = default(ComSharedUpdateFile);
                // Discards the command id so the next value read is CommandToID.
                GWebSocketProtocol.GetNextValue(ref raw);
                ret.CommandToID = GWebSocketProtocol.GetNextValue(ref raw);
                ret.FileName = GWebSocketProtocol.GetNextValue(ref raw);
                return ret;
            }

            using (GBufferReader reader = new GBufferReader(data))
            {
                // Skips the id written by Build's plain Write before the optimized reads.
                reader.ReadUIN();
				ComSharedUpdateFile ret = new ComSharedUpdateFile();
				ret.cl = null;
                ret.CommandToID = reader.ReadOptimizedUIN();
                ret.FileName = reader.ReadOptimizedString();

                return ret;
            }
        }
    }

    /// <summary>
    /// Carries a file name and a client id, without file data, using the same command pattern.
    /// </summary>
    public struct ComSharedGetFile : IGCommand
    {
        public static string Commandname
        {
            get
            {
                return "ComSharedGetFile";
            }
        }
        public static UIN Commandid
        {
            get
            {
                return UIN.LoadFromString("150100EE553A1C05");
            }
        }
        private IGConnection cl;

        public string FileName;
        public UIN ClientID;

        private _ComSharedGetFileEvent onCommand;

        public UIN CommandID
        {
            get
            {
                return Commandid;
            }
        }
        public UIN CommandToID { get; set; }
        public String CommandName
        {
            get { return Commandname; }
        }

        public IGConnection Client
        {
            get { return cl; }
            set { cl = value; }
        }

        public override string ToString()
        {
            return Commandname;
        }
        /// <summary>
        /// Two values in the order of GetFieldNameList.
        /// </summary>
        public string[] GetFieldValueList(String trueValue, String falseValue)
        {
            string[] list = new string[2];
            list[0] = GConvert.ObjectToString(FileName, trueValue, falseValue);
            list[1] = GConvert.ObjectToString(ClientID, trueValue, falseValue);
            return list;
        }
        public string[] GetFieldNameList()
        {
            string[] list = new string[2];
            list[0] = "FileName";
            list[1] = "ClientID";
            return list;
        }
        /// <summary>
        /// Needs at least two positional entries, name then client id; fewer yields an all-default
        /// command.
        /// </summary>
        public IGCommand FillCommand(string[] fieldList)
        {
            if (fieldList.Length >= 2)
            {
                ComSharedGetFile com = new ComSharedGetFile();
                com.FileName = GConvert.StringToObject<string>(fieldList[0]);
                com.ClientID = GConvert.StringToObject<UIN>(fieldList[1]);
                return com;
            }
            return new ComSharedGetFile();
        }
        /// <summary>
        /// Reads "filename" and "clientid" when present; other keys are ignored.
        /// </summary>
        public IGCommand FillCommand(Dictionary<string, string> dic)
        {
            ComSharedGetFile com = new ComSharedGetFile();
            if (dic.Count > 0)
            {
                if (dic.ContainsKey("FileName".ToLower()))
                {
                    com.FileName = GConvert.StringToObject<string>(dic["FileName".ToLower()]);
                }
                if (dic.ContainsKey("ClientID".ToLower()))
                {
                    com.ClientID = GConvert.StringToObject<UIN>(dic["ClientID".ToLower()]);
                }
            }
            return com;
        }
        /// <summary>
        /// Decodes only when a handler is attached; exceptions are logged with this prefix and not
        /// rethrown.
        /// </summary>
        public void Execute(IGConnection client, byte[] data)
        {
            try
            {
                if (onCommand != null)
                {
                    ComSharedGetFile com = Decode(data);
                    com.cl = client;
                    onCommand(com);
                }
            }
            catch (Exception e)
            {
                GError.AddError("ComSharedGetFile.Execute " + e.Message);
            }
        }


        /// <summary>
        /// Forwards only values of this type; the client already on the value is left as is.
        /// </summary>
        public void Execute(IGCommand com)
        {
            try
            {
                if (onCommand != null && com is ComSharedGetFile)
                { onCommand((ComSharedGetFile)com); }
            }
            catch (Exception e)
            {
                GError.AddError("ComSharedGetFile.Execute(IGCommand) " + e.Message);
            }
        }
        public void ClearEvents()
        {
            onCommand = null;
        }

        /// <summary>
        /// Registers a new default instance once per id, guarded by ComList.
        /// </summary>
        private static void addCommand()
        {
            if (!GCommands.ComList.ContainsKey(Commandid))
            {
                GCommands.AddCommand(Commandid, new ComSharedGetFile());
                GCommands.AddCommandName(Commandid, "ComSharedGetFile");
            }
        }

        public static void AddEvent(_ComSharedGetFileEvent comEvent, UIN objID)
        {
            addCommand();
            GCommands.Add<ComSharedGetFile, _ComSharedGetFileEvent>(Commandid, comEvent, objID);
        }

        public static void AddEvent(_ComSharedGetFileEvent comEvent)
        {
            addCommand();
            GCommands.Add<_ComSharedGetFileEvent>(Commandid, comEvent);
        }

        public static void RemoveEvent(_ComSharedGetFileEvent comEvent, UIN objID)
        {
            GCommands.Remove<_ComSharedGetFileEvent>(Commandid, comEvent, objID);
        }

        public static void RemoveEvent(_ComSharedGetFileEvent comEvent)
        {
            GCommands.Remove<_ComSharedGetFileEvent>(Commandid, comEvent);
        }

        public void AddEvent<T>(T e)
        {
            if (e is _ComSharedGetFileEvent)
            {
                onCommand += (_ComSharedGetFileEvent)(object)e;
            }
        }

        public void RemoveEvent<T>(T e)
        {
            if (e is _ComSharedGetFileEvent)
            {
                onCommand -= (_ComSharedGetFileEvent)(object)e;
            }
        }
        public void RemoveModuleEvents(UIN dmid)
        {
            GCommands.RemoveByModule(dmid);
        }

        /// <summary>
        /// Under ComLocker, adds the module's command item, creating its list if needed, and
        /// attaches the handler to this value.
        /// </summary>
        public void AddEvent<T>(UIN dmid, T e)
        {
            if (e is _ComSharedGetFileEvent)
            {
                lock (GCommands.ComLocker)
                {
                    if (!GCommands.OnCommandList.ContainsKey(dmid))
                    {
                        GCommands.OnCommandList[dmid] = new List<GModuleCommandItem>();
                    }
                    GCommands.OnCommandList[dmid].Add(new GModuleCommandItem() { CommandID=this.CommandID, CommandEvent = e});
                    onCommand += (_ComSharedGetFileEvent)(object)e;
                }
            }
        }

        public void RemoveEvent<T>(UIN dmid, T e)
        {
            if (e is _ComSharedGetFileEvent)
            {
            }
        }
        
        
        /// <summary>
        /// Binary layout: full id, then CommandToID, FileName and ClientID, which Decode reads in
        /// the same order.
        /// </summary>
        public Byte[] Build()
        {
            using (GBufferWriter buf = new GBufferWriter())
            {
                buf.Write(this.CommandID);

                buf.WriteOptimized(CommandToID);
                buf.WriteOptimized(FileName);
                buf.WriteOptimized(ClientID);

                return buf.ToArray();
            }
        }
        /// <summary>
        /// Default gives the binary form and WebSocket the text frame; any other value falls
        /// through to null.
        /// </summary>
        public Byte[] Build(GProtocolType pType)
        {
            switch(pType)
            {
                case GProtocolType.Default:
                {
                    return this.Build();
                }

                case GProtocolType.WebSocket:
                {
                    return Encoding.UTF8.GetBytes(GWebSocketProtocol.COM_CHAR_FIRST + CommandID + GWebSocketProtocol.COM_CHAR_VALUE + CommandToID + GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(FileName) + GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(ClientID) + GWebSocketProtocol.COM_CHAR_END);
                }
            }
            return null;
        }

        /// <summary>
        /// Backslashes and double quotes are escaped. The keys are the lower-case field names that
        /// the dictionary form of FillCommand reads.
        /// </summary>
        public string BuildToString()
        {
            string com = "";
            com = com + "{";
            com = com + "\"filename\":\"" + (FileName ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            com = com + ",\"clientid\":\"" + ClientID.ToString().Replace("\"", "\\\"") + "\"";
            com = com + "}";
            return com;
        }
        public static ComSharedGetFile Decode(byte[] data)
        {
            if (GWebSocketProtocol.IsWebSocketProtocolData(data))
            {
                string data_string = Encoding.UTF8.GetString(data);
                ComSharedGetFile com = new ComSharedGetFile();

                GWebSocketProtocol.GetNextValue(ref data_string);
                // The text value is converted to UIN explicitly, the same way as the client id
                // below.
                com.CommandToID = (UIN)GWebSocketProtocol.GetNextValue(ref data_string);
                com.FileName = GWebSocketProtocol.GetNextValue(ref data_string);
                com.ClientID = (UIN)GWebSocketProtocol.GetNextValue(ref data_string);
                return com;
            }
            else
            {
                using (GBufferReader br = new GBufferReader(data))
                {
                    // Reads and drops the command id, then reads the optimized fields in the order
                    // Build wrote them.
                    br.ReadUIN();
                    ComSharedGetFile com = new ComSharedGetFile();
                    com.cl = null;

                    com.CommandToID = br.ReadOptimizedUIN();
                    com.FileName = br.ReadOptimizedString();
                    com.ClientID = br.ReadOptimizedUIN();

                    return com;
                }
            }
        }
    }
}
