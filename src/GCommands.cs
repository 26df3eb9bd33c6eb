/*
 * Keeps the command and request registries, pools socket event arguments, batches outgoing
 * commands and frames byte streams. GCommands.ComList maps a key, either a command id or an object
 * id added to it, to one IGCommand instance that holds handlers. The command structs register a
 * template there before handlers attach, and Execute finds the key from incoming bytes or a
 * command object and calls that instance. Side tables let Remove(objID) and RemoveByModule undo
 * registrations in bulk, and GRequests repeats the lookup for handlers that return bytes.
 */
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.IO.Compression;
namespace GServer
{
    #region GCommands

    /// <summary>
    /// All members are static, so the registry is process-wide and shared by every connection
    /// thread.
    /// </summary>
    public static class GCommands
    {
        public static string Name = "";
        public static int ComPerSec;
        /// <summary>
        /// Every Execute overload increments this with Interlocked, matched or not, so it counts
        /// calls rather than handled commands.
        /// </summary>
        public static int CurrComPerSec;
        public delegate void GPeerObjAddCommandEvent(UIN objID, UIN commID);
        /// <summary>
        /// Called after a per-object handler is added, with the object id and the bare command id
        /// rather than the combined key.
        /// </summary>
        public static GPeerObjAddCommandEvent DoPeerObjAddCommand = null;
        public delegate void GPeerObjDelCommandEvent(UIN objID, UIN commID);
        /// <summary>
        /// Called after a per-object handler is removed, with the same two ids as the add callback.
        /// </summary>
        public static GPeerObjDelCommandEvent DoPeerObjDelCommand = null;
        public delegate UIN GAddModuleCommand(UIN comID, string name);
        /// <summary>
        /// When set, returns the module id under which Add&lt;T&gt; records a global handler; it
        /// receives the command id and its registered name.
        /// </summary>
        public static GAddModuleCommand OnAddModuleCommand = null;
        public static UIN ModuleID;
        public static UIN PeerID;
        public static IGConnection ModuleClient;
        public static object ModuleLocker = new object();
        /// <summary>
        /// ComLocker guards OnCommandList; the command structs take it too when they record a
        /// module handler.
        /// </summary>
        public static object ComLocker = new object();

        /// <summary>
        /// Module id to the handlers registered for it, so RemoveByModule can detach all of them.
        /// </summary>
        public static Dictionary<UIN, List<GModuleCommandItem>> OnCommandList = new Dictionary<UIN, List<GModuleCommandItem>>();

        /// <summary>
        /// Object id to the combined keys created for it, guarded by objectLocker; Remove(objID)
        /// uses it to delete those entries from ComList.
        /// </summary>
        private static Dictionary<UIN, List<UIN>> objects = new Dictionary<UIN, List<UIN>>();
        private static Object objectLocker = new Object();

        /// <summary>
        /// Command id to name, filled by AddCommandName and read when asking OnAddModuleCommand for
        /// a module id.
        /// </summary>
        private static Dictionary<UIN, string> comName = new Dictionary<UIN, string>();

        // Copy-on-write, as socket threads read it in Execute while handlers are added and removed.
        public static GTDictionary<UIN, IGCommand> ComList = new GTDictionary<UIN, IGCommand>();
        /// <summary>
        /// Lower-case command name to an instance made with Activator.CreateInstance, which is a
        /// different instance from the one stored in ComList.
        /// </summary>
        public static Dictionary<string, IGCommand> ComNameList = new Dictionary<string, IGCommand>();

        /// <summary>
        /// The first instance registered for an id wins. A later call keeps that instance but still
        /// replaces the name entry with a new instance of the type passed. A null com is stored
        /// only if the id was absent, and it adds no name entry.
        /// </summary>
        public static void AddCommand(UIN comID, IGCommand com)
        {
            if (!ComList.ContainsKey(comID))
            {
                ComList[comID] = com;
            }
            if (com != null)
            {
                ComNameList[com.CommandName.ToLower()] = (IGCommand)Activator.CreateInstance(com.GetType());
            }
        }

