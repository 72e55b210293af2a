// Stand-in for CommonAI, the maker's game engine (not served; an engine, so a plain stand-in): templates
// read as JSON from the data root, the message types and their ids, and zones with units, players and
// items, events and a task queue. Only what the node calls, doing its plain work.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using CommonAI.Zone.Helper;
using CommonAI.Zone.Instance;
using CommonAI.Zone.ZoneEditor;
using CommonLang.IO;
using CommonLang.Log;
using CommonLang.Property;
using CommonLang.Protocol;
using XmdsCommon.Plugin;
using XmdsCommon.Plugin.Scene;
using XmdsCommon.Plugin.Units;

namespace CommonAI
{
    public enum CYVATROCustomOpType
    {
        OnUnitEnter,
    }
}

namespace CommonAI.Data
{
    public enum SceneType
    {
        Normal,
        Dungeon,
    }
}

namespace CommonAI.ZoneClient
{
    /// <summary>
    /// Tells a client that it has left the scene.
    /// </summary>
    public class PlayerLeaveScene : CommonAI.Zone.BattleMessage
    {
    }
}

namespace CommonAI.ZoneClient.ClientStruct
{
    public class UnitItemStatus
    {
    }
}

namespace CommonAI.ZoneServer.CYVATROModule
{
    /// <summary>
    /// Counts the bytes received for each message type.
    /// </summary>
    public static class CYVATROServerProfile
    {
        private static readonly ConcurrentDictionary<int, long> s_recv = new ConcurrentDictionary<int, long>();
        public static void RecordRecv(int type, long size)
        {
            s_recv.AddOrUpdate(type, size, (k, v) => v + size);
        }
    }
}

namespace CommonAI.Zone
{
    public class ZoneEnvironmentVar
    {
    }

    public class LaunchEffect
    {
    }

    public class LaunchSpell
    {
        public int SpellID;
        public PosType PType;
        public enum PosType
        {
            POS_TYPE_DEFAULT,
            POS_TYPE_TARGET_POS,
            POS_TYPE_TARGET_POS_V2,
        }
    }

    /// <summary>
    /// A key frame of a skill action or of a spell; Move and Attack are only tested for presence.
    /// </summary>
    public class KeyFrame
    {
        public LaunchSpell Spell;
        public object Move;
        public object Attack;
    }

    public class UnitActionData
    {
        public bool IsJumpToTarget;
        public List<KeyFrame> KeyFrames = new List<KeyFrame>();
    }

    public class SkillTemplate
    {
        public int ID;
        public string Name;
        public bool IsLaunchBody;
        public float AttackRange;
        public List<UnitActionData> ActionQueue = new List<UnitActionData>();
    }

    public class SpellTemplate
    {
        public int ID;
        public string Name;
        public MotionType MType;
        public float MSpeedSEC;
        public float MSpeedAdd;
        public int LifeTimeMS;
        public float BodySize;
        public object HitIntervalKeyFrame;
        public object HitOnExplosionKeyFrame;
        public List<KeyFrame> KeyFrames = new List<KeyFrame>();
        public enum MotionType
        {
            MOTION_TYPE_LINE,
            MOTION_TYPE_STRAIGHT,
            MOTION_TYPE_NO_TRACK_LINE,
            MOTION_TYPE_PARABOLA,
            MOTION_TYPE_TRACK,
            MOTION_TYPE_JL_TRACK,
            MOTION_TYPE_SEEKER,
        }
    }

    public class ItemTemplate : ICloneable
    {
        public int ID;
        public string Name;
        public string FileName;
        public int LifeTimeMS;
        public int GotCoolDownTimeMS;
        public bool DropForAll;
        public bool GotOnUse;
        public bool showLifeTime;
        public XmdsItemProperties Properties = new XmdsItemProperties();
        public object Clone() { return TemplateManager.Copy(this); }
    }

    public class UnitInfo : ICloneable
    {
        public int TemplateID;
        public string Name;
        public int MaxHP;
        public float MoveSpeedSEC;
        public XmdsUnitProperties Properties = new XmdsUnitProperties();
        public object Clone() { return TemplateManager.Copy(this); }
    }

    public class ZoneFormula
    {
        public Logger Log { get; private set; }
        public void BindLogger(Logger log) { Log = log; }
    }

    /// <summary>
    /// The templates of one data root; statically, the zone factory and the message codec of the process.
    /// </summary>
    public class TemplateManager
    {
        public static InstanceZoneFactory Factory { get; private set; }
        public static MessageFactoryGenerator MessageCodec { get; private set; }
        public static readonly ZoneFormula Formula = new ZoneFormula();
        internal static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true, Converters = { new JsonStringEnumConverter() } };

