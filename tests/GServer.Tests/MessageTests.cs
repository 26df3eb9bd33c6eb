/*
 * Checks every command struct that Sample finds: its fields must survive the binary Build and
 * Decode round trip, the value-list form and the JSON text form. It also checks that the
 * reward-coins command list keys its five entries by lower-case name and by ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Xunit;

namespace GServer.Tests
{
    public class MessageTests
    {
        [Theory]
        [MemberData(nameof(Sample.CommandTypes), MemberType = typeof(Sample))]
        public void EveryFieldComesBackInEachForm(Type type)
        {
            IGCommand com = Sample.Fill(type);

            // Only the binary form is compared with byte[] fields and CommandToID included; the
            // list and JSON forms below are compared without them.
            Sample.SameFields(com, Sample.Decode(type, com.Build()), true, true);
            Assert.Equal(com.Build(), com.Build(GProtocolType.Default));

            Assert.Equal(com.GetFieldNameList().Length, com.GetFieldValueList("true", "false").Length);
            Sample.SameFields(com, com.FillCommand(com.GetFieldValueList("true", "false")), false, false);

            Dictionary<string, string> json = GConvert.JsonToDictionary(com.BuildToString());
            Sample.SameFields(com, com.FillCommand(json), false, false);
            foreach (FieldInfo f in type.GetFields().Where(f => f.FieldType == typeof(byte[])))
                Assert.Equal(BitConverter.ToString((byte[])f.GetValue(com)).Replace("-", ""), json[f.Name.ToLower()]);
            // Even a default-constructed command must build to text that opens with a brace.
            Assert.StartsWith("{", ((IGCommand)Activator.CreateInstance(type)).BuildToString());
        }

        [Fact]
        public void RewardCoinsCommandListNamesTheStructs()
        {
            Assert.Equal(5, ComRewardCoinsCommandList.NameList.Count);
            foreach (var pair in ComRewardCoinsCommandList.NameList)
                Assert.Equal(pair.Value.CommandName.ToLower(), pair.Key);
            Assert.Equal(5, ComRewardCoinsCommandList.IDList.Count);
            foreach (var pair in ComRewardCoinsCommandList.IDList)
                Assert.Equal(pair.Value.CommandID, pair.Key);
        }
    }
}