        /// <summary>
        /// Overwrites any earlier name for the id.
        /// </summary>
        public static void AddCommandName(UIN comID, String name)
        {
            comName[comID] = name;
        }

        /// <summary>
        /// Unknown ids give an empty string instead of throwing.
        /// </summary>
        public static String GetCommandName(UIN comID)
        {
            if (!comName.ContainsKey(comID)) return "";
            return comName[comID];
        }


        /// <summary>
        /// Adds the combined key to the object's list only once, so repeated registrations of one
        /// command for the same object leave a single entry.
        /// </summary>
        private static void addObjectCommand(UIN objID, UIN id)
        {
            lock (objectLocker)
            {
                if (!objects.ContainsKey(objID))
                {
                    objects[objID] = new List<UIN>();
                }
                if (!objects[objID].Contains(id))
                {
                    objects[objID].Add(id);
                }
            }
        }

        /// <summary>
        /// Forgets the key for the object but leaves the ComList entry, and the object's list stays
        /// even when it is empty.
        /// </summary>
        private static void removeObjectCommand(UIN objID, UIN id)
        {
            lock (objectLocker)
            {
                if (objects.ContainsKey(objID))
                {
                    objects[objID].Remove(id);
                }
            }
        }

        /// <summary>
        /// Deletes every ComList entry listed for the object, then the object's own record, all
        /// under objectLocker.
        /// </summary>
        private static void removeObject(UIN objID)
        {
            lock (objectLocker)
            {
                if (objects.ContainsKey(objID))
                {
                    foreach (UIN id in objects[objID])
                    {
                        ComList.Remove(id);
                    }
                    objects[objID].Clear();
                    objects[objID] = null;
                    objects.Remove(objID);
                }
            }
        }
        /// <summary>
        /// Attaches a global handler only when the command id is already registered; otherwise the
        /// call does nothing. The handler goes through AddEvent&lt;T&gt;(dmid, ...), so it is also
        /// recorded under a module id. That id is UIN.EmptyUin when OnAddModuleCommand is unset or
        /// the command has no name.
        /// </summary>
        public static void Add<T>(UIN comID, T comEvent)
        {
            if (ComList.ContainsKey(comID))
            {
                UIN dmid = UIN.EmptyUin;
                if (OnAddModuleCommand != null && comName.ContainsKey(comID))
                {
                    dmid = OnAddModuleCommand(comID, comName[comID]);
                }

                ComList[comID].AddEvent<T>(dmid, comEvent);
            }
        }
        /// <summary>
        /// Per-object registration: the key is objID + comID, and each new key gets its own fresh
        /// T, so different objects never share an instance. Registering one command for two objects
        /// creates two ComList entries, and a message reaches only the entry whose object id it
        /// carries. The peer and module callbacks are told afterwards.
        /// </summary>
        public static void Add<T, E>(UIN comID, E comEvent, UIN objID) where T : IGCommand, new()
        {
            UIN id = objID + comID;
            addObjectCommand(objID, id);
            if (!ComList.ContainsKey(id))
            {
                ComList[id] = new T();
            }
            ComList[id].AddEvent<E>(comEvent);
            if (DoPeerObjAddCommand != null)
            {
                DoPeerObjAddCommand(objID, comID);
            }

            if (OnAddModuleCommand != null && comName.ContainsKey(comID))
            {
                OnAddModuleCommand(comID, comName[comID]);
            }
        }

        /// <summary>
        /// Detaches a global handler; the ComList entry and any record under a module id stay.
        /// </summary>
        public static void Remove<T>(UIN comID, T comEvent)
        {
            UIN id = comID;
            if (ComList.ContainsKey(id))
            {
                ComList[id].RemoveEvent<T>(comEvent);
            }
        }