        /// <summary>
        /// Sets the zone factory and numbers every message type in the loaded assemblies.
        /// </summary>
        public static void setFactory(InstanceZoneFactory factory)
        {
            Factory = factory;
            MessageCodec = new MessageFactoryGenerator(ReflectionUtil.GetNoneVirtualSubTypes(typeof(IMessage)));
        }

        internal static T Copy<T>(T obj)
        {
            return JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(obj, Json), Json);
        }

        public List<SkillTemplate> Skills = new List<SkillTemplate>();
        public List<SpellTemplate> Spells = new List<SpellTemplate>();
        public List<ItemTemplate> Items = new List<ItemTemplate>();
        public List<UnitInfo> Units = new List<UnitInfo>();

        public CommonLang.HashMap<int, SkillTemplate> getAllSkillData()
        {
            var ret = new CommonLang.HashMap<int, SkillTemplate>();
            foreach (var s in Skills) ret[s.ID] = s;
            return ret;
        }
        public SpellTemplate getSpell(int id) { return Spells.Find(s => s.ID == id); }
        public ItemTemplate getItem(int id) { return Items.Find(s => s.ID == id); }
        public UnitInfo getUnit(int id) { return Units.Find(s => s.TemplateID == id); }
    }

    /// <summary>
    /// Base of every message: its public fields go over the binary streams.
    /// </summary>
    public abstract class BattleMessage : IMessage
    {
        public virtual void WriteExternal(OutputStream output) { output.PutFields(this); }
        public virtual void ReadExternal(InputStream input) { input.GetFields(this); }
        /// <summary>Called after reading, to resolve what refers to templates.</summary>
        public virtual void EndRead(TemplateManager templates) { }
        /// <summary>Called before writing, to resolve what refers to templates.</summary>
        public virtual void BeforeWrite(TemplateManager templates) { }
    }

    public abstract class Event : BattleMessage
    {
        public InstanceZoneObject sender;
    }

    /// <summary>
    /// An event of one object; one that a player sends goes to that player's client.
    /// </summary>
    public abstract class ObjectEvent : Event
    {
        public uint ObjectID;
    }

    /// <summary>
    /// An event of the whole zone; it goes to every player's client.
    /// </summary>
    public abstract class ZoneEvent : Event
    {
    }

    public abstract class ObjectAction : BattleMessage
    {
    }

    public enum UnitActionStatus
    {
        Idle,
        Move,
    }

    /// <summary>
    /// A client's position for its unit; the unit moves there.
    /// </summary>
    public class UnitUpdatePosAction : ObjectAction
    {
        public float X;
        public float Y;
        public float Direction;
    }

    public class UnitForceSyncPosEvent : ObjectEvent
    {
        public float X;
        public float Y;
    }

    public class AddUnitEvent : ObjectEvent
    {
        public int TemplateID;
        public float X;
        public float Y;
    }

    public class RemoveObjectEvent : ObjectEvent
    {
    }

    public class SyncItemInfo : BattleMessage
    {
        public uint ObjectID;
        public int TemplateID;
        public float X;
        public float Y;
        /// <summary>Extra data the server hands on with the item.</summary>
        public IMessage ExtData;
    }

    public class AddItemEvent : ZoneEvent
    {
        public SyncItemInfo Sync = new SyncItemInfo();
    }

    public class GameOverEvent : ZoneEvent
    {
        public int WinForce;
    }

    /// <summary>
    /// The messages of one frame for one client, numbered in sending order.
    /// </summary>
    public class PackEvent : BattleMessage
    {
        public int sequenceNo;
        public List<IMessage> events = new List<IMessage>();
    }

    /// <summary>
    /// Makes the zone's parts; the game's plug-in gives its own kinds.
    /// </summary>
    public abstract class InstanceZoneFactory
    {
        public abstract EditorScene CreateEditorScene(TemplateManager templates, SceneData data);
        public abstract InstancePlayer CreatePlayer();
        public abstract IVirtualUnit CreateUnitVirtual(InstanceUnit unit);
        public abstract InstanceItem CreateItem();
        public abstract IQuestAdapter CreateQuestAdapter(InstanceZone zone);
    }
}

namespace CommonAI.Zone.Helper
{
    public static class MoveHelper
    {
        public static float GetDistance(int intervalMS, float speedSEC)
        {
            return speedSEC * intervalMS / 1000f;
        }
    }

