/*
 * Round-trips values through the library's binary and text serialisers. These are GBufferWriter
 * and GBufferReader over a temporary file and in memory; GConvert's byte, text, list, JSON and
 * form-post conversions; and GJson and GStringStore object serialisation. The GJsonCommand and
 * GJsonList builders are checked against exact strings. Failed reads do not throw: they return
 * defaults and report through the static GError.OnError hook. errorsOf sets that hook for one
 * action, then clears it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace GServer.Tests
{
    public class SerialisationTests
    {
        static readonly Guid SomeGuid = new Guid("1a2b3c4d-5e6f-7081-92a3-b4c5d6e7f809");
        /// <summary>
        /// Fixed values so every run writes and compares the same data.
        /// </summary>
        static readonly UIN SomeUin = UIN.LoadFromString("423E997EDCE38DE3");

        /// <summary>
        /// Collects what GError reports while an action runs.
        /// </summary>
        static List<string> errorsOf(Action action)
        {
            List<string> errors = new List<string>();
            GError.OnError = errors.Add;
            // Clearing in finally leaves no hook set even when the action throws.
            try { action(); }
            finally { GError.OnError = null; }
            return errors;
        }

        [Fact]
        public void BufferValuesRoundTripThroughAFile()
        {
            string file = Path.GetTempFileName();
            DateTime when = new DateTime(2026, 12, 14, 11, 38, 50);
            try
            {
                using (GBufferWriter w = new GBufferWriter(file))
                {
                    // Each plain Write is paired with its Optimized variant so both encodings are
                    // read back, including int.MaxValue, ulong.MaxValue, negatives and an empty
                    // string.
                    w.Write(true); w.WriteOptimized(false);
                    w.Write(-123456); w.WriteOptimized(-300); w.WriteOptimized(int.MaxValue);
                    w.Write(-1234567890123L); w.WriteOptimized(9876543210L);
                    w.Write((short)-12); w.Write((byte)200); w.Write((sbyte)-5); w.Write((ushort)65000);
                    w.Write(4000000000u); w.WriteOptimized(4000000001u);
                    w.Write(ulong.MaxValue); w.WriteOptimized(ulong.MaxValue - 1);
                    w.Write(1.5f); w.WriteOptimized(-2.25f); w.Write(Math.PI); w.WriteOptimized(-0.125);
                    w.Write("héllo, wörld"); w.WriteOptimized("");
                    w.Write(new byte[] { 1, 2, 3 }); w.Write(new[] { 1, -2, 3 });
                    // EmptyUin through the optimized writer covers the zero case.
                    w.Write(SomeUin); w.WriteOptimized(SomeUin); w.WriteOptimized(UIN.EmptyUin);
                    w.Write(SomeGuid); w.WriteOptimized(SomeGuid); w.Write(when);
                }
                List<string> errors = errorsOf(() =>
                {
                    using (GBufferReader r = new GBufferReader(file))
                    {
                        // Reads mirror the writes one for one, type and variant alike, since the
                        // file holds the values back to back with nothing to resync on.
                        Assert.True(r.ReadBoolean()); Assert.False(r.ReadOptimizedBoolean());
                        Assert.Equal(-123456, r.ReadInt32()); Assert.Equal(-300, r.ReadOptimizedInt32()); Assert.Equal(int.MaxValue, r.ReadOptimizedInt32());
                        Assert.Equal(-1234567890123L, r.ReadInt64()); Assert.Equal(9876543210L, r.ReadOptimizedInt64());
                        Assert.Equal(-12, r.ReadInt16()); Assert.Equal(200, r.ReadByte()); Assert.Equal(-5, r.ReadSByte()); Assert.Equal(65000, r.ReadUInt16());
                        Assert.Equal(4000000000u, r.ReadUInt32()); Assert.Equal(4000000001u, r.ReadOptimizedUInt32());
                        Assert.Equal(ulong.MaxValue, r.ReadUInt64()); Assert.Equal(ulong.MaxValue - 1, r.ReadOptimizedUInt64());
                        Assert.Equal(1.5f, r.ReadSingle()); Assert.Equal(-2.25f, r.ReadOptimizedSingle()); Assert.Equal(Math.PI, r.ReadDouble()); Assert.Equal(-0.125, r.ReadOptimizedDouble());
                        Assert.Equal("héllo, wörld", r.ReadString()); Assert.Equal("", r.ReadOptimizedString());
                        Assert.Equal(new byte[] { 1, 2, 3 }, r.ReadBytes()); Assert.Equal(new[] { 1, -2, 3 }, r.ReadIntArray());
                        Assert.Equal(SomeUin, r.ReadUIN()); Assert.Equal(SomeUin, r.ReadOptimizedUIN()); Assert.Equal(UIN.EmptyUin, r.ReadOptimizedUIN());
                        Assert.Equal(SomeGuid, r.ReadGuid()); Assert.Equal(SomeGuid, r.ReadOptimizedGuid()); Assert.Equal(when, r.ReadDateTime());
                        // Position reaching Length shows every written byte was consumed.
                        Assert.Equal(r.Length, r.Position);
                    }
                });
                Assert.Empty(errors);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void ReadPastTheEndFailsForEveryLaterRead()
        {
            List<string> errors = errorsOf(() =>
            {
                using (GBufferReader r = new GBufferReader(new byte[] { 0x11, 0x22 }))
                {
                    // Two bytes cannot hold an Int32: the read returns 0 and reports an error. The
                    // later reads on this reader are expected to fail and return defaults too,
                    // even a single byte that would fit.
                    Assert.Equal(0, r.ReadInt32());
                    Assert.Equal(0, r.ReadByte());
                    Assert.Equal(UIN.EmptyUin, r.ReadUIN());
                }
                using (GBufferReader r = new GBufferReader(new byte[0]))
                {
                    Assert.Equal(0, r.ReadInt16());
                    Assert.Equal(0, r.ReadByte());
                }
                // A new Guid name under the temp folder gives a path that does not exist.
                using (GBufferReader r = new GBufferReader(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".missing")))
                {
                    Assert.Equal(0L, r.ReadInt64());
                    Assert.Equal(0.0, r.ReadDouble());
                }
            });
            // Seven reads are made, so the expected count of eight includes one report beyond the
            // reads themselves.
            Assert.Equal(8, errors.Count);
        }

        /// <summary>
        /// GetSize must count the bytes of a UIN and two doubles exactly as Write lays them out.
        /// </summary>
        class Sized
        {
            public UIN Id = UIN.NewUin;
            public double Value = 2.5;
            public double Other = -1;
        }

        [Fact]
        public void GetSizeCountsWhatWriteWrites()
        {
            Sized sized = new Sized();
            using (GBufferWriter w = new GBufferWriter())
            {
                w.Write(sized.Id);
                w.Write(sized.Value);
                w.Write(sized.Other);
                // The fields are written in declaration order with plain Write, and GetSize must
                // give the same total, for example UIN size plus 8 + 8 for the doubles.
                Assert.Equal(w.ToArray().Length, GBufferWriter.GetSize(sized));
            }
        }

        [Fact]
        public void ConvertRoundTripsValuesBytesAndText()
        {
            // Each value goes through bytes and through text, by type parameter and by Type.
            roundTrip(-123456);
            roundTrip(4000000000u);
            roundTrip((short)-12);
            roundTrip((ushort)65000);
            roundTrip(-1234567890123L);
            roundTrip(ulong.MaxValue);
            roundTrip((byte)200);
            roundTrip((sbyte)-5);
            roundTrip(true);
            roundTrip(1.5f);
            roundTrip(-0.125);
            roundTrip("héllo");
            roundTrip(new DateTime(2026, 12, 14, 11, 38, 50));
            roundTrip(SomeUin);
            roundTrip(SomeGuid);
            Assert.Equal(SomeGuid, GConvert.StringToObject(SomeGuid.ToString(), typeof(Guid)));
            // A sample value in place of a Type gives a result of the sample's type.
            Assert.Equal(SomeGuid, GConvert.StringToObject(SomeGuid.ToString(), Guid.Empty));
            // Empty text converts to the type's zero instead of failing.
            Assert.Equal(0, GConvert.StringToObject("", typeof(int)));

            List<UIN> uins = new List<UIN> { SomeUin, UIN.EmptyUin, UIN.NewUin };
            // EmptyUin and an empty string inside lists must survive GetBytes and ToList
            // unchanged.
            Assert.Equal(uins, GConvert.ToList<UIN>(GConvert.GetBytes(uins)));
            List<string> texts = new List<string> { "a", "", "ü" };
            Assert.Equal(texts, GConvert.ToList<string>(GConvert.GetBytes(texts)));
            Assert.Equal(new[] { "x", "yz" }, GConvert.ToStringArray(GConvert.GetBytes(new[] { "x", "yz" })));

            // Commas, colons, quotes and backslashes in keys and values test JSON escaping both
            // ways.
            Dictionary<string, string> map = new Dictionary<string, string> { { "a", "1" }, { "b", "two, with: marks" }, { "path \"c\"", "C:\\dir \"q\"" } };
            Assert.Equal(map, GConvert.JsonToDictionary(GConvert.DictionaryToJson(map)));
            // A trailing & adds no key, and a name with nothing after = maps to an empty string.
            Assert.Equal(new Dictionary<string, string> { { "a", "1" }, { "b", "2" } }, GConvert.HttpPostToDictionary("a=1&b=2&"));
            Assert.Equal(new Dictionary<string, string> { { "name", "Ann" }, { "note", "" } }, GConvert.HttpPostToDictionary("name=Ann&note="));
            Assert.Equal(new Dictionary<string, string> { { "q", "" } }, GConvert.HttpPostToDictionary("q="));
        }

        static void roundTrip<T>(T value)
        {
            // The value is passed as object, so the conversion has to go by its runtime type.
            Assert.Equal(value, GConvert.ToObject<T>(GConvert.GetBytes((object)value)));
            Assert.Equal(value, GConvert.StringToObject<T>(GConvert.ObjectToString(value, "true", "false")));
            Assert.Equal(value, GConvert.StringToObject(GConvert.ObjectToString(value, "true", "false"), typeof(T)));
        }

        /// <summary>
        /// Mixed field types; Name and Note carry quotes, a comma, = and &amp; to test escaping in
        /// both text formats.
        /// </summary>
        public class Record
        {
            public int Id;
            public string Name;
            public string Note;
            public Guid Key;
            public UIN Owner;
            public bool Active;
        }

        static Record record()
        {
            return new Record { Id = 11, Name = "he said \"ok\", twice", Note = "a=b&c", Key = SomeGuid, Owner = SomeUin, Active = true };
        }

        static void sameRecord(Record expected, Record actual)
        {
            Assert.Equal(expected.Id, actual.Id);
            Assert.Equal(expected.Name, actual.Name);
            Assert.Equal(expected.Note, actual.Note);
            Assert.Equal(expected.Key, actual.Key);
            Assert.Equal(expected.Owner, actual.Owner);
            Assert.Equal(expected.Active, actual.Active);
        }

        /// <summary>
        /// The key and value texts of a packed dictionary, in order, after its count.
        /// </summary>
        static List<string> unpack(byte[] packed)
        {
            List<string> texts = new List<string>();
            using (GBufferReader r = new GBufferReader(packed))
            {
                // The count is of pairs, so 2 * count strings follow, key then value.
                int count = r.ReadInt32();
                for (int i = 0; i < 2 * count; i++)
                    texts.Add(r.ReadString());
                Assert.Equal(r.Length, r.Position);
            }
            return texts;
        }

        [Fact]
        public void JsonRoundTripsObjectsDictionariesAndBuiltText()
        {
            Record read = new Record();
            GJson.Deserialize(GJson.Serialize(record()), read);
            sameRecord(record(), read);
            read = new Record();
            // A default Record, with null strings and empty Guid and UIN, must come back as it
            // went in.
            GJson.Deserialize(GJson.Serialize(new Record()), read);
            sameRecord(new Record(), read);
            // A type with no public fields must serialise and deserialise without error.
            GJson.Deserialize(GJson.Serialize(new object()), new object());

            Dictionary<string, string> map = new Dictionary<string, string> { { "first", "1, 2" }, { "quote", "ends in \"" } };
            Assert.Equal(map, GJson.GetDictionary(GJson.Serialize(map)));
            Assert.Equal(new[] { "first", "1, 2", "quote", "ends in \"" }, unpack(GJson.GetDictionaryPacked(GJson.Serialize(map))));
            // A null value comes back as an empty string.
            Assert.Equal("", GJson.GetDictionary(GJson.Serialize(new Dictionary<string, string> { { "none", null } }))["none"]);
            Assert.Empty(GJson.GetDictionary("{}"));

            using (GJsonCommand command = new GJsonCommand())
            {
                command.AddObject("Empty");
                command.AddComField("Name", "ComSocketTest");
                command.AddErrorField("Text", "no \"C:\\dir\"");
                // The field-less "Empty" object leaves no trace in the output; quote and backslash
                // are escaped as \" and \\.
                Assert.Equal("{ \"Command\": { \"Name\": \"ComSocketTest\"}, \"Error\": { \"Text\": \"no \\\"C:\\\\dir\\\"\"}}", command.GetString());
            }
            using (GJsonList list = new GJsonList("items"))
            {
                // AddObject with an empty name returns an unnamed object whose fields become an
                // array element.
                list.AddObject("").AddField("n", "1");
                list.AddObject("").AddField("n", "2");
                Assert.Equal("\"items\": [ { \"n\": \"1\"}, { \"n\": \"2\"}]", list.GetString());
            }
        }

        [Fact]
        public void StringStoreRoundTripsObjectsAndPackedDictionaries()
        {
            Record read = new Record();
            GStringStore.Deserialize(GStringStore.Serialize(record()), read);
            sameRecord(record(), read);
            read = new Record();
            GStringStore.Deserialize(GStringStore.Serialize(new Record()), read);
            sameRecord(new Record(), read);
            GStringStore.Deserialize(GStringStore.Serialize(new object()), new object());

            Dictionary<string, string> map = new Dictionary<string, string> { { "map", "a=1" }, { "next", "x&y" } };
            // The string store packs to the same layout as GJson: a pair count, then key and value
            // texts.
            Assert.Equal(new[] { "map", "a=1", "next", "x&y" }, unpack(GStringStore.GetDictionaryPacked(GStringStore.Serialize(map))));
        }
    }
}