        /// <summary>
        /// The peer callback runs even when no entry existed for the combined key.
        /// </summary>
        public static void Remove<T>(UIN comID, T comEvent, UIN objID)
        {
            UIN id = objID + comID;
            removeObjectCommand(objID, id);
            if (ComList.ContainsKey(id))
            {
                ComList[id].RemoveEvent<T>(comEvent);
            }
            if (DoPeerObjDelCommand != null)
            {
                DoPeerObjDelCommand(objID, comID);
            }
        }


        /// <summary>
        /// The id is looked up as given, so a per-object check needs the combined key or the
        /// two-argument form.
        /// </summary>
        public static bool Exists(UIN id)
        {
            return ComList.ContainsKey(id);
        }
        public static bool Exists(UIN comID, UIN objID)
        {
            UIN id = objID + comID;
            return ComList.ContainsKey(id);
        }

        public static void Remove(UIN objID)
        {
            removeObject(objID);
        }

        /// <summary>
        /// Detaches each handler the module recorded, across all commands, then drops the module's
        /// list. RemoveEvent is called with T as Object, but the command structs test the handler's
        /// runtime type, so the right delegate is still removed. Entries whose command id is no
        /// longer in ComList are skipped.
        /// </summary>
        public static void RemoveByModule(UIN dmid)
        {
            lock (ComLocker)
            {
                if (OnCommandList.ContainsKey(dmid) && OnCommandList[dmid] != null)
                {
                    foreach (GModuleCommandItem it in OnCommandList[dmid])
                    {
                        if (ComList.ContainsKey(it.CommandID))
                        {
                            ComList[it.CommandID].RemoveEvent<Object>(it.CommandEvent);
                        }
                    }
                    OnCommandList[dmid] = null;
                    OnCommandList.Remove(dmid);
                }
            }
        }

        /// <summary>
        /// Routes one command's bytes. The command id is read from the start; if byte 8 is
        /// non-zero, an object id read from offset 9 is added to it to form the key, and otherwise
        /// the bare id is used. Data of eight bytes or fewer and unknown keys are dropped without a
        /// message, and exceptions are logged.
        /// </summary>
        public static void Execute(IGConnection client, byte[] data)
        {
            try
            {
                Interlocked.Increment(ref CurrComPerSec);
                if (data != null && data.Length > 8)
                {
                    UIN id = GConvert.ToUIN(data);
                    UIN objID = UIN.EmptyUin;
                    if (data[8] != 0)
                    {
                        objID = GConvert.ToUIN(data, 9);
                    }
                    UIN lid;
                    // An empty object id falls back to the bare key, so the global entry receives
                    // such messages.
                    if (objID == UIN.EmptyUin)
                    {
                        lid = id;
                    }
                    else
                    {
                        lid = objID + id;
                    }
                    if (ComList.ContainsKey(lid))
                    {
                        ComList[lid].Execute(client, data);
                    }
                }
            }
            catch (Exception e)
            {
                GError.AddError("CommandExecute " + e.Message);
            }
        }
        /// <summary>
        /// The caller supplies the object id, so the bytes are not checked for one; the key is
        /// always objID plus the command id.
        /// </summary>
        public static void Execute(IGConnection client, byte[] data, UIN objID)
        {
            try
            {
                Interlocked.Increment(ref CurrComPerSec);
                if (data != null && data.Length > 8)
                {
                    UIN id = objID + GConvert.ToUIN(data);
                    if (ComList.ContainsKey(id))
                    {
                        ComList[id].Execute(client, data);
                    }
                }
            }
            catch (Exception e)
            {
                GError.AddError("CommandExecute ObjID = " + objID + "  " + e.Message);
            }
        }

        /// <summary>
        /// Runs a command object against a given object's entry, ignoring the command's own
        /// CommandToID.
        /// </summary>
        public static void Execute(UIN objID, IGCommand com)
        {
            try
            {
                Interlocked.Increment(ref CurrComPerSec);
                UIN id = objID + com.CommandID;
                if (ComList.ContainsKey(id))
                {
                    ComList[id].Execute(com);
                }
            }
            catch (Exception e)
            {
                GError.AddError("Error CommandExecute  = " + com.CommandName + " ObjID = " + objID + "  " + e.Message);
            }
        }

