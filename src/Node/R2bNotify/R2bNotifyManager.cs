/*
 * Maps notification names to message classes and defines those messages. Init uses reflection to
 * find non-virtual subclasses of R2BNotifyMessage and registers each under its simple class name,
 * which is the same string MessageName returns. GetR2bNotifyMessage then creates a fresh instance
 * from a name, or returns null for an unknown name. Each message applies itself to a zone through
 * OnHandle. Some call the zone's quest adapter directly; others queue a task that runs inside the
 * zone.
 */
using System;
using System.Collections.Generic;
using CommonLang;
using CommonLang.Log;
using CommonLang.Property;
using XmdsCommon.Message;
using XmdsCommonServer.Message;

namespace XmdsServerNode.Node.R2bNotify
{
	public class R2bNotifyManager
	{
		private static Logger log = LoggerFactory.GetLogger("R2bNotifyManager");
        /// <summary>
        /// Empty until Init runs, so any lookup before that returns null.
        /// </summary>
        private static HashMap<string, Type> mMessageTypeMap = new HashMap<string, Type>();

		private static void LoadR2BNotifyMessage()
		{
			try
			{
				Type baseType = typeof(R2BNotifyMessage);
				foreach (Type subType in ReflectionUtil.GetNoneVirtualSubTypes(baseType))
				{
					// IsSubclassOf excludes the base type itself, so only concrete message classes
					// are registered.
					if (subType.IsSubclassOf(baseType))
					{
						mMessageTypeMap.Add(subType.Name, subType);
					}
				}
			}
			catch (Exception e)
			{
				// The error is logged and rethrown, so a failed scan stops node startup instead of
				// leaving the map half filled.
				log.Error("LoadS2bNotifyMessage : " + e.ToString());
				throw;
			}
        }
        public static void Init() {
			LoadR2BNotifyMessage();
        }

		/// <summary>
		/// Returns a new, empty instance on each call. The caller fills its fields before calling
		/// OnHandle.
		/// </summary>
		public static R2BNotifyMessage GetR2bNotifyMessage(string eventName)
		{
			Type type;
			if (mMessageTypeMap.TryGetValue(eventName, out type))
			{
				return ReflectionUtil.CreateInstance(type) as R2BNotifyMessage;
			}
			return null;
		}
    }

    public delegate void OnGameServerMessageHandler(CommonAI.Zone.Instance.InstanceZone zone, R2BNotifyMessage act);

    public abstract class R2BNotifyMessage {
        public string MessageName {
            get {
                return this.GetType().Name;
            }
        }
        /// <summary>
        /// The base handler does nothing, so a message that does not override it has no effect on
        /// the zone.
        /// </summary>
        public virtual void OnHandle(CommonAI.Zone.Instance.InstanceZone zone) {
        }
    }


    public class QuestAcceptedR2B : R2BNotifyMessage {
        public string playerUUID;
        public string questID;

        public override void OnHandle(CommonAI.Zone.Instance.InstanceZone zone) {
            zone.QuestAdapter.OnQuestAcceptedHandler(playerUUID, questID);
        }
    }

    public class QuestCommittedR2B : R2BNotifyMessage {
        public string playerUUID;
        public string questID;

        public override void OnHandle(CommonAI.Zone.Instance.InstanceZone zone) {
            zone.QuestAdapter.OnQuestCommittedHandler(playerUUID, questID);
        }
    }
    public class QuestDroppedR2B : R2BNotifyMessage {
        public string playerUUID;
        public string questID;

        public override void OnHandle(CommonAI.Zone.Instance.InstanceZone zone) {
            zone.QuestAdapter.OnQuestDroppedHandler(playerUUID, questID);
        }
    }

    public class QuestStatusChangedR2B : R2BNotifyMessage {
        public string playerUUID;
        public string questID;
        public bool initStatus;
        public List<KeyValue> status;
        public struct KeyValue {
            public string key;
            public string value;
        }

        /// <summary>
        /// The order matters when initStatus is set. The quest is accepted first so it exists, then
        /// each status pair is applied, then the InitOK attribute is set to "1" last. For example,
        /// two pairs give one accept, two status calls, and then the InitOK call.
        /// </summary>
        public override void OnHandle(CommonAI.Zone.Instance.InstanceZone zone) {
            if(initStatus)
                zone.QuestAdapter.OnQuestAcceptedHandler(playerUUID, questID);
            if(status != null) {
                foreach(KeyValue kv in status) {
                    zone.QuestAdapter.OnQuestStatusChangedHandler(playerUUID, questID, kv.key, kv.value);
                }
            }
            if(initStatus)
                zone.QuestAdapter.OnQuestStatusChangedHandler(playerUUID, questID, XmdsCommon.Plugin.XmdsQuestData.Attribute_InitOK, "1");
        }
    }

    public class LaunchPlayerEffectR2B : R2BNotifyMessage {
        public string playerUUID;
        public string Name;
        public bool BindBody;
        public string BindPartName;
        public float ScaleToBodySize;
        public string SoundName;
        public int EffectTimeMS = 0;
        public int EarthQuakeMS;
        public float EarthQuakeXYZ;
        public string CameraAnimation;
        public CommonAI.Zone.LaunchEffect launchEffect;

        public override void OnHandle(CommonAI.Zone.Instance.InstanceZone zone) {
            // The effect event is built and sent inside a zone task. If the player is no longer in
            // the zone when the task runs, nothing is sent.
            zone.queueTask((z) => {
                XmdsCommon.Message.DynamicUnitEffectB2C evt = new XmdsCommon.Message.DynamicUnitEffectB2C();
                evt.Name = Name;
                evt.BindBody = BindBody;
                evt.BindPartName = BindPartName;
                evt.ScaleToBodySize = ScaleToBodySize;
                evt.SoundName = SoundName;
                evt.EarthQuakeMS = EarthQuakeMS;
                evt.EarthQuakeXYZ = EarthQuakeXYZ;
                evt.CameraAnimation = CameraAnimation;
                evt.EffectTimeMS = EffectTimeMS;
                CommonAI.Zone.Instance.InstancePlayer player = z.getPlayerByUUID(playerUUID);
                if(player != null) {
                    player.queueEvent(evt, false);
                }
            });
        }
    }


    public class TreasureActivityInfoR2B : R2BNotifyMessage
    {
        public int[] timeOpenCloseList;
        public int[] monsterIdProbabilityList;
        public int createBossIntervalMS;
        public int maxMonsterCount;

        public override void OnHandle(CommonAI.Zone.Instance.InstanceZone zone)
        {
            // If the zone is not a ZoneIntervalRebirthMonster, the call fails and the error is
            // rethrown inside the task with the message name in front.
            zone.queueTask((z) => {
                try
                {
                    XmdsCommonZone.Zones.ZoneIntervalRebirthMonster obj = z as XmdsCommonZone.Zones.ZoneIntervalRebirthMonster;

                    obj.InitSceneDataFromGameServer(timeOpenCloseList, monsterIdProbabilityList, createBossIntervalMS, maxMonsterCount);
                }
                catch (Exception e)
                {
                    throw new Exception("TreasureActivityInfoR2B Error" + e.ToString());
                }
            });
        }
    }
}
