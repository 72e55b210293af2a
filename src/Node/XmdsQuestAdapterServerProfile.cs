/*
 * Quest adapter for a zone that forwards accept, commit, drop and status changes to the game
 * server as argument tuples under the "taskEvent" type. It also relays messages to players, all
 * through the server proxy. When the proxy is null, every send is skipped. Status updates differ
 * from the rest: after being forwarded, they are also applied locally through the base handler.
 */
using CommonAI.Zone;
using CommonAI.Zone.Helper;
using CommonAI.Zone.Instance;
using CommonLang.Protocol;
using XmdsCommon.Plugin;

namespace XmdsServerNode.Node {
    public class XmdsQuestAdapterServerProfile : IQuestAdapter {
        private readonly Interface.IServerProxy mProxy;
        private const string EVENT_TYPE = "taskEvent";

        public XmdsQuestAdapterServerProfile(InstanceZone zone, Interface.IServerProxy proxy) : base(zone) {
            mProxy = proxy;
        }

        public override void Dispose() {
            base.Dispose();
        }

		private void SendToGameServer(string playerUUID, object msg)
		{
			if (mProxy != null)
            {
                mProxy.SendToGameServer(playerUUID, EVENT_TYPE, msg);
			}
		}
        private void SendMsgToPlayer(string playerUUID, IMessage msg)
		{
			if (mProxy != null)
            {
                mProxy.SendMsgToPlayer(playerUUID, msg);
			}
		}

        /// <summary>
        /// The first tuple element names the operation, for example ("AcceptQuest", player, quest,
        /// args).
        /// </summary>
        public override void DoAcceptQuest(string playerUUID, string quest, string args) {
            var m = new ARG4<string, string, string, string>("AcceptQuest", playerUUID, quest, args);
            SendToGameServer(playerUUID, m);
        }
		public override void DoSendMsgToPlayer(string playerUUID, IMessage msg) {
            SendMsgToPlayer(playerUUID, msg);
		}

        public override void DoCommitQuest(string playerUUID, string quest, string args) {
            var m = new ARG4<string, string, string, string>("CommitQuest", playerUUID, quest, args);
            SendToGameServer(playerUUID, m);
        }

        public override void DoDropQuest(string playerUUID, string quest, string args) {
            var m = new ARG4<string, string, string, string>("DropQuest", playerUUID, quest, args);
            SendToGameServer(playerUUID, m);
        }

        public override void DoUpdateQuestStatus(string playerUUID, string quest, string key, string value) {
            var m = new ARG5<string, string, string, string, string>("UpdateQuestStatus", playerUUID, quest, key, value);
            SendToGameServer(playerUUID, m);
            // Applied locally right after forwarding, so the zone sees the new status without
            // waiting for a notification back.
            base.OnQuestStatusChangedHandler(playerUUID, quest, key, value);
        }
	}
}
