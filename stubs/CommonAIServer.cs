// Stand-in for CommonAIServer, the maker's zone-node framework on the engine (not served; a plain
// stand-in): ZoneNode runs its zone's update on its own thread at the configured interval, with player
// enter and leave and each player's view of the zone.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using CommonAI.Zone;
using CommonAI.Zone.Instance;
using CommonAI.Zone.ZoneEditor;
using CommonAI.ZoneClient;
using CommonAIServer.Data;
using CommonAIServer.Node.Interface;
using CommonLang.Concurrent;
using CommonLang.Log;
using CommonLang.Property;
using CommonLang.Protocol;
using CommonLang.Vector;

namespace CommonAIServer.Data
{
    public class GSCreateAreaData
    {
    }
}

namespace CommonAIServer.Node.Interface
{
    /// <summary>
    /// A player's connection as the zone node sees it.
    /// </summary>
    public interface IPlayer
    {
        string PlayerUUID { get; }
        string DisplayName { get; }
        void OnConnected(ZoneNode.PlayerClient binding);
        void OnDisconnect(ZoneNode.PlayerClient binding);
        bool IsAttribute(string key);
        void SetAttribute(string key, object value);
        object GetAttribute(string key);
        /// <summary>Sets what receives each message decoded from the client.</summary>
        void Listen(Action<object> handler);
        void Send(IMessage msg);
    }
}

namespace CommonAIServer.Node
{
    public class ZoneNodeConfig
    {
        [Desc("客户端同步对象进入范围")]
        public float CLIENT_SYNC_OBJECT_IN_RANGE = 10;
        [Desc("客户端同步对象离开范围")]
        public float CLIENT_SYNC_OBJECT_OUT_RANGE = 15;
        [Desc("场景更新间隔")]
        public int GAME_UPDATE_INTERVAL_MS = 50;
    }

    /// <summary>
    /// Runs one zone. Queued tasks, the zone's update, its events, each player's view and OnEndUpdate
    /// follow each other on the node's own thread, once each interval.
    /// </summary>
    public abstract class ZoneNode
    {
        protected static readonly Logger log = LoggerFactory.GetLogger("ZoneNode");
        private readonly ConcurrentQueue<Task> mTasks = new ConcurrentQueue<Task>();
        private readonly Dictionary<string, PlayerClient> mClients = new Dictionary<string, PlayerClient>();

        public EditorTemplates DataRoot { get; private set; }
        public ZoneNodeConfig Config { get; private set; }
        public SceneData SceneData { get; private set; }
        public EditorScene Zone { get; private set; }
        public int SceneID { get { return SceneData.ID; } }
        public int PlayerCount { get { return mClients.Count; } }
        /// <summary>How many drops were made in this zone.</summary>
        public int DropItemCount { get; private set; }

        protected ZoneNode(EditorTemplates dataRoot, ZoneNodeConfig config)
        {
            DataRoot = dataRoot;
            Config = config;
        }

        /// <summary>
        /// Makes the zone through the zone factory and starts its update thread.
        /// </summary>
        public void Start(SceneData data, GSCreateAreaData areaData, string gameServerId)
        {
            SceneData = data;
            Zone = TemplateManager.Factory.CreateEditorScene(DataRoot.Templates, data);
            Zone.QuestAdapter = TemplateManager.Factory.CreateQuestAdapter(Zone);
            new Thread(Run) { IsBackground = true, Name = "zone " + data.ID + " of " + gameServerId }.Start();
        }

        private void Run()
        {
            while (true)
            {
                try
                {
                    ZoneUpdate(Config.GAME_UPDATE_INTERVAL_MS);
                }
                catch (Exception e)
                {
                    log.Error(e.Message, e);
                }
                Thread.Sleep(Config.GAME_UPDATE_INTERVAL_MS);
            }
        }

        public void QueueTask(Task task) { mTasks.Enqueue(task); }

        public virtual void ZoneUpdate(int intervalMS)
        {
            int count = mTasks.Count;
            Task task;
            while (count-- > 0 && mTasks.TryDequeue(out task))
            {
                try
                {
                    task.Run();
                }
                catch (Exception e)
                {
                    log.Error(e.Message, e);
                }
            }
            Zone.Update(intervalMS);
            foreach (var e in Zone.PopEvents())
            {
                if (!OnMessageHandlerFromInstanceZone(e))
                {
                    Deliver(e);
                }
            }
            foreach (var c in mClients.Values)
            {
                c.UpdateView();
            }
            OnEndUpdate();
        }

        /// <summary>
        /// A zone event goes to every client, an object event of a player to that player's client.
        /// </summary>
        private void Deliver(Event e)
        {
            var sender = e.sender as InstancePlayer;
            PlayerClient client;
            if (e is ZoneEvent)
            {
                ForEachPlayers(c => c.Client.Send(e));
            }
            else if (sender != null && mClients.TryGetValue(sender.PlayerUUID, out client))
            {
                client.Client.Send(e);
            }
        }

        /// <summary>
        /// Runs body on the zone's thread; what it throws goes to callerror.
        /// </summary>
        private void QueueCall(Action body, Action<Exception> callerror)
        {
            QueueTask(new Task(() =>
            {
                try
                {
                    body();
                }
                catch (Exception e)
                {
                    if (callerror == null) throw;
                    callerror(e);
                }
            }));
        }

