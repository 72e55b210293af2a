/*
 * Holds a player's UUID with lists of item slot statuses and zone environment variables. The UUID
 * is fixed when the object is created, and both lists start empty.
 */
using System.Collections.Generic;
using CommonAI;
using CommonAI.Zone;
using CommonAI.ZoneClient.ClientStruct;
using CommonLang.IO;
using CommonLang.Property;

namespace XmdsServerNode.Node
{
    public class TemporalityPlayerData
    {
        public readonly string PlayerUUID;
        public List<UnitItemStatus> SlotItems = new List<UnitItemStatus>();
        public List<ZoneEnvironmentVar> EnvVars = new List<ZoneEnvironmentVar>();
        public TemporalityPlayerData(string uuid) {
            PlayerUUID = uuid;
        }
    }
}