        /// <summary>
        /// Routes by the command's own CommandToID: empty means the global entry, otherwise the
        /// per-object key. Handlers receive the same object, so nothing is encoded or decoded.
        /// </summary>
        public static void Execute(IGCommand com)
        {
            try
            {
                Interlocked.Increment(ref CurrComPerSec);
                UIN id;
                if (com.CommandToID == UIN.EmptyUin)
                {
                    id = com.CommandID;
                }
                else
                {
                    id = com.CommandToID + com.CommandID;
                }
                if (ComList.ContainsKey(id))
                {
                    ComList[id].Execute(com);
                }

            }
            catch (Exception e)
            {
                GError.AddError("Error CommandExecute = " + com.CommandName + "  " + e.Message);
            }
        }

    }

    /// <summary>
    /// Pairs a command id with a handler registered under a module, as stored in OnCommandList; the
    /// handler is typed Object so one list can hold every command's delegate type.
    /// </summary>
    public class GModuleCommandItem
    {
        public UIN CommandID;
        public Object CommandEvent;
    }

    /// <summary>
    /// Request counterpart of GCommands, without module tracking or peer callbacks; its Execute
    /// methods return the handler's reply bytes.
    /// </summary>
    static class GRequests
    {

        private static Dictionary<UIN, List<UIN>> objects = new Dictionary<UIN, List<UIN>>();
        private static Object objectLocker = new Object();


        private static Dictionary<UIN, String> comName = new Dictionary<UIN, String>();

        /// <summary>
        /// Keys are a request id or objID + id, built the same way as in GCommands.
        /// </summary>
        public static Dictionary<UIN, IGRequest> ComList = new Dictionary<UIN, IGRequest>();

        public static void AddRequest(UIN comID, IGRequest com)
        {
            if (!ComList.ContainsKey(comID))
            {
                ComList[comID] = com;
            }

        }

        public static void AddRequestName(UIN comID, String name)
        {
            comName[comID] = name;
        }

        public static String GetRequestName(UIN comID)
        {
            if (!comName.ContainsKey(comID)) return "";
            return comName[comID];
        }


        private static void addObjectRequest(UIN objID, UIN id)
        {
            lock (objectLocker)
            {
                if (!objects.ContainsKey(objID))
                {
                    objects[objID] = new List<UIN>();
                }
                if (!objects[objID].Contains(id))
                {
                    objects[objID].Add(id);
                }
            }
        }

        private static void removeObjectRequest(UIN objID, UIN id)
        {
            lock (objectLocker)
            {
                if (objects.ContainsKey(objID))
                {
                    objects[objID].Remove(id);
                }
            }
        }

        private static void removeObject(UIN objID)
        {
            lock (objectLocker)
            {
                if (objects.ContainsKey(objID))
                {
                    foreach (UIN id in objects[objID])
                    {
                        ComList.Remove(id);
                    }
                    objects[objID].Clear();
                    objects[objID] = null;
                    objects.Remove(objID);
                }
            }
        }

        /// <summary>
        /// No module lookup here: the handler goes straight to AddEvent&lt;T&gt;(e), and only when
        /// the id is already registered.
        /// </summary>
        public static void Add<T>(UIN comID, T comEvent)
        {
            if (ComList.ContainsKey(comID))
            {
                ComList[comID].AddEvent<T>(comEvent);
            }
        }
        /// <summary>
        /// Creates one T per combined key and tracks the key under the object for Remove(objID); no
        /// callbacks are invoked.
        /// </summary>
        public static void Add<T, E>(UIN comID, E comEvent, UIN objID) where T : IGRequest, new()
        {
            UIN id = objID + comID;
            addObjectRequest(objID, id);
            if (!ComList.ContainsKey(id))
            {
                ComList[id] = new T();
            }
            ComList[id].AddEvent<E>(comEvent);
        }
        public static void Remove<T>(UIN comID, T comEvent)
        {
            UIN id = comID;
            if (ComList.ContainsKey(id))
            {
                ComList[id].RemoveEvent<T>(comEvent);
            }
        }
        public static void Remove<T>(UIN comID, T comEvent, UIN objID)
        {
            UIN id = objID + comID;
            removeObjectRequest(objID, id);
            if (ComList.ContainsKey(id))
            {
                ComList[id].RemoveEvent<T>(comEvent);
            }
        }


