// Stand-in for XmdsCommon, XmdsCommonServer and XmdsCommonZone, the game's plug-in layer on the engine
// (not served; a plain stand-in): its properties, units, messages, zone factory, AOI and zones. Only what
// the node calls, doing its plain work.
using System;
using System.Collections.Generic;
using System.Linq;
using CommonAI;
using CommonAI.Zone;
using CommonAI.Zone.Instance;
using CommonAI.Zone.ZoneEditor;
using XmdsCommonServer.Message;
using XmdsCommonServer.Plugin.Scene;
using XmdsCommonServer.Plugin.Units;

namespace XmdsCommon.Plugin
{
    public static class XmdsQuestData
    {
        public const string Attribute_InitOK = "InitOK";
    }

    public class XmdsItemProperties
    {
        public XmdsItemType ItemType;
        public enum XmdsItemType
        {
            Normal,
            Drop,
        }
    }
}

namespace XmdsCommon.Plugin.Units
{
    public class XmdsUnitProperties
    {
        /// <summary>Static units are seen from anywhere in the zone.</summary>
        public bool IsStaticUnit;
        /// <summary>A player's data from the game server.</summary>
        public XmdsUnitData ServerData;
    }
}

namespace XmdsCommon.Plugin.Scene
{
    public class XmdsSceneProperties
    {
        public float AOIMinRange;
        public float AOIMaxRange;
        public int AutoFightFlag;
        /// <summary>The zone brings monsters back at intervals set by the game server.</summary>
        public bool IntervalRebirthMonster;
        public XmdsServerSceneData ServerSceneData;
        public int GetAutoFightFlag() { return AutoFightFlag; }
    }
}

namespace XmdsCommon.Message
{
    public class PlayerGotItemB2C : ObjectEvent
    {
        public string IconName;
        public int Qty;
        public int Quality;
    }

    public class DynamicUnitEffectB2C : ObjectEvent
    {
        public string Name;
        public bool BindBody;
        public string BindPartName;
        public float ScaleToBodySize;
        public string SoundName;
        public int EarthQuakeMS;
        public float EarthQuakeXYZ;
        public string CameraAnimation;
        public int EffectTimeMS;
    }
}

namespace XmdsCommonServer.Message
{
    /// <summary>An event of a player for the game server.</summary>
    public class MessagePlayerEventB2R : ObjectEvent
    {
        public string eventName;
    }

    /// <summary>An event of the zone for the game server.</summary>
    public class MessageZoneEventB2R : ZoneEvent
    {
        public string eventName;
    }

    /// <summary>An event of the map for the game server.</summary>
    public class MessageMapEventB2R : ZoneEvent
    {
        public string eventName;
    }

    public class PlayerExceptionEventB2R : MessagePlayerEventB2R
    {
        public string playerId;
        public string instanceId;
        public string reason;
    }

    /// <summary>One player saving another from death.</summary>
    public class PlayerSaveEventR2B
    {
        public InstanceUnit Decedent;
        public InstanceUnit Saver;
        public int SaveTime;
    }

    public class TeamInfoEventR2B
    {
        public List<string> UUIDList;
    }

    /// <summary>The game server's data for a player's unit.</summary>
    public class CreateUnitInfoR2B
    {
        public int UnitTemplateID;
        public byte Force;
        public XmdsUnitData ServerData;
    }

    public class DropItem : BattleMessage
    {
        public string ObjID;
        public int TemplateID;
        public string Name;
        public string FileName;
        public string IconName;
        public int Qty;
        public int Quality;
        public int TTL;
        public int FreezeTime;
        public int ProtectTime;
        public byte Mode;
        public float OriginX;
        public float OriginY;
        public string code;
        public string bindPlayerId;
        public List<string> PlayerUUID;
    }
}

namespace XmdsCommonServer.Plugin
{
    public static class XmdsConstConfig
    {
        public static int GAME_UPDATE_INTERVAL_MS = 50;
        public enum AreaType
        {
            Normal,
            Wild,
        }
    }

    /// <summary>
    /// The game's side of a unit: it keeps what reaches it, revives whom a save names, and adds HP.
    /// </summary>
    public class XmdsVirtual : IVirtualUnit
    {
        public readonly InstanceUnit mUnit;
        /// <summary>The statuses from the game server and the custom events, oldest first.</summary>
        public readonly List<object> Received = new List<object>();

        public XmdsVirtual(InstanceUnit unit) { mUnit = unit; }