    public class ARG4<A, B, C, D>
    {
        public A arg1;
        public B arg2;
        public C arg3;
        public D arg4;
        public ARG4(A a, B b, C c, D d) { arg1 = a; arg2 = b; arg3 = c; arg4 = d; }
    }

    public class ARG5<A, B, C, D, E>
    {
        public A arg1;
        public B arg2;
        public C arg3;
        public D arg4;
        public E arg5;
        public ARG5(A a, B b, C c, D d, E e) { arg1 = a; arg2 = b; arg3 = c; arg4 = d; arg5 = e; }
    }

    /// <summary>
    /// A zone's link to the quest system: Do* asks the game server, On*Handler applies what it answered
    /// by raising the matching event in the zone.
    /// </summary>
    public abstract class IQuestAdapter : IDisposable
    {
        public readonly InstanceZone Zone;
        public event Action<string, string> OnQuestAccepted;
        public event Action<string, string> OnQuestCommitted;
        public event Action<string, string> OnQuestDropped;
        public event Action<string, string, string, string> OnQuestStatusChanged;

        public IQuestAdapter(InstanceZone zone) { Zone = zone; }
        public virtual void Dispose() { }

        public abstract void DoAcceptQuest(string playerUUID, string quest, string args);
        public abstract void DoCommitQuest(string playerUUID, string quest, string args);
        public abstract void DoDropQuest(string playerUUID, string quest, string args);
        public abstract void DoUpdateQuestStatus(string playerUUID, string quest, string key, string value);
        public abstract void DoSendMsgToPlayer(string playerUUID, IMessage msg);

        public void OnQuestAcceptedHandler(string playerUUID, string quest) { if (OnQuestAccepted != null) OnQuestAccepted(playerUUID, quest); }
        public void OnQuestCommittedHandler(string playerUUID, string quest) { if (OnQuestCommitted != null) OnQuestCommitted(playerUUID, quest); }
        public void OnQuestDroppedHandler(string playerUUID, string quest) { if (OnQuestDropped != null) OnQuestDropped(playerUUID, quest); }
        public void OnQuestStatusChangedHandler(string playerUUID, string quest, string key, string value)
        {
            if (OnQuestStatusChanged != null) OnQuestStatusChanged(playerUUID, quest, key, value);
        }
    }
}

namespace CommonAI.Zone.ZoneEditor
{
    public class SceneUnit
    {
        public int TemplateID;
        public byte Force;
        public float X;
        public float Y;
    }

    public class SceneFlag
    {
        public string Name;
        public float X;
        public float Y;
    }

    /// <summary>
    /// One zone's data: its map size, properties, units and flags, and the settings the node gives it.
    /// </summary>
    public class SceneData
    {
        public int ID;
        public string Name;
        public float Width;
        public float Height;
        public XmdsSceneProperties Properties = new XmdsSceneProperties();
        public List<SceneUnit> Units = new List<SceneUnit>();
        public List<SceneFlag> Flags = new List<SceneFlag>();
        public int DefaultUnitLevel;
        public double MonsterAddPropPercentWithFloor;
        public double MonsterAddPropRatioWithLv;
        public bool canRiding;
        public int killInterval;
        public int killMax;
        public int killMaxCoolTime;
        public bool isTeam;
        public CommonAI.Data.SceneType sceneType;
    }

    /// <summary>
    /// Reads a data root: templates.json holds the skills, spells, items and units, and scenes/ID.json
    /// each scene. A relative root is taken from the program's folder.
    /// </summary>
    public class EditorTemplates
    {
        public static bool DEFAULT_LOAD_FROM_BIN = false;
        public readonly string RootPath;
        public TemplateManager Templates { get; private set; }

        public EditorTemplates(string rootPath, MessageFactoryGenerator codec, bool loadFromBin)
        {
            RootPath = Path.Combine(AppContext.BaseDirectory, rootPath);
        }

        public void LoadAllTemplates(bool reload, bool check)
        {
            Templates = Read<TemplateManager>("templates.json");
        }

        public SceneData LoadScene_Server(int sceneID, bool clone, bool check)
        {
            return Read<SceneData>(Path.Combine("scenes", sceneID + ".json"));
        }

        private T Read<T>(string file)
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(RootPath, file)), TemplateManager.Json);
        }
    }

    /// <summary>
    /// A zone made from scene data, with the scene's units in it.
    /// </summary>
    public class EditorScene : InstanceZone
    {
        public EditorScene(TemplateManager templates, SceneData data) : base(templates, data)
        {
            foreach (var u in data.Units)
            {
                AddUnit(templates.getUnit(u.TemplateID), u.Force, u.X, u.Y, 0);
            }
        }
    }
}