        public static bool Exists(UIN id)
        {
            return ComList.ContainsKey(id);
        }
        public static bool Exists(UIN comID, UIN objID)
        {
            UIN id = objID + comID;
            return ComList.ContainsKey(id);
        }

        public static void Remove(UIN objID)
        {
            removeObject(objID);
        }

        /// <summary>
        /// Returns an empty array, not null, when no handler matched or the data was eight bytes or
        /// shorter.
        /// </summary>
        public static byte[] Execute(byte[] data)
        {
            if (data != null && data.Length > 8)
            {
                UIN id = GConvert.ToUIN(data);
                if (ComList.ContainsKey(id))
                {
                    return ComList[id].Execute(data);
                }
            }
            return new byte[0];
        }
        public static byte[] Execute(byte[] data, UIN objID)
        {
            if (data != null && data.Length > 8)
            {
                UIN id = objID + GConvert.ToUIN(data);
                if (ComList.ContainsKey(id))
                {
                    return ComList[id].Execute(data);
                }
            }
            return new byte[0];
        }

        /// <summary>
        /// Uses the request's ID plus the given object id as the key.
        /// </summary>
        public static byte[] Execute(UIN objID, IGRequest com)
        {
            UIN id = objID + com.ID;
            if (ComList.ContainsKey(id))
            {
                return ComList[id].Execute(com);
            }
            return new byte[0];
        }

        /// <summary>
        /// Uses the request's ID alone, so only global entries are reached.
        /// </summary>
        public static byte[] Execute(IGRequest com)
        {
            UIN id = com.ID;
            if (ComList.ContainsKey(id))
            {
                return ComList[id].Execute(com);
            }
            return new byte[0];
        }
    }

    #endregion

    /// <summary>
    /// A SocketAsyncEventArgs that remembers its data array, whether that array came from
    /// GBufferManager and which Completed handler it was given, so the pool can undo all three on
    /// release.
    /// </summary>
    public class GEventArg : SocketAsyncEventArgs
    {
        public byte[] DataBuffer = null;
        /// <summary>
        /// 1 while handed out and 0 while free; it changes only through Interlocked, and a new arg
        /// starts at 1, so it is in use from creation.
        /// </summary>
        public int Use = 1;
        /// <summary>
        /// Position returned by the pool list when the arg was added.
        /// </summary>
        public int Num;
        internal EventHandler<SocketAsyncEventArgs> eventCompleted = null;
        internal bool useBuffManager = false;
        /// <summary>
        /// Drops the data reference only; unlike GEventArgList.FreeEventArg it neither returns the
        /// buffer nor unhooks the handler.
        /// </summary>
        public void Free()
        {
            DataBuffer = null;
        }
    }

    public static class GEventArgList
    {

        /// <summary>
        /// Every arg created stays here, and free ones are reused instead of being discarded.
        /// </summary>
        private static GTList<GEventArg> argList = new GTList<GEventArg>();

        /// <summary>
        /// Counts a snapshot: other threads may claim or free args while the loop runs.
        /// </summary>
        public static int GetUsedArgCount()
        {
            int cnt = 0;
            foreach (GEventArg e in argList)
            {
                if (e.Use == 1)
                {
                    cnt++;
                }
            }
            return cnt;
        }

        public static int GetAllArgCount()
        {
            return argList.Count;
        }

        /// <summary>
        /// Empties the pool list; args already handed out keep working but are no longer reused.
        /// </summary>
        public static void Clear()
        {
            argList.Clear();
        }