        public void doEvent(CYVATROCustomOpType type) { Received.Add(type); }

        public void ReceiveMsgR2B(object msg)
        {
            Received.Add(msg);
            var save = msg as PlayerSaveEventR2B;
            if (save != null && save.Decedent.IsDead)
            {
                save.Decedent.CurrentHP = save.Decedent.MaxHP;
            }
        }

        /// <summary>
        /// Adds HP up to the maximum; returns how much was added.
        /// </summary>
        public int AddHPByItem(int addHP)
        {
            int before = mUnit.CurrentHP;
            mUnit.CurrentHP = Math.Min(before + addHP, mUnit.MaxHP);
            return mUnit.CurrentHP - before;
        }

        /// <summary>
        /// Tells this unit's client that a unit's HP changed by value.
        /// </summary>
        public void SendHPChangeMessage(uint objectID, int value)
        {
            mUnit.queueEvent(new XmdsCommonZone.Player.Encoders.UnitHPChangeB2C { ObjectID = objectID, Value = value }, false);
        }
    }

    public class XmdsInstancePlayer : InstancePlayer
    {
        public bool IsReady { get; private set; }
        public void PlayerReady() { IsReady = true; }
    }

    public class XmdsDropableInstanceItem : InstanceItem
    {
    }

    /// <summary>
    /// Makes the game's zones, players, units and items; the quest adapter is the node's.
    /// </summary>
    public abstract class XmdsZoneServerFactory : InstanceZoneFactory
    {
        public override EditorScene CreateEditorScene(TemplateManager templates, SceneData data)
        {
            return data.Properties.IntervalRebirthMonster ? new XmdsCommonZone.Zones.ZoneIntervalRebirthMonster(templates, data) : new EditorScene(templates, data);
        }
        public override InstancePlayer CreatePlayer() { return new XmdsInstancePlayer(); }
        public override IVirtualUnit CreateUnitVirtual(InstanceUnit unit) { return new XmdsVirtual(unit); }
        public override InstanceItem CreateItem() { return new XmdsDropableInstanceItem(); }
    }
}

namespace XmdsCommonServer.Plugin.Scene
{
    public class XmdsServerSceneData
    {
        public byte AllowAutoGuard;
        public bool CalPKValue;
        public string SceneHard;
        public bool UsespaceDiv;
        public XmdsCommonServer.Plugin.XmdsConstConfig.AreaType CurAreaType;
    }

    /// <summary>
    /// A player's own area of interest; the units in it belong to its owner.
    /// </summary>
    public class XmdsPlayerAOI
    {
        public readonly InstanceUnit Owner;
        public XmdsPlayerAOI(InstanceUnit owner) { Owner = owner; }

        /// <summary>
        /// Takes the units of this area, other than players, out of the zone.
        /// </summary>
        public void Cleanup()
        {
            foreach (var u in Owner.Parent.AllUnits.Where(u => u.AoiStatus == this && !(u is InstancePlayer)).ToList())
            {
                Owner.Parent.RemoveObject(u);
            }
        }
    }
}

namespace XmdsCommonServer.Plugin.Units
{
    public class XmdsUnitData
    {
        public XmdsUnitBaseInfo BaseInfo = new XmdsUnitBaseInfo();
    }

    public class XmdsUnitBaseInfo
    {
        public string name;
    }
}

namespace XmdsCommonZone.Player.Encoders
{
    public class UnitHPChangeB2C : ObjectEvent
    {
        public int Value;
    }
}

namespace XmdsCommonZone.Zones
{
    /// <summary>
    /// A zone whose treasure monsters the game server schedules.
    /// </summary>
    public class ZoneIntervalRebirthMonster : EditorScene
    {
        public int[] TimeOpenCloseList { get; private set; }
        public int[] MonsterIdProbabilityList { get; private set; }
        public int CreateBossIntervalMS { get; private set; }
        public int MaxMonsterCount { get; private set; }

        public ZoneIntervalRebirthMonster(TemplateManager templates, SceneData data) : base(templates, data) { }

        public void InitSceneDataFromGameServer(int[] timeOpenCloseList, int[] monsterIdProbabilityList, int createBossIntervalMS, int maxMonsterCount)
        {
            TimeOpenCloseList = timeOpenCloseList;
            MonsterIdProbabilityList = monsterIdProbabilityList;
            CreateBossIntervalMS = createBossIntervalMS;
            MaxMonsterCount = maxMonsterCount;
        }
    }
}
