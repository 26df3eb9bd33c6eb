using System;
using System.Linq;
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

            Sample.SameFields(com, Sample.Decode(type, com.Build()), true, true);
            Assert.Equal(com.Build(), com.Build(GProtocolType.Default));

            Assert.Equal(com.GetFieldNameList().Length, com.GetFieldValueList("true", "false").Length);
            Sample.SameFields(com, com.FillCommand(com.GetFieldValueList("true", "false")), false, false);

            Sample.SameFields(com, com.FillCommand(GConvert.JsonToDictionary(com.BuildToString())), false, false);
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