        /// <summary>
        /// Puts the player's unit at the named flag, or at (x, y) when there is no such flag, and binds
        /// its client.
        /// </summary>
        protected void PlayerEnter(IPlayer client, UnitInfo info, byte force, string flagName, float x, float y, float direction,
            Action<PlayerClient> callback, Action<Exception> callerror)
        {
            QueueCall(() =>
            {
                var flag = SceneData.Flags.Find(f => f.Name == flagName);
                var actor = Zone.AddPlayer(client.PlayerUUID, info, force, flag != null ? flag.X : x, flag != null ? flag.Y : y, direction);
                var binding = CreatePlayerClient(client, actor);
                mClients[client.PlayerUUID] = binding;
                client.Listen(msg =>
                {
                    if (msg is ObjectAction) actor.doAction((ObjectAction)msg);
                });
                client.OnConnected(binding);
                binding.Start();
                OnPlayerEntered(binding);
                if (callback != null) callback(binding);
            }, callerror);
        }

        /// <summary>
        /// Tells the client it left, takes the unit out of the zone unless keep_object, and unbinds.
        /// </summary>
        protected void PlayerLeave(InstancePlayer player, Action<PlayerClient> callback, Action<Exception> callerror, bool keep_object)
        {
            QueueCall(() =>
            {
                var binding = mClients[player.PlayerUUID];
                mClients.Remove(player.PlayerUUID);
                if (!keep_object) Zone.RemoveObject(player);
                binding.Client.Send(new PlayerLeaveScene());
                OnPlayerLeft(binding);
                binding.Client.OnDisconnect(binding);
                if (callback != null) callback(binding);
            }, callerror);
        }

        protected bool GetPlayerAndClient(string playerUUID, out InstancePlayer player, out PlayerClient client)
        {
            bool found = mClients.TryGetValue(playerUUID, out client);
            player = found ? client.Actor : null;
            return found;
        }

        protected void ForEachPlayers(Action<PlayerClient> action)
        {
            foreach (var c in mClients.Values) action(c);
        }

        protected void RecordDropItem() { DropItemCount++; }

        /// <summary>True when the event was handled here and goes to no client.</summary>
        protected virtual bool OnMessageHandlerFromInstanceZone(Event e) { return false; }
        protected virtual void OnEndUpdate() { }
        protected virtual void OnPlayerEntered(PlayerClient client) { }
        protected virtual void OnPlayerLeft(PlayerClient client) { }
        protected abstract PlayerClient CreatePlayerClient(IPlayer client, InstancePlayer actor);

        /// <summary>
        /// A player's client in the zone and its view: objects come into view within the in range and
        /// go out beyond the out range.
        /// </summary>
        public class PlayerClient
        {
            private readonly HashSet<uint> mInView = new HashSet<uint>();
            private readonly float mInRange;
            private readonly float mOutRange;
            protected readonly List<uint> m_RemovingList = new List<uint>();
            public readonly IPlayer Client;
            public readonly InstancePlayer Actor;
            public readonly ZoneNode Node;
            public InstanceZone Zone { get { return Node.Zone; } }

            public PlayerClient(IPlayer client, InstancePlayer actor, ZoneNode node, float syncIn, float syncOut)
            {
                Client = client;
                Actor = actor;
                Node = node;
                mInRange = syncIn;
                mOutRange = syncOut;
            }

            internal void Start() { OnStart(); }
            protected virtual void OnStart() { }

            private float Distance(InstanceZoneObject obj)
            {
                return MathVector.getDistance(Actor.X, Actor.Y, obj.X, obj.Y);
            }
            protected virtual bool IsLookInRange(InstanceZoneObject obj) { return Distance(obj) <= mInRange; }
            protected virtual bool IsLookOutRange(InstanceZoneObject obj) { return Distance(obj) > mOutRange; }

            public virtual bool RemoveInRange(InstanceZoneObject obj)
            {
                if (IsLookOutRange(obj))
                {
                    m_RemovingList.Add(obj.ID);
                    OnLeaveView(obj);
                    return true;
                }
                return false;
            }

            public void ForceAddObjectInView(InstanceZoneObject obj)
            {
                if (mInView.Add(obj.ID))
                {
                    var item = obj as InstanceItem;
                    var unit = obj as InstanceUnit;
                    Client.Send(item != null ? (IMessage)item.SyncEvent
                        : new AddUnitEvent { ObjectID = obj.ID, TemplateID = unit.Info.TemplateID, X = obj.X, Y = obj.Y });
                }
            }

            protected void OnLeaveView(InstanceZoneObject obj)
            {
                Client.Send(new RemoveObjectEvent { ObjectID = obj.ID });
            }

            internal void UpdateView()
            {
                foreach (var obj in Zone.AllObjects)
                {
                    if (obj != Actor && !mInView.Contains(obj.ID) && IsLookInRange(obj))
                    {
                        ForceAddObjectInView(obj);
                    }
                }
                foreach (var id in mInView)
                {
                    var obj = Zone.getObject(id);
                    if (obj == null)
                    {
                        m_RemovingList.Add(id);
                        Client.Send(new RemoveObjectEvent { ObjectID = id });
                    }
                    else
                    {
                        RemoveInRange(obj);
                    }
                }
                foreach (var id in m_RemovingList)
                {
                    mInView.Remove(id);
                }
                m_RemovingList.Clear();
            }
        }
    }
}
