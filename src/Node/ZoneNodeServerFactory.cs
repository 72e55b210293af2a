/*
 * Zone server factory that holds the node's server proxy and gives each new zone a quest adapter
 * that sends quest events through that proxy. Everything else comes from the base factory.
 */
using CommonAI.Zone;
using CommonAI.Zone.Helper;
using CommonAI.Zone.Instance;
using CommonAIServer.Node;
using CommonLang.Log;
using CommonLang.Property;
using CommonLang.Vector;
using XmdsCommon.Message;
using XmdsCommon.Plugin;
using XmdsCommonServer.Message;
using XmdsCommonServer.Plugin;
using XmdsCommonServer.Plugin.Units;

namespace XmdsServerNode.Node
{
    public class ZoneNodeServerFactory : XmdsZoneServerFactory {
        private Interface.IServerProxy mProxy;
        public ZoneNodeServerFactory(Interface.IServerProxy proxy) {
            mProxy = proxy;
        }
        public override IQuestAdapter CreateQuestAdapter(InstanceZone zone) {
            return new XmdsQuestAdapterServerProfile(zone, mProxy);
        }
    }

}