namespace CommonAI.Zone.Instance
{
    public interface IVirtualUnit
    {
        void doEvent(CYVATROCustomOpType type);
    }

    public delegate void ObjectSendingEventHandler(InstanceZoneObject obj, ref ObjectEvent evt);

    public class InstanceZoneObject
    {
        private readonly Dictionary<string, object> mAttributes = new Dictionary<string, object>();
        public uint ID { get; internal set; }
        public InstanceZone Parent { get; internal set; }
        public float X { get; internal set; }
        public float Y { get; internal set; }
        public float Direction { get; internal set; }

        public void SetAttribute(string key, object value) { mAttributes[key] = value; }
        public T GetAttributeAs<T>(string key) where T : class
        {
            object value;
            return mAttributes.TryGetValue(key, out value) ? value as T : null;
        }
    }

    public class InstanceItem : InstanceZoneObject
    {
        public ItemTemplate Info { get; internal set; }
        public string Name { get; internal set; }
        /// <summary>What a client is sent when the item comes into its view.</summary>
        public AddItemEvent SyncEvent { get; internal set; }
    }

    public class InstanceUnit : InstanceZoneObject
    {
        private int mLockTimeMS;
        public UnitInfo Info { get; internal set; }
        public IVirtualUnit Virtual { get; internal set; }
        public byte Force { get; internal set; }
        public int CurrentHP;
        public bool IsGuard { get; set; }
        public object AoiStatus { get; set; }
        public UnitActionStatus CurrentActionStatus { get; private set; }
        public XmdsUnitProperties Properties { get { return Info.Properties; } }
        public int MaxHP { get { return Info.MaxHP; } }
        public float MoveSpeedSEC { get { return Info.MoveSpeedSEC; } }
        public bool IsDead { get { return CurrentHP <= 0; } }
        public bool IsLock { get { return mLockTimeMS > 0; } }

        public event Action<InstanceUnit> OnUpdate;
        public event Action<InstanceUnit, ObjectAction> OnHandleAction;
        public event ObjectSendingEventHandler OnObjectSendingEvent;
        public event Action<InstanceUnit> OnRemoved;
        public event Action OnRegionTransport;

        /// <summary>
        /// Locks the unit for the given zone time.
        /// </summary>
        public void Lock(int timeMS) { mLockTimeMS = timeMS; }

        /// <summary>
        /// Moves the unit straight to a point, and tells its client where it is.
        /// </summary>
        public void transport(float x, float y, bool force, int delayMS)
        {
            X = x;
            Y = y;
            if (OnRegionTransport != null) OnRegionTransport();
            queueEvent(new UnitForceSyncPosEvent { ObjectID = ID, X = x, Y = y }, false);
        }

        public void queueEvent(ObjectEvent evt, bool force)
        {
            if (OnObjectSendingEvent != null) OnObjectSendingEvent(this, ref evt);
            evt.sender = this;
            Parent.queueEvent(evt);
        }

        /// <summary>
        /// A position update moves the unit; it is moving while the position changes, else idle.
        /// </summary>
        public void doAction(ObjectAction act)
        {
            if (OnHandleAction != null) OnHandleAction(this, act);
            var pos = act as UnitUpdatePosAction;
            if (pos != null)
            {
                CurrentActionStatus = (pos.X != X || pos.Y != Y) ? UnitActionStatus.Move : UnitActionStatus.Idle;
                X = pos.X;
                Y = pos.Y;
                Direction = pos.Direction;
            }
        }

        internal void Update(int intervalMS)
        {
            if (mLockTimeMS > 0) mLockTimeMS -= intervalMS;
            if (OnUpdate != null) OnUpdate(this);
        }

        internal void Removed()
        {
            if (OnRemoved != null) OnRemoved(this);
        }
    }

    public class InstancePlayer : InstanceUnit
    {
        public string PlayerUUID { get; internal set; }
    }

    /// <summary>
    /// A running zone: its objects, its task queue and the events waiting for the node. Everything but
    /// queueTask and queueEvent runs on the zone's own thread.
    /// </summary>
    public class InstanceZone
    {
        private static readonly Logger log = LoggerFactory.GetLogger("InstanceZone");
        private readonly Dictionary<uint, InstanceZoneObject> mObjects = new Dictionary<uint, InstanceZoneObject>();
        private readonly ConcurrentQueue<Action<InstanceZone>> mTasks = new ConcurrentQueue<Action<InstanceZone>>();
        private readonly object mEventsLock = new object();
        private List<Event> mEvents = new List<Event>();
        private uint mNextID = 0;