        /// <summary>
        /// Returns the buffer to GBufferManager only if it was taken from there, so arrays passed
        /// to GetEventArg(byte[]) are never pooled. Use is reset last, after the handler is
        /// unhooked, so another thread cannot claim the arg while it still carries the old handler.
        /// </summary>
        public static void FreeEventArg(GEventArg arg)
        {
            if (arg.useBuffManager)
            {
                GBufferManager.SetBuffer(arg.DataBuffer);
            }
            arg.DataBuffer = null;
            arg.Completed -= arg.eventCompleted;
            arg.eventCompleted = null;
            Interlocked.Exchange(ref arg.Use, 0);
        }

        /// <summary>
        /// Claims the first free arg with CompareExchange, which moves Use from 0 to 1 only if it
        /// is still 0, so two threads cannot take the same arg. The arg gets a pooled buffer of
        /// bufSize bytes, or 8192 when bufSize is zero or negative, plus the completion handler.
        /// When none is free, a new arg is built and added. On an exception the error is logged and
        /// null is returned.
        /// </summary>
        public static GEventArg GetEventArg(int bufSize, EventHandler<SocketAsyncEventArgs> onCompleted)
        {
            try
            {
                GEventArg arg = null;
                foreach (GEventArg it in argList)
                {
                    if (Interlocked.CompareExchange(ref it.Use, 1, 0) == 0)
                    {
                        arg = it;
                        arg.DataBuffer = GBufferManager.GetBuffer(bufSize > 0 ? bufSize : 8192);
                        arg.useBuffManager = true;
                        arg.Completed += onCompleted;
                        arg.eventCompleted = onCompleted;
                        arg.SetBuffer(arg.DataBuffer, 0, arg.DataBuffer.Length);
                        break;
                    }
                }
                if (arg == null)
                {
                    arg = new GEventArg();
                    arg.DataBuffer = GBufferManager.GetBuffer(bufSize > 0?bufSize:8192);
                    arg.useBuffManager = true;
                    arg.Completed += onCompleted;
                    arg.eventCompleted = onCompleted;
                    arg.SetBuffer(arg.DataBuffer, 0, arg.DataBuffer.Length);
                    // The list's Add result is stored as Num.
                    arg.Num = argList.Add(arg);
                }
                return arg;


            }
            catch (Exception r)
            {
                GError.AddError(GUtils.GetCurrentMethodName() + " " + r.Message);
            }
            return null;
        }

        /// <summary>
        /// Same claiming scheme, but it wraps the caller's array as it is and marks it as not
        /// pooled, so FreeEventArg leaves that array alone.
        /// </summary>
        public static GEventArg GetEventArg(byte[] data, EventHandler<SocketAsyncEventArgs> onCompleted)
        {
            try
            {
                GEventArg arg = null;
                foreach (GEventArg it in argList)
                {
                    if (Interlocked.CompareExchange(ref it.Use, 1, 0) == 0)
                    {
                        arg = it;
                        arg.DataBuffer = data;
                        arg.useBuffManager = false;
                        arg.Completed += onCompleted;
                        arg.eventCompleted = onCompleted;
                        arg.SetBuffer(arg.DataBuffer, 0, arg.DataBuffer.Length);
                        break;
                    }
                }
                if (arg == null)
                {
                    arg = new GEventArg();
                    arg.Completed += onCompleted;
                    arg.eventCompleted = onCompleted;
                    arg.DataBuffer = data;
                    arg.useBuffManager = false;
                    arg.SetBuffer(arg.DataBuffer, 0, arg.DataBuffer.Length);
                    arg.Num = argList.Add(arg);
                }
                return arg;


            }
            catch (Exception r)
            {
                GError.AddError(GUtils.GetCurrentMethodName() + " " + r.Message);
            }
            return null;
        }
    }

