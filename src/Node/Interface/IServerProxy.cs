/*
 * Outbound channel the node uses to reach the game server, a zone's battle server, or one player
 * by UUID.
 */
using CommonAI.Zone;
using CommonAI.Zone.Instance;
using CommonLang.Protocol;
using XmdsServerNode.Node.R2bNotify;

namespace XmdsServerNode.Node.Interface
{
    public interface IServerProxy
    {
        void SendToGameServer(string playerUUID, string evtType, object msg);
        void SendToBattleServer(InstanceZone zone, R2BNotifyMessage msg);
        void SendMsgToPlayer(string playerUUID, IMessage msg);
    }
}
