/*
 * Exercises the server's utility classes, one area per test: an INI file's save, reload, move and
 * delete cycle; the mapping between type names, type codes and CLR types; the ordered dictionary,
 * list and string builder, alone and under writes from two threads; the byte-buffer and
 * socket-event-argument pools; and the error and log callbacks. GBufferManager, GEventArgList and
 * GError are static, so the tests return pooled items and clear the handlers once they are done
 * with them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace GServer.Tests
{
    public class UtilityTests
    {
        [Fact]
        public void IniFileSavesAndLoadsBack()
        {
            // A directory with a new GUID in its name keeps this run's files apart from any other,
            // and the finally block removes it.
            string dir = Path.Combine(Path.GetTempPath(), "gserver-ini-" + Guid.NewGuid());
            Directory.CreateDirectory(dir);
            try
            {
                GIniFile ini = new GIniFile(Path.Combine(dir, "a.ini"));
                // One section is added as "[server]" with brackets and one as "client" without;
                // GetSections below expects both names without brackets.
                ini.Add("[server]");
                ini["server"].Add("host=127.0.0.1");
                // The value itself contains '=', so a loaded line must split at the first '='
                // only: the test expects key "query" with value "a=b".
                ini["server"].Add("query=a=b");
                ini.Add("client");
                ini["client"]["name"] = "player";
                Assert.True(ini.Save());

                // A second instance reads the saved file, so the asserts check the text on disk
                // rather than the object that wrote it.
                GIniFile read = new GIniFile(ini.FileName);
                Assert.True(read.Load());
                Assert.Equal(new[] { "server", "client" }, read.GetSections());
                Assert.True(read.HasSection("client"));
                Assert.False(read.HasSection("other"));
                Assert.Equal(new[] { "host", "query" }, read["server"].GetKeys());
                Assert.Equal("a=b", read["server"]["query"]);
                Assert.True(read["client"].HasKey("name"));
                Assert.False(read["client"].HasKey("host"));

                string moved = Path.Combine(dir, "b.ini");
                // Move is expected to rename the file on disk and update FileName, leaving nothing
                // at the old path.
                Assert.True(read.Move(moved));
                Assert.Equal(moved, read.FileName);
                Assert.False(File.Exists(ini.FileName));
                Assert.True(read.Delete());
                Assert.False(read.Exists());
                // After Delete the object also holds no sections and enumerates as empty.
                Assert.Empty(read);

                // The old path is free again after the move; a key placed before any section
                // header is expected to make Load report failure.
                File.WriteAllText(ini.FileName, "key=value\n[section]\n");
                Assert.False(new GIniFile(ini.FileName).Load());
            }
            finally
            {
                // The recursive delete runs even when an assertion fails.
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ObjectTypeCodesAndTypesAgree()
        {
            // For each name, GetTypeID and GetType must act as inverses, mapping the name to a
            // code and the code back to the named CLR type.
            Dictionary<string, Type> names = new Dictionary<string, Type> {
                { "int", typeof(int) }, { "string", typeof(string) }, { "UIN", typeof(UIN) }, { "byte", typeof(byte) },
                { "short", typeof(short) }, { "long", typeof(long) }, { "float", typeof(float) }, { "double", typeof(double) },
                { "bool", typeof(bool) }, { "DateTime", typeof(DateTime) }, { "byte[]", typeof(byte[]) } };
            foreach (var pair in names)
                Assert.Equal(pair.Value, GObjectType.GetType(GObjectType.GetTypeID(pair.Key)));
            // An unknown name gives code 0, and code 0 gives null, so 0 serves as the "no type"
            // code.
            Assert.Equal(0, GObjectType.GetTypeID("decimal"));
            Assert.Null(GObjectType.GetType(0));

            // Types with no entry in the name map are checked through their code constants
            // instead.
            Assert.Equal(typeof(sbyte), GObjectType.GetType(GObjectType.TypeSByte));
            Assert.Equal(typeof(ushort), GObjectType.GetType(GObjectType.TypeUShort));
            Assert.Equal(typeof(ulong), GObjectType.GetType(GObjectType.TypeULong));
            Assert.Equal(typeof(Guid), GObjectType.GetType(GObjectType.TypeGuid));
            Assert.Equal(typeof(uint), GObjectType.GetType(GObjectType.TypeUInt));
            Assert.Equal(GObjectType.TypeBytes, GObjectType.GetTypeID("byte[]"));
        }

        [Fact]
        public void CollectionsKeepWhatIsAddedInOrder()
        {
            // Enumeration follows insertion order: after "one" is removed, the keys come out as
            // "two", "three".
            GTDictionary<string, int> map = new GTDictionary<string, int>();
            map.Add("one", 1);
            map["two"] = 2;
            map.Add("three", 3);
            Assert.Equal(2, map["two"]);
            Assert.True(map.Remove("one"));
            Assert.False(map.ContainsKey("one"));
            Assert.Equal(new[] { "two", "three" }, map.Select(p => p.Key));

            GTList<string> list = new GTList<string>();
            // Add returns the new item's index, here 0 for the first item.
            Assert.Equal(0, list.Add("a"));
            list.Add("c");
            // Inserting at index 1 moves "c" to index 2.
            list.Insert(1, "b");
            Assert.Equal("b", list[1]);
            Assert.True(list.Remove("a"));
            Assert.Equal(new[] { "b", "c" }, list);

            // Cyrillic, accented and dash characters alongside ASCII mean multi-byte UTF-8 text
            // spans the two appends.
            string text = "Привет, мир! ütf-8 — " + new string('x', 9);
            using (GStringBuilder builder = new GStringBuilder())
            {
                builder.Add(text);
                builder.Add(text);
                Assert.Equal(text + text, builder.GetString());
            }
            using (GStringBuilder builder = new GStringBuilder())
            {
                // 4 << 20 is 4,194,304 characters, and Length is expected to report exactly that
                // count.
                builder.Add(new string('y', 4 << 20));
                Assert.Equal(4 << 20, builder.Length);
            }
        }

        [Fact]
        public void CollectionsKeepEveryWriteWhileAnotherThreadRemoves()
        {
            // The main thread writes keys 0..5999 and 6000 "kept" items while the remover adds and
            // removes key -1 and "removed". Any write lost to the interleaving would leave a count
            // below 6000.
            GTDictionary<int, int> map = new GTDictionary<int, int>();
            GTList<string> list = new GTList<string>();
            Thread remover = new Thread(() =>
            {
                for (int i = 0; i < 6000; i++)
                {
                    map[-1] = i;
                    map.Remove(-1);
                    list.Add("removed");
                    list.Remove("removed");
                }
            });
            remover.Start();
            for (int i = 0; i < 6000; i++)
            {
                map[i] = i;
                list.Add("kept");
            }
            remover.Join();
            // The filter leaves out key -1, which belongs only to the remover.
            Assert.Equal(6000, map.Count(p => p.Key >= 0));
            Assert.Equal(6000, list.Count(v => v == "kept"));
        }

        [Fact]
        public void PoolsHandOutWhatWasFreed()
        {
            // SetBuffer puts the array back in the pool, and the next request of the same size is
            // expected to return that same array.
            byte[] buffer = GBufferManager.GetBuffer(12345);
            GBufferManager.SetBuffer(buffer);
            Assert.Same(buffer, GBufferManager.GetBuffer(12345));

            // Port 0 lets the system pick a free port; the listener is stopped after its single
            // accept.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (Socket sender = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                sender.Connect((IPEndPoint)listener.LocalEndpoint);
                using (Socket receiver = listener.AcceptSocket())
                {
                    listener.Stop();
                    int first = 0;
                    ManualResetEvent received = new ManualResetEvent(false);
                    // This event arg's handler counts calls and the arg is freed at once; first
                    // must still be 0 at the end, so reuse must not keep the old handler.
                    GEventArg arg = GEventArgList.GetEventArg(16, (s, e) => first++);
                    GEventArgList.FreeEventArg(arg);
                    // A snapshot of the pool's total. Each later GetEventArg must reuse a freed
                    // arg rather than create one, so the total stays unchanged.
                    int count = GEventArgList.GetAllArgCount();
                    byte[] data = new byte[] { 1, 2, 3 };
                    // Given a byte array instead of a size, the arg must use that very array as
                    // its DataBuffer.
                    GEventArg again = GEventArgList.GetEventArg(data, (s, e) => received.Set());
                    Assert.Equal(count, GEventArgList.GetAllArgCount());
                    Assert.Same(data, again.DataBuffer);
                    GEventArgList.FreeEventArg(again);

                    GEventArg reused = GEventArgList.GetEventArg(8, (s, e) => received.Set());
                    Assert.Equal(count, GEventArgList.GetAllArgCount());
                    // ReceiveAsync returns true when the receive is pending, so the handler sets
                    // the event later; the wait allows 5 seconds.
                    Assert.True(receiver.ReceiveAsync(reused));
                    sender.Send(data);
                    Assert.True(received.WaitOne(5000));
                    // Only the first BytesTransferred bytes of the 8-byte buffer hold the 3 bytes
                    // that were sent.
                    Assert.Equal(data, reused.DataBuffer.Take(reused.BytesTransferred));
                    Assert.Equal(0, first);
                    GEventArgList.FreeEventArg(reused);
                }
            }
        }

        [Fact]
        public void ErrorsAndLogsReachTheHandlers()
        {
            List<string> errors = new List<string>(), logs = new List<string>();
            // The handlers are static, so the finally block clears them to keep these lists out of
            // later tests.
            GError.OnError = errors.Add;
            GError.OnLog = logs.Add;
            try
            {
                GError.AddError("plain text");
                try { throw new InvalidOperationException("thrown text"); }
                catch (Exception e) { GError.AddError(e); }
                GError.AddLog("log text");
            }
            finally
            {
                GError.OnError = null;
                GError.OnLog = null;
            }
            Assert.Equal("plain text", errors[0]);
            Assert.Contains("thrown text", errors[1]);
            Assert.Equal(new[] { "log text" }, logs);
        }
    }
}
