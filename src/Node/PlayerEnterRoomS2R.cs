/*
 * Data for a player entering a room: a flag name, unit creation data, position and facing
 * direction.
 */
using CommonAI.Zone;
using CommonAI.ZoneServer;
using CommonLang.Vector;
using XmdsCommonServer.Message;

namespace XmdsServerNode.Node {
	public class PlayerEnterRoomS2R {
		public string FlagName;
        public CreateUnitInfoR2B UnitData;
		public Vector2 Pos = new Vector2();
		public float direction = 0;
	}
}
