using CommonAI.Zone.Instance;
using CommonLang.Protocol;
using XmdsServerNode.Node.Interface;
using XmdsServerNode.Node.R2bNotify;

namespace XmdsServerNode.Node
{
    /// <summary>
    /// Routes by player session: to the game server of the node the player is in, and to the player's
    /// client; a notify runs on its zone's task queue. A player with no bound session is skipped.
    /// </summary>
    public class ServerProxy : IServerProxy
    {
        public void SendToGameServer(string playerUUID, string evtType, object msg)
        {
            var z = Binding(playerUUID);
            if (z != null)
            {
                (z.node as ServerZoneNode).SendToGameServer(evtType, msg);
            }
        }

        public void SendToBattleServer(InstanceZone zone, R2BNotifyMessage msg)
        {
            zone.queueTask(z => msg.OnHandle(z));
        }

        public void SendMsgToPlayer(string playerUUID, IMessage msg)
        {
            var z = Binding(playerUUID);
            if (z != null)
            {
                z.Send(msg);
            }
        }

        private static ServerZoneNode.ZoneNodePlayer Binding(string playerUUID)
        {
            var session = PlayerSession.Find(playerUUID);
            return session == null ? null : session.BindingObject;
        }
    }
}
