/*
 * Maps the five reward-coins commands to instances twice, once by lower-case name and once by
 * command id, so a command can be found by either key; Prefix holds the group's name.
 */
using System.Collections.Generic;

namespace GServer
{
    public static class ComRewardCoinsCommandList
    {
        public static string Prefix = "ComRewardCoins";
        public static Dictionary<string, IGCommand> NameList = new Dictionary<string, IGCommand>
        {
            {"comgetplayerdatarequest", new ComGetPlayerDataRequest()},
            {"comupdateplayerdata", new ComUpdatePlayerData()},
            {"comsavedata", new ComSaveData()},
            {"comrewardcoins", new ComRewardCoins()},
            {"comrewardcoinsprocessed", new ComRewardCoinsProcessed()}
        };
        /// <summary>
        /// Each table creates its own instances, so the same command is a different object here
        /// than in NameList.
        /// </summary>
        public static Dictionary<UIN, IGCommand> IDList = new Dictionary<UIN, IGCommand>
        {
            {ComGetPlayerDataRequest.Commandid, new ComGetPlayerDataRequest()},
            {ComUpdatePlayerData.Commandid, new ComUpdatePlayerData()},
            {ComSaveData.Commandid, new ComSaveData()},
            {ComRewardCoins.Commandid, new ComRewardCoins()},
            {ComRewardCoinsProcessed.Commandid, new ComRewardCoinsProcessed()}
        };
    }
}
