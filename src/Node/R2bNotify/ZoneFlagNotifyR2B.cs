/*
 * Notification carrying one integer, which its handler passes to the zone's GSZoneFlagNotifyMsg.
 */
using CommonAI.Zone;
using CommonAI.Zone.Instance;

namespace XmdsServerNode.Node.R2bNotify {
    public class ZoneFlagNotifyR2B : R2BNotifyMessage {
        public int value1;

        public override void OnHandle(InstanceZone zone) {
            zone.GSZoneFlagNotifyMsg(value1);
        }
    }
}
