/*
 * Exercises the process-wide command registry and the framing of command bytes. The first test
 * adds ComSharedGetFile handlers three ways: globally, for one target UIN, and under a module ID
 * obtained through OnAddModuleCommand. It then checks which handlers each Execute reaches, and
 * that RemoveEvent and RemoveByModule stop them. The second test feeds a framed byte stream to
 * GProtocol in uneven pieces and checks that whole frames come out in order. It also checks that a
 * frame with a negative length is passed over and that GCommandPacket yields the same frames.
 * Registrations outlive a test, so each one is undone in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace GServer.Tests
{
    public class RegistryTests
    {
        /// <summary>
        /// CommandToID decides which handlers run; each command gets a fresh ClientID.
        /// </summary>
        static ComSharedGetFile file(string name, UIN to)
        {
            return new ComSharedGetFile { FileName = name, ClientID = UIN.NewUin, CommandToID = to };
        }

        [Fact]
        public void HandlersFireWhereTheyAreRegisteredUntilRemoved()
        {
            UIN objID = UIN.NewUin;
            UIN moduleID = UIN.NewUin;
            List<string> global = new List<string>(), perObject = new List<string>(), module = new List<string>();
            _ComSharedGetFileEvent onGlobal = com => global.Add(com.FileName);
            _ComSharedGetFileEvent onObject = com => perObject.Add(com.FileName);
            _ComSharedGetFileEvent onModule = com => module.Add(com.FileName);
            ComSharedGetFile.AddEvent(onGlobal);
            ComSharedGetFile.AddEvent(onObject, objID);
            // The ID returned here is the one later passed to RemoveByModule, and only the handler
            // added while the hook is set is removed by it; the hook is cleared at once so no
            // later registration picks it up.
            GCommands.OnAddModuleCommand = (comID, name) => moduleID;
            try
            {
                ComSharedGetFile.AddEvent(onModule);
            }
            finally
            {
                GCommands.OnAddModuleCommand = null;
            }
            try
            {
                // Both Execute overloads are used, raw bytes and struct. EmptyUin as target
                // reaches the global and module handlers, objID reaches only the per-object
                // handler, and the unregistered target of "e" reaches none.
                GCommands.Execute(null, file("a", UIN.EmptyUin).Build());
                GCommands.Execute(file("b", UIN.EmptyUin));
                GCommands.Execute(null, file("c", objID).Build());
                GCommands.Execute(file("d", objID));
                GCommands.Execute(null, file("e", UIN.NewUin).Build());
                Assert.Equal(new[] { "a", "b" }, global);
                Assert.Equal(new[] { "a", "b" }, module);
                Assert.Equal(new[] { "c", "d" }, perObject);

                // After both removals only the global handler still runs: "f" is added to it, and
                // "g", aimed at objID, lands nowhere.
                GCommands.RemoveByModule(moduleID);
                ComSharedGetFile.RemoveEvent(onObject, objID);
                GCommands.Execute(null, file("f", UIN.EmptyUin).Build());
                GCommands.Execute(null, file("g", objID).Build());
                Assert.Equal(new[] { "a", "b", "f" }, global);
                Assert.Equal(new[] { "a", "b" }, module);
                Assert.Equal(new[] { "c", "d" }, perObject);

                ComSharedGetFile.RemoveEvent(onGlobal);
                GCommands.Execute(file("h", UIN.EmptyUin));
                Assert.Equal(new[] { "a", "b", "f" }, global);
            }
            finally
            {
                // Repeated here so the shared registry is emptied of this test's handlers even
                // when an assertion above failed.
                ComSharedGetFile.RemoveEvent(onGlobal);
                GCommands.RemoveByModule(moduleID);
                GCommands.Remove(objID);
            }
        }

        [Fact]
        public void FramesComeOutWholeAndInOrderFromPieces()
        {
            byte[] first = new ComSocketTest { Str1 = "first", Int1 = 1 }.Build();
            byte[] second = new ComSocketTest { Str1 = "second", Int1 = 2 }.Build();
            // Three stray bytes precede the first frame and must be skipped without producing a
            // command.
            byte[] wire = new byte[] { 0xEE, 0xEE, 0xEE }.Concat(GProtocol.BuildPacket(first)).Concat(GProtocol.BuildPacket(second)).ToArray();
            // Cuts inside the header, inside the length, inside the first payload and inside the second frame.
            int[] cuts = { 3 + 5, 3 + 10, 3 + 12 + 4, 3 + 12 + first.Length + 6, wire.Length };
            List<byte[]> commands = new List<byte[]>();
            byte[] data = new byte[0];
            int from = 0;
            // Each pass appends the next slice and drains every complete frame; a partial frame
            // stays in data until later slices complete it.
            foreach (int cut in cuts)
            {
                data = data.Concat(wire.Skip(from).Take(cut - from)).ToArray();
                from = cut;
                byte[] com;
                while (GProtocol.HaveCommand(ref data, out com))
                    commands.Add(com);
            }
            Assert.Equal(new[] { first, second }, commands);
            Assert.Empty(data);

            // The first frame's 8 leading bytes are kept, but -5 is written into the 4 bytes at
            // offset 8, which the cuts above treat as the length field, and its payload is
            // dropped. HaveCommand and GetCommand must each skip this and return the second frame.
            byte[] negative = GProtocol.BuildPacket(first).Take(8).Concat(BitConverter.GetBytes(-5)).Concat(GProtocol.BuildPacket(second)).ToArray();
            byte[] found;
            data = negative;
            Assert.True(GProtocol.HaveCommand(ref data, out found));
            Assert.Equal(second, found);
            data = negative;
            Assert.True(GProtocol.GetCommand(ref data, out found));
            Assert.Equal(second, found);

            GCommandPacket packet = new GCommandPacket();
            packet.AddCommand(new ComSocketTest { Str1 = "first", Int1 = 1 });
            packet.AddCommand(new ComSocketTest { Str1 = "second", Int1 = 2 });
            // AddCommand frames each command as BuildPacket does, in insertion order; taking the
            // packet leaves it empty.
            Assert.Equal(GProtocol.BuildPacket(first).Concat(GProtocol.BuildPacket(second)), packet.GetPacket());
            Assert.True(packet.IsEmpty);
        }
    }
}
