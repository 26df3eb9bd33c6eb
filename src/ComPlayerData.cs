/*
 * Three IGCommand structs carry player fields between peers: one with an id and a password, one
 * that adds an int money value and a level-data string, and one with an id and money. Each builds
 * itself either as binary through GBufferWriter or as UTF-8 WebSocket text, and its static Decode
 * reads the fields back in the same order, so Build and Decode must change together. Static
 * AddEvent registers a template instance under a fixed command id in GCommands before it attaches
 * handlers. When bytes arrive, GCommands calls that instance's Execute, which decodes a fresh
 * struct, sets the connection on it and invokes the handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GServer
{
    /// <summary>
    /// Being a struct, it is boxed when stored as IGCommand in GCommands.ComList, and calls made
    /// through that reference act on the boxed instance, which is the one Execute later runs on.
    /// </summary>
    public struct ComGetPlayerDataRequest : IGCommand
    {
        //Param
        private IGConnection cl;
        /// <summary>
        /// Multicast handler list for this instance; while it is null, both Execute overloads do
        /// nothing and do not even decode.
        /// </summary>
        private _ComGetPlayerDataRequestEvent onCommand;

        /// <summary>
        /// The field order here is the position order used by GetFieldNameList, GetFieldValueList,
        /// FillCommand(string[]), Build and Decode.
        /// </summary>
        public string PlayerId;
        public string PlayerPwd;


        //Command param & function

        public static string Commandname { get { return "ComGetPlayerDataRequest"; } }
        /// <summary>
        /// The id is parsed from its text each time it is read. The registry key in GCommands,
        /// CommandID and the first value Build writes all come from it.
        /// </summary>
        public static UIN Commandid { get { return UIN.LoadFromString("0600529D0B0B0109"); } }
        public UIN CommandID { get { return ComGetPlayerDataRequest.Commandid; } }
        /// <summary>
        /// Routing target written right after the command id; GCommands.Execute(IGCommand) adds it
        /// to the command id to find a per-object entry, and an empty value selects the bare
        /// command id.
        /// </summary>
        public UIN CommandToID { get; set; }
        public string CommandName { get { return ComGetPlayerDataRequest.Commandname; } }
        /// <summary>
        /// Execute(IGConnection, byte[]) sets this to the connection the bytes came from; Decode
        /// itself leaves it null.
        /// </summary>
        public IGConnection Client { get { return cl; } set { cl = value; } }

        public override string ToString()
        {
            return ComGetPlayerDataRequest.Commandname;
        }

        /// <summary>
        /// Values come out in the same order as GetFieldNameList, so the two arrays pair up by
        /// index.
        /// </summary>
        public string[] GetFieldValueList(string trueValue, string falseValue)
        {
            return new string[] { GConvert.ObjectToString(this.PlayerId, trueValue, falseValue), GConvert.ObjectToString(this.PlayerPwd, trueValue, falseValue) };
        }

        public string[] GetFieldNameList()
        {
            return new string[] { "PlayerId", "PlayerPwd" };
        }
        /// <summary>
        /// Reads values by position, index 0 into PlayerId and index 1 into PlayerPwd, and ignores
        /// extra entries. With fewer than two values the returned command is a new default instance
        /// whose strings are null.
        /// </summary>
        public IGCommand FillCommand(string[] fieldList)
        {
            if(fieldList.Length >= 2)
            {
                ComGetPlayerDataRequest o = new ComGetPlayerDataRequest();

                o.PlayerId = GConvert.StringToObject<string>(fieldList[0]);
                o.PlayerPwd = GConvert.StringToObject<string>(fieldList[1]);

                return o;
            }
            else
            {
                if (PlayerId == null)
                {
                    PlayerId = "";
                }
                if (PlayerPwd == null)
                {
                    PlayerPwd = "";
                }
            }
            return new ComGetPlayerDataRequest();
        }
        /// <summary>
        /// Keys are looked up in lower case, so the dictionary must use "playerid" and "playerpwd";
        /// a key with other casing is not found. Missing keys and null conversions leave each field
        /// as an empty string, never null.
        /// </summary>
        public IGCommand FillCommand(Dictionary<string,string> dic)
        {
            ComGetPlayerDataRequest o = new ComGetPlayerDataRequest();
            if (dic.Count > 0)
            {
                if (dic.ContainsKey("PlayerId".ToLower())) { o.PlayerId = GConvert.StringToObject<string>(dic["PlayerId".ToLower()]); }
                if (dic.ContainsKey("PlayerPwd".ToLower())) { o.PlayerPwd = GConvert.StringToObject<string>(dic["PlayerPwd".ToLower()]); }
            }
            if (o.PlayerId == null)
            {
                o.PlayerId = "";
            }
            if (o.PlayerPwd == null)
            {
                o.PlayerPwd = "";
            }

            return o;
        }
        /// <summary>
        /// GCommands.Execute calls this for raw bytes. It decodes a new struct instead of filling
        /// this one, so the registered instance keeps only its handlers. Decoding is skipped when
        /// no handler is attached. Any exception from Decode or a handler is caught and logged with
        /// the command name, so one bad message does not reach the caller.
        /// </summary>
        public void Execute(IGConnection client, byte[] data)
        {
            try
            {
                if (onCommand != null)
                {
                    ComGetPlayerDataRequest o = ComGetPlayerDataRequest.Decode(data);
                    // The decoded copy is given the sender's connection so handlers can reply on
                    // it.
                    o.cl = client;
                    onCommand(o);
                }
            }
            catch (Exception e)
            {
                GError.AddError("ComGetPlayerDataRequest.Execute " + e.Message);
            }
        }
        /// <summary>
        /// Handles commands that are already objects, as from GCommands.Execute(IGCommand). A
        /// command of another type is ignored. The instance is passed on unchanged, so its Client
        /// stays whatever the sender set.
        /// </summary>
        public void Execute(IGCommand com)
        {
            try
            {
                if (onCommand != null)
                {
                    if (com is ComGetPlayerDataRequest)
                    {
                        onCommand((ComGetPlayerDataRequest)com);
                    }
                }
            }
            catch (Exception e)
            {
                GError.AddError("ComGetPlayerDataRequest.Execute(IGCommand) " + e.Message);
            }
        }
        /// <summary>
        /// Drops every handler on this instance at once; the registry entry itself stays in
        /// GCommands.
        /// </summary>
        public void ClearEvents()
        {
            onCommand = null;
        }
        /// <summary>
        /// Registers one template instance and its name under Commandid the first time a handler is
        /// added; later calls find the key and do nothing. GCommands.Add&lt;T&gt; attaches only to
        /// ids already in ComList, so this must run first.
        /// </summary>
        private static void addCommand()
        {
            if (!GCommands.ComList.ContainsKey(ComGetPlayerDataRequest.Commandid))
            {
                GCommands.AddCommand(ComGetPlayerDataRequest.Commandid, new ComGetPlayerDataRequest());
                GCommands.AddCommandName(ComGetPlayerDataRequest.Commandid, "ComGetPlayerDataRequest");
            }
        }
        /// <summary>
        /// Per-object handler: GCommands keys it by objID + Commandid and creates a separate
        /// instance for that key, so messages routed to this object reach only these handlers.
        /// </summary>
        public static void AddEvent(_ComGetPlayerDataRequestEvent comEvent, UIN objID)
        {
            ComGetPlayerDataRequest.addCommand();
            GCommands.Add<ComGetPlayerDataRequest, _ComGetPlayerDataRequestEvent>(ComGetPlayerDataRequest.Commandid, comEvent, objID);
        }
        /// <summary>
        /// Global handler on the template instance under the bare Commandid; GCommands may also
        /// record it under a module id for later bulk removal.
        /// </summary>
        public static void AddEvent(_ComGetPlayerDataRequestEvent comEvent)
        {
            ComGetPlayerDataRequest.addCommand();
            GCommands.Add<_ComGetPlayerDataRequestEvent>(ComGetPlayerDataRequest.Commandid, comEvent);
        }
        /// <summary>
        /// Removing a per-object handler leaves the instance in ComList; only
        /// GCommands.Remove(objID) deletes such entries.
        /// </summary>
        public static void RemoveEvent(_ComGetPlayerDataRequestEvent comEvent, UIN objID)
        {
            GCommands.Remove<_ComGetPlayerDataRequestEvent>(ComGetPlayerDataRequest.Commandid, comEvent, objID);
        }
        public static void RemoveEvent(_ComGetPlayerDataRequestEvent comEvent)
        {
            GCommands.Remove<_ComGetPlayerDataRequestEvent>(ComGetPlayerDataRequest.Commandid, comEvent);
        }

        /// <summary>
        /// The runtime type check lets GCommands pass handlers typed as Object; a handler of any
        /// other delegate type is ignored without an error.
        /// </summary>
        public void AddEvent<T>(T e)
        {
            if (e is _ComGetPlayerDataRequestEvent)
            {
                onCommand += (e as _ComGetPlayerDataRequestEvent);
            }
        }
        public void RemoveEvent<T>(T e)
        {
            if (e is _ComGetPlayerDataRequestEvent)
            {
                onCommand -= (e as _ComGetPlayerDataRequestEvent);
            }
        }

        /// <summary>
        /// Reaches beyond this command: GCommands.RemoveByModule detaches every handler recorded
        /// for the module id, whatever command it belongs to.
        /// </summary>
        public void RemoveModuleEvents(UIN dmid)
        {
            GCommands.RemoveByModule(dmid);
        }
        /// <summary>
        /// Records the handler under the module id in GCommands.OnCommandList and attaches it, both
        /// inside ComLocker. RemoveByModule takes the same lock, so it sees the list and the
        /// attached handlers in step.
        /// </summary>
        public void AddEvent<T>(UIN dmid, T e)
        {
            if (e is _ComGetPlayerDataRequestEvent)
            {
                lock (GCommands.ComLocker)
                {
                    if (!GCommands.OnCommandList.ContainsKey(dmid))
                    {
                        GCommands.OnCommandList[dmid] = new List<GModuleCommandItem>();
                    }
                    GCommands.OnCommandList[dmid].Add(new GModuleCommandItem() { CommandID = this.CommandID, CommandEvent = e });
                    onCommand += (e as _ComGetPlayerDataRequestEvent);
                }
            }
        }
        public void RemoveEvent<T>(UIN dmid, T e)
        {
        }
        /// <summary>
        /// Binary layout: the command id through Write, then CommandToID, PlayerId and PlayerPwd
        /// through WriteOptimized. GCommands.Execute reads the command id from the start of these
        /// bytes and checks byte 8 for an object id, so the first two values must keep their place.
        /// </summary>
        public byte[] Build()
        {
            using (GBufferWriter ms = new GBufferWriter())
            {
                ms.Write(ComGetPlayerDataRequest.Commandid);
                ms.WriteOptimized(CommandToID);
                ms.WriteOptimized(PlayerId);
                ms.WriteOptimized(PlayerPwd);
                return ms.ToArray();
            }
        }
        /// <summary>
        /// Only Default and WebSocket produce bytes; any other protocol type yields null, which
        /// callers must handle.
        /// </summary>
        public byte[] Build(GProtocolType pType)
        {
            if(pType == GProtocolType.Default)
            {
                return Build();
            }
            else if(pType == GProtocolType.WebSocket)
            {
                // Text form: start marker, command id, CommandToID, then each field through
                // BuildValue, with the value marker between them and the end marker last, all
                // encoded as UTF-8.
                return Encoding.UTF8.GetBytes(GWebSocketProtocol.COM_CHAR_FIRST + ComGetPlayerDataRequest.Commandid.ToString() + GWebSocketProtocol.COM_CHAR_VALUE + CommandToID.ToString() + GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(PlayerId) + GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(PlayerPwd) + GWebSocketProtocol.COM_CHAR_END);
            }
            return null;
        }
        /// <summary>
        /// Produces a one-line JSON object whose lower-case keys match the dictionary keys
        /// FillCommand accepts. Null strings are first replaced with "" on this instance itself.
        /// </summary>
        public string BuildToString()
        {
            if (PlayerId == null)
            {
                PlayerId = "";
            }
            if (PlayerPwd == null)
            {
                PlayerPwd = "";
            }
            string ret = "{";

            // Backslashes are doubled before quotes are escaped; in the other order the backslash
            // just added for each quote would be doubled too. For the value a"b\ the output is
            // a\"b\\.
            ret += "\"playerid\":\"" + (PlayerId ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            ret += ",\"playerpwd\":\"" + (PlayerPwd ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

            ret += "}";

            return ret;
        }
        /// <summary>
        /// Chooses the format from the bytes: WebSocket text is decoded as UTF-8 and split one
        /// value at a time, and anything else goes to the binary reader. Both paths read fields in
        /// exactly the order Build writes them, so a missing or reordered field shifts every later
        /// value.
        /// </summary>
        public static ComGetPlayerDataRequest Decode(byte[] data)
        {
            //is webSocket
            if (GWebSocketProtocol.IsWebSocketProtocolData(data))
            {
                string text = Encoding.UTF8.GetString(data);
                ComGetPlayerDataRequest ret = new ComGetPlayerDataRequest();

                GWebSocketProtocol.GetNextValue(ref text);// remove command

                // The text value becomes a UIN through its explicit conversion.
                ret.CommandToID = (UIN)GWebSocketProtocol.GetNextValue(ref text);
                
                ret.PlayerId = GWebSocketProtocol.GetNextValue(ref text);
                ret.PlayerPwd = GWebSocketProtocol.GetNextValue(ref text);

                return ret;
            }

            //is unique
            using (GBufferReader ms = new GBufferReader(data))
            {
                // The leading command id is read only to move past it.
                ms.ReadUIN("Command = ComGetPlayerDataRequest.Pusto");
                ComGetPlayerDataRequest ret = new ComGetPlayerDataRequest();
                ret.cl = null;
                ret.CommandToID = ms.ReadOptimizedUIN("Command = ComGetPlayerDataRequest.CommandToID");
                ret.PlayerId = ms.ReadOptimizedString("Command = ComGetPlayerDataRequest.PlayerId");
                ret.PlayerPwd = ms.ReadOptimizedString("Command = ComGetPlayerDataRequest.PlayerPwd");

                return ret;
            }
        }
    }
    /// <summary>
    /// Same command pattern with four fields. PlayerMoney is an int, so it defaults to 0 and never
    /// gets the null-to-empty handling that the three strings get.
    /// </summary>
    public struct ComUpdatePlayerData : IGCommand
    {
        //Param
        private IGConnection cl;
        private _ComUpdatePlayerDataEvent onCommand;

        /// <summary>
        /// Position order for the name list, value list, FillCommand(string[]), Build and Decode.
        /// </summary>
        public string PlayerId;
        public string PlayerPwd;
        public int PlayerMoney;
        public string PlayerLevelData;


        //Command param & function

        public static string Commandname { get { return "ComUpdatePlayerData"; } }
        /// <summary>
        /// Its own fixed id keeps it apart from the other two commands in the GCommands registry.
        /// </summary>
        public static UIN Commandid { get { return UIN.LoadFromString("020B0CA806280072"); } }
        public UIN CommandID { get { return ComUpdatePlayerData.Commandid; } }
        public UIN CommandToID { get; set; }
        public string CommandName { get { return ComUpdatePlayerData.Commandname; } }
        public IGConnection Client { get { return cl; } set { cl = value; } }

        public override string ToString()
        {
            return ComUpdatePlayerData.Commandname;
        }

        public string[] GetFieldValueList(string trueValue, string falseValue)
        {
            // PlayerMoney is turned into text by GConvert like the strings, so every entry is a
            // string, in name order.
            return new string[] { GConvert.ObjectToString(this.PlayerId, trueValue, falseValue), GConvert.ObjectToString(this.PlayerPwd, trueValue, falseValue), GConvert.ObjectToString(this.PlayerMoney, trueValue, falseValue), GConvert.ObjectToString(this.PlayerLevelData, trueValue, falseValue) };
        }

        public string[] GetFieldNameList()
        {
            return new string[] { "PlayerId", "PlayerPwd", "PlayerMoney", "PlayerLevelData" };
        }
        /// <summary>
        /// Needs at least four values. Index 2 is parsed by GConvert.StringToObject&lt;int&gt;, so
        /// for {"p1","pw","250","lvl"} PlayerMoney becomes 250. Shorter input gives a default
        /// instance with null strings and 0 money.
        /// </summary>
        public IGCommand FillCommand(string[] fieldList)
        {
            if(fieldList.Length >= 4)
            {
                ComUpdatePlayerData o = new ComUpdatePlayerData();

                o.PlayerId = GConvert.StringToObject<string>(fieldList[0]);
                o.PlayerPwd = GConvert.StringToObject<string>(fieldList[1]);
                o.PlayerMoney = GConvert.StringToObject<int>(fieldList[2]);
                o.PlayerLevelData = GConvert.StringToObject<string>(fieldList[3]);

                return o;
            }
            else
            {
                if (PlayerId == null)
                {
                    PlayerId = "";
                }
                if (PlayerPwd == null)
                {
                    PlayerPwd = "";
                }
                if (PlayerLevelData == null)
                {
                    PlayerLevelData = "";
                }
            }
            return new ComUpdatePlayerData();
        }
        /// <summary>
        /// Each of the four lower-case keys is optional: a missing "playermoney" leaves 0, and
        /// missing string keys end as "".
        /// </summary>
        public IGCommand FillCommand(Dictionary<string,string> dic)
        {
            ComUpdatePlayerData o = new ComUpdatePlayerData();
            if (dic.Count > 0)
            {
                if (dic.ContainsKey("PlayerId".ToLower())) { o.PlayerId = GConvert.StringToObject<string>(dic["PlayerId".ToLower()]); }
                if (dic.ContainsKey("PlayerPwd".ToLower())) { o.PlayerPwd = GConvert.StringToObject<string>(dic["PlayerPwd".ToLower()]); }
                if (dic.ContainsKey("PlayerMoney".ToLower())) { o.PlayerMoney = GConvert.StringToObject<int>(dic["PlayerMoney".ToLower()]); }
                if (dic.ContainsKey("PlayerLevelData".ToLower())) { o.PlayerLevelData = GConvert.StringToObject<string>(dic["PlayerLevelData".ToLower()]); }
            }
            if (o.PlayerId == null)
            {
                o.PlayerId = "";
            }
            if (o.PlayerPwd == null)
            {
                o.PlayerPwd = "";
            }
            if (o.PlayerLevelData == null)
            {
                o.PlayerLevelData = "";
            }

            return o;
        }
        /// <summary>
        /// All four fields are decoded before any handler sees them, so a malformed money value
        /// fails the whole message, which is then only logged.
        /// </summary>
        public void Execute(IGConnection client, byte[] data)
        {
            try
            {
                if (onCommand != null)
                {
                    ComUpdatePlayerData o = ComUpdatePlayerData.Decode(data);
                    o.cl = client;
                    onCommand(o);
                }
            }
            catch (Exception e)
            {
                GError.AddError("ComUpdatePlayerData.Execute " + e.Message);
            }
        }
        /// <summary>
        /// Passes the same object through without re-encoding, so the handler sees exactly the
        /// field values the caller set.
        /// </summary>
        public void Execute(IGCommand com)
        {
            try
            {
                if (onCommand != null)
                {
                    if (com is ComUpdatePlayerData)
                    {
                        onCommand((ComUpdatePlayerData)com);
                    }
                }
            }
            catch (Exception e)
            {
                GError.AddError("ComUpdatePlayerData.Execute(IGCommand) " + e.Message);
            }
        }
        public void ClearEvents()
        {
            onCommand = null;
        }
        /// <summary>
        /// Registers the template and name once; AddEvent calls it before GCommands looks the id
        /// up.
        /// </summary>
        private static void addCommand()
        {
            if (!GCommands.ComList.ContainsKey(ComUpdatePlayerData.Commandid))
            {
                GCommands.AddCommand(ComUpdatePlayerData.Commandid, new ComUpdatePlayerData());
                GCommands.AddCommandName(ComUpdatePlayerData.Commandid, "ComUpdatePlayerData");
            }
        }
        /// <summary>
        /// Creates or reuses the instance keyed by objID + Commandid, and GCommands then notifies
        /// its peer and module callbacks.
        /// </summary>
        public static void AddEvent(_ComUpdatePlayerDataEvent comEvent, UIN objID)
        {
            ComUpdatePlayerData.addCommand();
            GCommands.Add<ComUpdatePlayerData, _ComUpdatePlayerDataEvent>(ComUpdatePlayerData.Commandid, comEvent, objID);
        }
        public static void AddEvent(_ComUpdatePlayerDataEvent comEvent)
        {
            ComUpdatePlayerData.addCommand();
            GCommands.Add<_ComUpdatePlayerDataEvent>(ComUpdatePlayerData.Commandid, comEvent);
        }
        public static void RemoveEvent(_ComUpdatePlayerDataEvent comEvent, UIN objID)
        {
            GCommands.Remove<_ComUpdatePlayerDataEvent>(ComUpdatePlayerData.Commandid, comEvent, objID);
        }
        public static void RemoveEvent(_ComUpdatePlayerDataEvent comEvent)
        {
            GCommands.Remove<_ComUpdatePlayerDataEvent>(ComUpdatePlayerData.Commandid, comEvent);
        }

        public void AddEvent<T>(T e)
        {
            if (e is _ComUpdatePlayerDataEvent)
            {
                onCommand += (e as _ComUpdatePlayerDataEvent);
            }
        }
        public void RemoveEvent<T>(T e)
        {
            if (e is _ComUpdatePlayerDataEvent)
            {
                onCommand -= (e as _ComUpdatePlayerDataEvent);
            }
        }

        public void RemoveModuleEvents(UIN dmid)
        {
            GCommands.RemoveByModule(dmid);
        }
        /// <summary>
        /// Same locked module bookkeeping as in the request command, recording this command's own
        /// CommandID with the handler.
        /// </summary>
        public void AddEvent<T>(UIN dmid, T e)
        {
            if (e is _ComUpdatePlayerDataEvent)
            {
                lock (GCommands.ComLocker)
                {
                    if (!GCommands.OnCommandList.ContainsKey(dmid))
                    {
                        GCommands.OnCommandList[dmid] = new List<GModuleCommandItem>();
                    }
                    GCommands.OnCommandList[dmid].Add(new GModuleCommandItem() { CommandID = this.CommandID, CommandEvent = e });
                    onCommand += (e as _ComUpdatePlayerDataEvent);
                }
            }
        }
        public void RemoveEvent<T>(UIN dmid, T e)
        {
        }
        /// <summary>
        /// PlayerMoney is written with WriteOptimized between PlayerPwd and PlayerLevelData, and
        /// Decode reads it back with ReadOptimizedInt32 at that same spot.
        /// </summary>
        public byte[] Build()
        {
            using (GBufferWriter ms = new GBufferWriter())
            {
                ms.Write(ComUpdatePlayerData.Commandid);
                ms.WriteOptimized(CommandToID);
                ms.WriteOptimized(PlayerId);
                ms.WriteOptimized(PlayerPwd);
                ms.WriteOptimized(PlayerMoney);
                ms.WriteOptimized(PlayerLevelData);
                return ms.ToArray();
            }
        }
        public byte[] Build(GProtocolType pType)
        {
            if(pType == GProtocolType.Default)
            {
                return Build();
            }
            else if(pType == GProtocolType.WebSocket)
            {
                // The int goes through the same BuildValue as the strings, and Decode turns it
                // back with Convert.ToInt32.
                return Encoding.UTF8.GetBytes(GWebSocketProtocol.COM_CHAR_FIRST + ComUpdatePlayerData.Commandid.ToString() + GWebSocketProtocol.COM_CHAR_VALUE + CommandToID.ToString() + GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(PlayerId) + GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(PlayerPwd) + GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(PlayerMoney) + GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(PlayerLevelData) + GWebSocketProtocol.COM_CHAR_END);
            }
            return null;
        }
        public string BuildToString()
        {
            if (PlayerId == null)
            {
                PlayerId = "";
            }
            if (PlayerPwd == null)
            {
                PlayerPwd = "";
            }
            if (PlayerLevelData == null)
            {
                PlayerLevelData = "";
            }
            string ret = "{";

            ret += "\"playerid\":\"" + (PlayerId ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            ret += ",\"playerpwd\":\"" + (PlayerPwd ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            // The number is quoted like the strings, so a reader gets "playermoney":"250" as text,
            // not as a JSON number; digits and a minus sign need no backslash escaping.
            ret += ",\"playermoney\":\"" + PlayerMoney.ToString().Replace("\"", "\\\"") + "\"";
            ret += ",\"playerleveldata\":\"" + (PlayerLevelData ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

            ret += "}";

            return ret;
        }
        public static ComUpdatePlayerData Decode(byte[] data)
        {
            //is webSocket
            if (GWebSocketProtocol.IsWebSocketProtocolData(data))
            {
                string text = Encoding.UTF8.GetString(data);
                ComUpdatePlayerData ret = new ComUpdatePlayerData();

                GWebSocketProtocol.GetNextValue(ref text);// remove command

                ret.CommandToID = (UIN)GWebSocketProtocol.GetNextValue(ref text);
                
                ret.PlayerId = GWebSocketProtocol.GetNextValue(ref text);
                ret.PlayerPwd = GWebSocketProtocol.GetNextValue(ref text);
                // Convert.ToInt32 gives 0 for a null value and throws on text that is not a valid
                // integer; Execute catches the exception and logs it, so no handler runs for that
                // message.
                ret.PlayerMoney = Convert.ToInt32(GWebSocketProtocol.GetNextValue(ref text));
                ret.PlayerLevelData = GWebSocketProtocol.GetNextValue(ref text);

                return ret;
            }

            //is unique
            using (GBufferReader ms = new GBufferReader(data))
            {
                ms.ReadUIN("Command = ComUpdatePlayerData.Pusto");
                ComUpdatePlayerData ret = new ComUpdatePlayerData();
                ret.cl = null;
                ret.CommandToID = ms.ReadOptimizedUIN("Command = ComUpdatePlayerData.CommandToID");
                ret.PlayerId = ms.ReadOptimizedString("Command = ComUpdatePlayerData.PlayerId");
                ret.PlayerPwd = ms.ReadOptimizedString("Command = ComUpdatePlayerData.PlayerPwd");
                ret.PlayerMoney = ms.ReadOptimizedInt32("Command = ComUpdatePlayerData.PlayerMoney");
                ret.PlayerLevelData = ms.ReadOptimizedString("Command = ComUpdatePlayerData.PlayerLevelData");

                return ret;
            }
        }
    }
    /// <summary>
    /// Two-field command, a string id and an int amount, following the same registry, framing and
    /// decode rules as the two commands before it.
    /// </summary>
    public struct ComSaveData : IGCommand
    {
        //Param
        private IGConnection cl;
        private _ComSaveDataEvent onCommand;

        /// <summary>
        /// Position order: PlayerId first, PlayerMoney second, in every list, Build and Decode.
        /// </summary>
        public string PlayerId;
        public int PlayerMoney;


        //Command param & function

        public static string Commandname { get { return "ComSaveData"; } }
        /// <summary>
        /// Fixed id that keys this command in GCommands.ComList and opens every binary and text
        /// form it builds.
        /// </summary>
        public static UIN Commandid { get { return UIN.LoadFromString("0086013D0F063330"); } }
        public UIN CommandID { get { return ComSaveData.Commandid; } }
        public UIN CommandToID { get; set; }
        public string CommandName { get { return ComSaveData.Commandname; } }
        public IGConnection Client { get { return cl; } set { cl = value; } }

        public override string ToString()
        {
            return ComSaveData.Commandname;
        }

        public string[] GetFieldValueList(string trueValue, string falseValue)
        {
            return new string[] { GConvert.ObjectToString(this.PlayerId, trueValue, falseValue), GConvert.ObjectToString(this.PlayerMoney, trueValue, falseValue) };
        }

        public string[] GetFieldNameList()
        {
            return new string[] { "PlayerId", "PlayerMoney" };
        }
        /// <summary>
        /// With {"p1","100"}, PlayerId is "p1" and PlayerMoney is 100. With a single value only the
        /// default instance comes back, with PlayerId null and PlayerMoney 0.
        /// </summary>
        public IGCommand FillCommand(string[] fieldList)
        {
            if(fieldList.Length >= 2)
            {
                ComSaveData o = new ComSaveData();

                o.PlayerId = GConvert.StringToObject<string>(fieldList[0]);
                o.PlayerMoney = GConvert.StringToObject<int>(fieldList[1]);

                return o;
            }
            else
            {
                if (PlayerId == null)
                {
                    PlayerId = "";
                }
            }
            return new ComSaveData();
        }
        /// <summary>
        /// Only PlayerId is normalised after the lookup; PlayerMoney has no null state and stays 0
        /// when "playermoney" is absent.
        /// </summary>
        public IGCommand FillCommand(Dictionary<string,string> dic)
        {
            ComSaveData o = new ComSaveData();
            if (dic.Count > 0)
            {
                if (dic.ContainsKey("PlayerId".ToLower())) { o.PlayerId = GConvert.StringToObject<string>(dic["PlayerId".ToLower()]); }
                if (dic.ContainsKey("PlayerMoney".ToLower())) { o.PlayerMoney = GConvert.StringToObject<int>(dic["PlayerMoney".ToLower()]); }
            }
            if (o.PlayerId == null)
            {
                o.PlayerId = "";
            }

            return o;
        }
        /// <summary>
        /// Decodes a fresh struct per message and sets the sender's connection before the handlers
        /// run; errors are logged under this command's name.
        /// </summary>
        public void Execute(IGConnection client, byte[] data)
        {
            try
            {
                if (onCommand != null)
                {
                    ComSaveData o = ComSaveData.Decode(data);
                    o.cl = client;
                    onCommand(o);
                }
            }
            catch (Exception e)
            {
                GError.AddError("ComSaveData.Execute " + e.Message);
            }
        }
        /// <summary>
        /// A command of another type passed here is ignored without an error.
        /// </summary>
        public void Execute(IGCommand com)
        {
            try
            {
                if (onCommand != null)
                {
                    if (com is ComSaveData)
                    {
                        onCommand((ComSaveData)com);
                    }
                }
            }
            catch (Exception e)
            {
                GError.AddError("ComSaveData.Execute(IGCommand) " + e.Message);
            }
        }
        public void ClearEvents()
        {
            onCommand = null;
        }
        private static void addCommand()
        {
            if (!GCommands.ComList.ContainsKey(ComSaveData.Commandid))
            {
                GCommands.AddCommand(ComSaveData.Commandid, new ComSaveData());
                GCommands.AddCommandName(ComSaveData.Commandid, "ComSaveData");
            }
        }
        public static void AddEvent(_ComSaveDataEvent comEvent, UIN objID)
        {
            ComSaveData.addCommand();
            GCommands.Add<ComSaveData, _ComSaveDataEvent>(ComSaveData.Commandid, comEvent, objID);
        }
        public static void AddEvent(_ComSaveDataEvent comEvent)
        {
            ComSaveData.addCommand();
            GCommands.Add<_ComSaveDataEvent>(ComSaveData.Commandid, comEvent);
        }
        public static void RemoveEvent(_ComSaveDataEvent comEvent, UIN objID)
        {
            GCommands.Remove<_ComSaveDataEvent>(ComSaveData.Commandid, comEvent, objID);
        }
        public static void RemoveEvent(_ComSaveDataEvent comEvent)
        {
            GCommands.Remove<_ComSaveDataEvent>(ComSaveData.Commandid, comEvent);
        }

        /// <summary>
        /// Adds to this instance's own handler list only; GCommands decides which instance, global
        /// or per-object, receives it.
        /// </summary>
        public void AddEvent<T>(T e)
        {
            if (e is _ComSaveDataEvent)
            {
                onCommand += (e as _ComSaveDataEvent);
            }
        }
        public void RemoveEvent<T>(T e)
        {
            if (e is _ComSaveDataEvent)
            {
                onCommand -= (e as _ComSaveDataEvent);
            }
        }

        public void RemoveModuleEvents(UIN dmid)
        {
            GCommands.RemoveByModule(dmid);
        }
        /// <summary>
        /// Records the handler under the module id and attaches it under ComLocker, so
        /// RemoveByModule can later detach it.
        /// </summary>
        public void AddEvent<T>(UIN dmid, T e)
        {
            if (e is _ComSaveDataEvent)
            {
                lock (GCommands.ComLocker)
                {
                    if (!GCommands.OnCommandList.ContainsKey(dmid))
                    {
                        GCommands.OnCommandList[dmid] = new List<GModuleCommandItem>();
                    }
                    GCommands.OnCommandList[dmid].Add(new GModuleCommandItem() { CommandID = this.CommandID, CommandEvent = e });
                    onCommand += (e as _ComSaveDataEvent);
                }
            }
        }
        public void RemoveEvent<T>(UIN dmid, T e)
        {
        }
        /// <summary>
        /// Layout: command id, CommandToID, PlayerId, then PlayerMoney as an optimized int; Decode
        /// reads the same four values in this order.
        /// </summary>
        public byte[] Build()
        {
            using (GBufferWriter ms = new GBufferWriter())
            {
                ms.Write(ComSaveData.Commandid);
                ms.WriteOptimized(CommandToID);
                ms.WriteOptimized(PlayerId);
                ms.WriteOptimized(PlayerMoney);
                return ms.ToArray();
            }
        }
        public byte[] Build(GProtocolType pType)
        {
            if(pType == GProtocolType.Default)
            {
                return Build();
            }
            else if(pType == GProtocolType.WebSocket)
            {
                // The money value is put into the text through BuildValue and parsed back by
                // Decode with Convert.ToInt32.
                return Encoding.UTF8.GetBytes(GWebSocketProtocol.COM_CHAR_FIRST + ComSaveData.Commandid.ToString() + GWebSocketProtocol.COM_CHAR_VALUE + CommandToID.ToString() + GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(PlayerId) + GWebSocketProtocol.COM_CHAR_VALUE + GWebSocketProtocol.BuildValue(PlayerMoney) + GWebSocketProtocol.COM_CHAR_END);
            }
            return null;
        }
        public string BuildToString()
        {
            if (PlayerId == null)
            {
                PlayerId = "";
            }
            string ret = "{";

            ret += "\"playerid\":\"" + (PlayerId ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            // With PlayerId p1 and PlayerMoney 100 the full output is
            // {"playerid":"p1","playermoney":"100"}.
            ret += ",\"playermoney\":\"" + PlayerMoney.ToString().Replace("\"", "\\\"") + "\"";

            ret += "}";

            return ret;
        }
        /// <summary>
        /// Text input reads CommandToID, PlayerId and PlayerMoney after skipping the command id;
        /// binary input reads the same values after skipping the leading id.
        /// </summary>
        public static ComSaveData Decode(byte[] data)
        {
            //is webSocket
            if (GWebSocketProtocol.IsWebSocketProtocolData(data))
            {
                string text = Encoding.UTF8.GetString(data);
                ComSaveData ret = new ComSaveData();

                GWebSocketProtocol.GetNextValue(ref text);// remove command

                ret.CommandToID = (UIN)GWebSocketProtocol.GetNextValue(ref text);
                
                ret.PlayerId = GWebSocketProtocol.GetNextValue(ref text);
                // Text that is not an integer throws here, and Execute logs the exception instead
                // of invoking the handlers.
                ret.PlayerMoney = Convert.ToInt32(GWebSocketProtocol.GetNextValue(ref text));

                return ret;
            }

            //is unique
            using (GBufferReader ms = new GBufferReader(data))
            {
                ms.ReadUIN("Command = ComSaveData.Pusto");
                ComSaveData ret = new ComSaveData();
                ret.cl = null;
                ret.CommandToID = ms.ReadOptimizedUIN("Command = ComSaveData.CommandToID");
                ret.PlayerId = ms.ReadOptimizedString("Command = ComSaveData.PlayerId");
                ret.PlayerMoney = ms.ReadOptimizedInt32("Command = ComSaveData.PlayerMoney");

                return ret;
            }
        }
    }
}