        public string UUID;
        public readonly TemplateManager Templates;
        public readonly SceneData Data;
        public readonly Random RandomN = new Random();
        public IQuestAdapter QuestAdapter;
        public int PassTimeMS { get; private set; }
        /// <summary>The last zone flag the game server sent.</summary>
        public int GSZoneFlag { get; private set; }

        public InstanceZone(TemplateManager templates, SceneData data)
        {
            Templates = templates;
            Data = data;
        }

        public IEnumerable<InstanceZoneObject> AllObjects { get { return mObjects.Values; } }
        public IEnumerable<InstanceUnit> AllUnits { get { return mObjects.Values.OfType<InstanceUnit>(); } }

        public InstanceZoneObject getObject(uint id)
        {
            InstanceZoneObject obj;
            return mObjects.TryGetValue(id, out obj) ? obj : null;
        }

        public InstancePlayer getPlayerByUUID(string uuid)
        {
            return mObjects.Values.OfType<InstancePlayer>().FirstOrDefault(p => p.PlayerUUID == uuid);
        }

        public void queueTask(Action<InstanceZone> task) { mTasks.Enqueue(task); }

        public void queueEvent(Event evt)
        {
            lock (mEventsLock) mEvents.Add(evt);
        }

        public void GSZoneFlagNotifyMsg(int value) { GSZoneFlag = value; }

        /// <summary>
        /// True where the point is off the map.
        /// </summary>
        public bool TryTouchMap(InstanceZoneObject obj, float x, float y)
        {
            return x < 0 || y < 0 || x > Data.Width || y > Data.Height;
        }

        public InstanceUnit AddUnit(UnitInfo info, byte force, float x, float y, float direction)
        {
            return Spawn(new InstanceUnit(), info, force, x, y, direction);
        }

        public InstancePlayer AddPlayer(string uuid, UnitInfo info, byte force, float x, float y, float direction)
        {
            var player = TemplateManager.Factory.CreatePlayer();
            player.PlayerUUID = uuid;
            return (InstancePlayer)Spawn(player, info, force, x, y, direction);
        }

        public InstanceItem AddItem(ItemTemplate tpl, string name, float x, float y, float direction, int force, string alias,
            out AddItemEvent evt, InstanceUnit creater, int level)
        {
            var item = Add(TemplateManager.Factory.CreateItem(), x, y, direction);
            item.Info = tpl;
            item.Name = name;
            evt = item.SyncEvent = new AddItemEvent();
            evt.Sync.ObjectID = item.ID;
            evt.Sync.TemplateID = tpl.ID;
            evt.Sync.X = x;
            evt.Sync.Y = y;
            return item;
        }

        public void RemoveObject(InstanceZoneObject obj)
        {
            if (mObjects.Remove(obj.ID) && obj is InstanceUnit)
            {
                (obj as InstanceUnit).Removed();
            }
        }

        private InstanceUnit Spawn(InstanceUnit unit, UnitInfo info, byte force, float x, float y, float direction)
        {
            unit.Info = info;
            unit.Force = force;
            unit.CurrentHP = info.MaxHP;
            unit.Virtual = TemplateManager.Factory.CreateUnitVirtual(unit);
            return Add(unit, x, y, direction);
        }

        private T Add<T>(T obj, float x, float y, float direction) where T : InstanceZoneObject
        {
            obj.ID = ++mNextID;
            obj.Parent = this;
            obj.X = x;
            obj.Y = y;
            obj.Direction = direction;
            mObjects[obj.ID] = obj;
            return obj;
        }

        /// <summary>
        /// Advances the zone's time, runs the queued tasks, then updates every unit.
        /// </summary>
        public void Update(int intervalMS)
        {
            PassTimeMS += intervalMS;
            int count = mTasks.Count;
            Action<InstanceZone> task;
            while (count-- > 0 && mTasks.TryDequeue(out task))
            {
                try
                {
                    task(this);
                }
                catch (Exception e)
                {
                    log.Error(e.Message, e);
                }
            }
            foreach (var unit in AllUnits.ToList())
            {
                unit.Update(intervalMS);
            }
        }

        /// <summary>
        /// Takes the events queued since the last call.
        /// </summary>
        public List<Event> PopEvents()
        {
            lock (mEventsLock)
            {
                var ret = mEvents;
                mEvents = new List<Event>();
                return ret;
            }
        }
    }
}