    /// <summary>
    /// Collects several framed commands into one byte array under a lock so they can be sent
    /// together; GetPacket hands the array over and starts again empty.
    /// </summary>
    public class GCommandPacket
    {
        private byte[] packet = new byte[0];
        private object locker = new object();
        public bool IsEmpty
        {
            get
            {
                lock (locker)
                {
                    return packet.Length == 0;
                }
            }
        }
        /// <summary>
        /// Returns the current batch buffer to GBufferManager and discards its contents.
        /// </summary>
        public void Clear()
        {
            lock (locker)
            {
                if (packet.Length > 0)
                {
                    GBufferManager.SetBuffer(packet);
                }
                packet = new byte[0];
            }
        }
        /// <summary>
        /// Frames the command with GProtocol.BuildPacket, then grows the batch by copying the old
        /// contents and the new frame into a GBufferManager buffer sized to their sum. The old
        /// buffer goes back to the manager unless it is the empty starting array. A 40-byte batch
        /// plus a 25-byte frame asks for a 65-byte buffer.
        /// </summary>
        public void AddCommand(IGCommand com)
        {
            lock (locker)
            {
                byte[] data = GProtocol.BuildPacket(com.Build());
                byte[] buff = GBufferManager.GetBuffer(packet.Length + data.Length);
                Buffer.BlockCopy(packet, 0, buff, 0, packet.Length);
                Buffer.BlockCopy(data, 0, buff, packet.Length, data.Length);
                if (packet.Length > 0)
                {
                    GBufferManager.SetBuffer(packet);
                }
                packet = buff;
            }
        }
        /// <summary>
        /// The returned array passes to the caller and is not given back to GBufferManager here;
        /// the next AddCommand starts a new batch.
        /// </summary>
        public byte[] GetPacket()
        {
            lock (locker)
            {
                byte[] data = packet;
                packet = new byte[0];
                return data;
            }

        }
    }

    public static class GProtocol
    {

        /// <summary>
        /// Fixed 8-byte marker that starts every frame; headerBytes caches its bytes for the
        /// comparisons in HaveHeader.
        /// </summary>
        private static UIN Header = (UIN)3068642531269868L;
        private static byte[] headerBytes = Header.GetBytes();
        /// <summary>
        /// Applies the same framing as BuildPacket to com.Build(); it returns null and logs if
        /// building fails.
        /// </summary>
        public static byte[] BuildCommand(IGCommand com)
        {
            try
            {
                using (GBufferWriter buf = new GBufferWriter())
                {
                    buf.Write(Header);
                    buf.Write(com.Build());
                    return buf.ToArray();
                }
            }
            catch (Exception e)
            {
                GError.AddError(GUtils.GetCurrentMethodName() + " " + e.Message);
            }
            return null;
        }

        /// <summary>
        /// Writes the header and then the data through GBufferWriter; HaveCommand expects the int32
        /// at offset 8 to be the payload length and the payload to start at offset 12.
        /// </summary>
        public static byte[] BuildPacket(byte[] data)
        {
            try
            {
                using (GBufferWriter buf = new GBufferWriter())
                {
                    buf.Write(Header);
                    buf.Write(data);
                    return buf.ToArray();
                }
            }
            catch (Exception e)
            {
                GError.AddError(GUtils.GetCurrentMethodName() + " " + e.Message);
            }
            return null;
        }

        /// <summary>
        /// Aligns the receive buffer on a frame header, replacing data through ref. A header at the
        /// start returns true and leaves data untouched; a header found later drops the bytes
        /// before it. Buffers of eight bytes or fewer are left as they are and give false.
        /// </summary>
        public static bool HaveHeader(ref byte[] data)
        {
            try
            {
                if (data.Length > 8)
                {
                    if (data[0] == headerBytes[0] && data[1] == headerBytes[1] && data[2] == headerBytes[2] && data[3] == headerBytes[3]
                        && data[4] == headerBytes[4] && data[5] == headerBytes[5] && data[6] == headerBytes[6] && data[7] == headerBytes[7])
                    {
                        return true;
                    }
                    int ind = -1;
                    // The search starts at 1 because offset 0 was just checked, and it stops at
                    // the first match. A 20-byte buffer with the header at offset 5 becomes the 15
                    // bytes from offset 5.
                    for (int i = 1; i + headerBytes.Length <= data.Length && ind < 0; i++)
                    {
                        int j = 0;
                        while (j < headerBytes.Length && data[i + j] == headerBytes[j]) j++;
                        if (j == headerBytes.Length) ind = i;
                    }
                    if (ind > -1)
                    {
                        byte[] newData = new byte[data.Length - ind];
                        Buffer.BlockCopy(data, ind, newData, 0, newData.Length);
                        data = newData;
                        return true;
                    }
                    // No header anywhere means the buffer is discarded but for its last 7 bytes,
                    // which may start a header that the next read completes.
                    byte[] tail = new byte[headerBytes.Length - 1];
                    Buffer.BlockCopy(data, data.Length - tail.Length, tail, 0, tail.Length);
                    data = tail;
                }
                return false;
            }
            catch (Exception e)
            {
                GError.AddError(GUtils.GetCurrentMethodName() + " " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Cuts one complete frame off the front of data: com receives the payload and data keeps
        /// what follows. A 30-byte buffer with length 10 at offset 8 yields bytes 12 to 21 as com
        /// and leaves the 8 bytes from offset 22. Under 10 bytes, no header or an incomplete frame
        /// gives false with com null, and data keeps any realignment HaveHeader did, so the caller
        /// can append the next read and call again.
        /// </summary>
        public static bool HaveCommand(ref byte[] data, out byte[] com)
        {
            com = null;
            try
            {
                if (data == null || data.Length < 10)
                {
                    return false;
                }
                if (!HaveHeader(ref data))
                {
                    return false;
                }
                int LenData = BitConverter.ToInt32(data, 8);
                // A negative length cannot belong to a frame, so that header is skipped and the next
                // one looked for.
                if (LenData < 0)
                {
                    // Only the header is dropped, so the next search starts at what was the length
                    // field.
                    byte[] rest = new byte[data.Length - 8];
                    Buffer.BlockCopy(data, 8, rest, 0, rest.Length);
                    data = rest;
                    return HaveCommand(ref data, out com);
                }
                // A 24-byte buffer with length 20 has 12 payload bytes available, fewer than 20,
                // so it waits for more data.
                if (LenData > data.Length - 12)
                {
                    return false;
                }
                com = new byte[LenData];
                Buffer.BlockCopy(data, 12, com, 0, com.Length);
                if (data.Length - 12 - com.Length > 0)
                {
                    byte[] newData = new byte[data.Length - 12 - com.Length];
                    Buffer.BlockCopy(data, 12 + com.Length, newData, 0, newData.Length);
                    data = newData;
                }
                else
                {
                    data = new byte[0];
                }
                return true;
            }
            catch (Exception e)
            {
                GError.AddError(GUtils.GetCurrentMethodName() + " " + e.Message);
                return false;
            }
        }
        /// <summary>
        /// Behaves the same as HaveCommand, including the retry after a negative length, and
        /// advances data the same way.
        /// </summary>
        public static bool GetCommand(ref byte[] data, out byte[] com)
        {
            com = null;
            try
            {
                if (data == null || data.Length < 10)
                {
                    return false;
                }
                if (!HaveHeader(ref data))
                {
                    return false;
                }
                int LenData = BitConverter.ToInt32(data, 8);
                if (LenData < 0)
                {
                    byte[] rest = new byte[data.Length - 8];
                    Buffer.BlockCopy(data, 8, rest, 0, rest.Length);
                    data = rest;
                    return GetCommand(ref data, out com);
                }
                if (LenData > data.Length - 12)
                {
                    return false;
                }
                com = new byte[LenData];
                Buffer.BlockCopy(data, 12, com, 0, com.Length);
                if (data.Length - 12 - com.Length > 0)
                {
                    byte[] newData = new byte[data.Length - 12 - com.Length];
                    Buffer.BlockCopy(data, 12 + com.Length, newData, 0, newData.Length);
                    data = newData;
                }
                else
                {
                    data = new byte[0];
                }
                return true;
            }
            catch (Exception e)
            {
                GError.AddError(GUtils.GetCurrentMethodName() + " " + e.Message);
                return false;
            }
        }
    }
}
