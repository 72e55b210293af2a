/*
 * Runs one game scene instance as a zone node that is bound to one game server, and links it both
 * to that server and to the players connected to it. Most outside calls (net state, raw messages,
 * revive, HP items, drops, pickups) are wrapped in tasks and queued on the node, so they reach the
 * zone only when the node runs its queued tasks. Zone events meant for the game server are
 * JSON-encoded and pushed through an Ice callback, which is looked up by the bound server id. Each
 * player session is wrapped in a ZoneNodePlayer, which decodes incoming bytes for a registered
 * handler and holds outgoing messages until OnEndUpdate flushes them as one numbered PackEvent. A
 * BindingPlayerClient keeps static units and current team members in view whatever their distance.
 */
using CommonAI.Data;
using CommonAI.Zone;
using CommonAI.Zone.Instance;
using CommonAIServer.Data;
using CommonAIServer.Node;
using CommonLang.Concurrent;
using CommonLang.Protocol;
using Ice;
using Pomelo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Helpers;
using XmdsCommon;
using XmdsCommon.Message;
using XmdsCommon.Plugin;
using XmdsCommon.Plugin.Scene;
using XmdsCommon.Plugin.Units;
using XmdsCommonServer.Message;
using XmdsCommonServer.Plugin;
using XmdsCommonServer.Plugin.Scene;
using XmdsServerNode.Node.Interface;
using XmdsCommonZone.Player.Encoders;
using CommonAI;
using XmdsServerNode.CheatingDeath;

namespace XmdsServerNode.Node
{
    public class ServerZoneNode : ZoneNode
    {
        /// <summary>
        /// Fixed at construction. It is the key used to look up the Ice callback in
        /// SendToGameServer and is passed to the base Start.
        /// </summary>
        private readonly string BindGameServerId;

        /// <summary>
        /// Filled lazily by SendToGameServer when it is null. EventNotifyFail also reads its
        /// failure counter and fast session.
        /// </summary>
        public ICEZoneSession Callback;
        /// <summary>
        /// When true, ZoneUpdate stops advancing the zone while no players are present.
        /// </summary>
        public bool PauseOnNoPlayer { get; set; }

        public string UUID { get { return this.Zone.UUID; } }

        // 场景结束
        public bool IsGameOver { get { return this.mGameOver != null; } }
        /// <summary>
        /// Holds the first GameOverEvent the zone raises. Later game-over events are not reported
        /// again.
        /// </summary>
        GameOverEvent mGameOver = null;

        public ServerZoneNode(string gameServerId) :
            base(ZoneNodeManager.Templates, ZoneNodeManager.NodeConfig)
        {
            BindGameServerId = gameServerId;
            PauseOnNoPlayer = false;
        }

        public string GetBindGameSrvId()
        {
            return BindGameServerId;
        }

        /// <summary>
        /// Loads the scene template, copies the caller's tuning values onto it, attaches a new
        /// XmdsServerSceneData to its properties, and then starts the zone. Any failure is rethrown
        /// with the scene id in the message and the original exception as the inner one.
        /// </summary>
        public void Start(string instanceID, int scene_id, string monsterHard, byte allowAutoGuard, bool calPKValue, 
            int average_level, double monsterAddPropPercentWithFloor, double monsterAddPropRatioWithLv, 
            int killInterval, int killMax, int killMaxCoolTime, bool usespaceDiv, SceneType scenetype,
            GSCreateAreaData areaData, XmdsConstConfig.AreaType areaType, bool isteam = false, bool canRiding = true)
        {
            try
            {
                // load scene
                var sceneData = this.DataRoot.LoadScene_Server(scene_id, true, false);
                // set more info
                sceneData.DefaultUnitLevel = average_level;
                // The two monster property scaling values are copied through unchanged; this
                // method does not read them.
                sceneData.MonsterAddPropPercentWithFloor = monsterAddPropPercentWithFloor;
                sceneData.MonsterAddPropRatioWithLv = monsterAddPropRatioWithLv;
                // The mount buff is only refreshed when the player enters the scene.
                sceneData.canRiding = canRiding;      // 进入场景，才刷新坐骑Buff

                sceneData.killInterval = killInterval;
                sceneData.killMax = killMax;
                sceneData.killMaxCoolTime = killMaxCoolTime;
                sceneData.isTeam = isteam;
                sceneData.sceneType = scenetype;

                // custom info
                var sceneProp = sceneData.Properties as XmdsSceneProperties;
                // A fresh XmdsServerSceneData is built on every Start call, so values from an
                // earlier start of the same scene data are replaced.
                var serverDataNew = new XmdsServerSceneData();
                serverDataNew.AllowAutoGuard = allowAutoGuard;
                serverDataNew.CalPKValue = calPKValue;
                serverDataNew.SceneHard = monsterHard;
                serverDataNew.UsespaceDiv = usespaceDiv;
                serverDataNew.CurAreaType = areaType;
                // The cast to XmdsSceneProperties is not checked. If the scene's properties are of
                // another type, this line throws, and the catch block below wraps that exception.
                sceneProp.ServerSceneData = serverDataNew;
                // start
                this.Start(sceneData, areaData, BindGameServerId);
                // 游戏服唯一ID
                this.Zone.UUID = instanceID;
            }
            catch (Exception e)
            {
                // The wrapped exception keeps the full ToString of the original, stack trace
                // included, in its message.
                throw new Exception(string.Format("scene {0} start error : {1}", scene_id, e.ToString()), e);
            }
        }

        /// <summary>
        /// Defers an action that needs the zone itself. The zone is read inside the task, when the
        /// task runs, not when it is queued.
        /// </summary>
        public void QueueTaskAsync(Action<CommonAI.Zone.ZoneEditor.EditorScene> action)
        {
            base.QueueTask(new Task(() =>
            {
                action(this.Zone);
            }));
        }

        /// <summary>
        /// Same deferral as the overload above, for an action that needs no zone argument.
        /// </summary>
        public void QueueTaskAsync(Action action)
        {
            base.QueueTask(new Task(() =>
            {
                action();
            }));
        }

        /// <summary>
        /// Encodes param as JSON and calls eventNotify on the bound server's Ice callback with the
        /// given event name. It fetches the callback first if none is cached. If no callback or no
        /// proxy is available, the call is dropped with a warning. If encoding or sending throws,
        /// the error is logged and EventNotifyFail runs.
        /// </summary>
        public void SendToGameServer(string name, object param ) 
        {
            if (this.Callback == null)
            {
                // The lookup runs again on each send for as long as it keeps returning null, and
                // each attempt logs a warning.
                this.Callback = IceManager.instance().getCallback(this.BindGameServerId);
                log.Warn("SendToGameServer callback - 1 - null : " +BindGameServerId  + ", name:" + name + ", data:" + param);
            }
            if (this.Callback != null && this.Callback.callback != null)
            {
                try
                {
                    string json = Json.Encode(param);
                    this.Callback.callback.eventNotify(name, json);
                }
                catch (Exception e)
                {
                    log.Error(e.Message, e);
                    // Only reached when the proxy call threw, so the callback and its proxy are
                    // known to be non-null here.
                    EventNotifyFail();
                }
            }
            else 
            {
                log.Warn("SendToGameServer callback - 2- null : " +BindGameServerId + ", name:" + name + ", data:" + param);
            }
        }

        /// <summary>
        /// Counts failed notifications for as long as the proxy has no cached connection. On the
        /// third such failure, provided a fast session exists, it closes that session and resets
        /// the count, which causes the connection to be reset. A failure while a connection is
        /// still cached leaves the count unchanged.
        /// </summary>
        private void EventNotifyFail()
        {
            try
            {
                if (Callback.callback.ice_getCachedConnection() == null)
                {
                    Callback.failTimes++;
                    // Example: with failTimes at 2, one more failure without a connection makes it
                    // 3, so doClose runs and failTimes goes back to 0.
                    if (Callback.fastSession != null && Callback.failTimes >= 3)
                    {
                        Callback.fastSession.doClose();
                        Callback.failTimes = 0;
                        log.Warn("EventNotifyFail 重置连接: " + Callback.fastSession.GetDescribe());
                    }
                    else
                    {
                        log.Error("EventNotifyFail fastSession null:" + Callback.callback.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed, so a failure here never reaches the
                // SendToGameServer caller.
                log.Error("EventNotifyFail catch:"+e);
            }
        }

        /// <summary>
        /// When paused with no players, the base update is given zero elapsed milliseconds instead
        /// of the real interval.
        /// </summary>
        public override void ZoneUpdate(int intervalMS)
        {
            if (this.PauseOnNoPlayer && this.PlayerCount == 0)
            {
                intervalMS = 0;
            }
            base.ZoneUpdate(intervalMS);
        }

        /// <summary>
        /// Routes zone events that must reach the game server. The player, zone and map B2R
        /// messages are stamped with their runtime type name, forwarded under their own channel
        /// name, and reported as handled. A GameOverEvent is forwarded once as an areaEvent but
        /// still returns false, so the base handling of it goes on.
        /// </summary>
        protected override bool OnMessageHandlerFromInstanceZone(CommonAI.Zone.Event e)
        {
            if (e is MessagePlayerEventB2R)
            {
                // The sender is cleared before the event is encoded and sent. Map events below
                // keep theirs.
                e.sender = null;
                var eve = e as MessagePlayerEventB2R;
                // The receiver tells the event kinds apart by the concrete class name placed in
                // eventName.
                eve.eventName = e.GetType().Name;
                this.SendToGameServer("playerEvent", e);
                return true;
            }
            else if (e is MessageZoneEventB2R)
            {
                e.sender = null;
                var eve = e as MessageZoneEventB2R;
                eve.eventName = e.GetType().Name;
                this.SendToGameServer("zoneEvent", e);
                return true;
            }
            else if (e is MessageMapEventB2R)
            {
                var eve = e as MessageMapEventB2R;
                eve.eventName = e.GetType().Name;
                this.SendToGameServer("mapNotify", e);
                return true;
            }
            else if (e is GameOverEvent)
            {
                if (null == this.mGameOver)
                {
                    this.mGameOver = e as GameOverEvent;
                    // Only the name, the zone UUID and the winning force are sent, not the whole
                    // event object.
                    var msg = new { name = "gameOver", uuid = this.UUID, win_force = this.mGameOver.WinForce };
                    this.SendToGameServer("areaEvent", msg);
                }
                // Returning false leaves the event to the base handler.
                return false;
            }
            return false;
        }

        #region OnEndUpdate
        /// <summary>
        /// Runs after each zone update and flushes every player's queued outgoing messages. This is
        /// the point where messages buffered by ZoneNodePlayer.Send actually reach the client.
        /// </summary>
        protected override void OnEndUpdate()
        {
            this.ForEachPlayers((c) =>
            {
                // The cast assumes every client was created through OnPlayerEnter, which always
                // binds a ZoneNodePlayer.
                var z = c.Client as ZoneNodePlayer;
                z.Flush();
            });
        }

        /// <summary>
        /// After the base entry handling, it pushes the dodge data update, forces auto-guard in
        /// scenes whose auto-fight flag is 3, and fires the unit-enter custom event on the player's
        /// virtual.
        /// </summary>
        protected override void OnPlayerEntered(PlayerClient client)
        {
            base.OnPlayerEntered(client);
            //首次连接时发送闪避数据更新
            CheatingDeathManager.OnPlayerEnter(client.Actor);

            // 如果是持续自动战斗的场景，重连的人也要改成自动战斗
            if (this.SceneData.Properties.GetAutoFightFlag() == 3 && !client.Actor.IsGuard)
            {
                // This also runs for a reconnecting player, since entry happens again, so a
                // rejoining player goes back to auto-fight as well.
                client.Actor.IsGuard = true;
            }
            client.Actor.Virtual.doEvent(CYVATROCustomOpType.OnUnitEnter);
        }
        protected override void OnPlayerLeft(PlayerClient client)
        {
            base.OnPlayerLeft(client);
            // Runs after the base leave handling so the player's AOI state is cleaned up once the
            // player is gone.
            KillPlayerAOIObjects(client);
        }
        #endregion

        /// <summary>
        /// Cleans up the player's AOI object only when this player is its owner, so an AOI shared
        /// with another owner is left untouched. A missing actor or AOI does nothing.
        /// </summary>
        protected void KillPlayerAOIObjects(PlayerClient client)
        {
            var p = client.Actor;
            if (p != null && p.AoiStatus != null)
            {
                var aoi = p.AoiStatus as XmdsPlayerAOI;
                if (aoi.Owner == p)
                {
                    aoi.Cleanup();
                }
            }
        }

        /// <summary>
        /// Binds the session to a new ZoneNodePlayer and enters the zone with the data's unit, at its
        /// flag, or at its position when no such flag is named, facing its direction.
        /// </summary>
        public void OnPlayerEnter(IPlayer player, PlayerEnterRoomS2R data, Action<PlayerClient> callback, Action<Exception> callerror)
        {
            // The template is looked up by the unit data's template id. An unknown id makes
            // getUnit return null and throws here before any binding happens.
            var info = this.DataRoot.Templates.getUnit(data.UnitData.UnitTemplateID).Clone() as UnitInfo;
            (info.Properties as XmdsUnitProperties).ServerData = data.UnitData.ServerData;
            // Building the ZoneNodePlayer sets player.BindingObject, which is how every queued
            // handler below finds the session again.
            PlayerEnter(new ZoneNodePlayer(this, player), info, data.UnitData.Force, data.FlagName, data.Pos.X, data.Pos.Y, data.direction, callback, callerror);
        }

        /// <summary>
        /// A null player is ignored, and in that case neither callback runs. keep_object is passed
        /// on unchanged to PlayerLeave.
        /// </summary>
        public void OnPlayerLeave(InstancePlayer player, Action<PlayerClient> callback, Action<Exception> callerror, bool keep_object = false)
        {
            if (player != null)
            {
                PlayerLeave(player, callback, callerror, keep_object);
            }
        }

        /// <summary>
        /// Queued so that the connection flag changes in order with the other zone work. Sessions
        /// with no binding are skipped.
        /// </summary>
        public void OnPlayerNetStateChanged(IPlayer player, string state)
        {
            this.QueueTask(new Task(() =>
            {
                var z = player.BindingObject;
                if (z != null)
                {
                    z.NetStateChanged(state);
                }
            }));
        }

        /// <summary>
        /// Bytes are decoded inside the queued task by the session's codec and handed to the
        /// listener that the base node registered.
        /// </summary>
        public void OnPlayerReceivedMessage(IPlayer player, byte[] msg)
        {
            this.QueueTask(new Task(() =>
            {
                var z = player.BindingObject;
                if (z != null)
                {
                    z.Recv(msg);
                }
            }));
        }

        /// <summary>
        /// Hands a game-server status object to the bound actor's virtual. It does nothing if the
        /// session or its actor is gone by the time the task runs.
        /// </summary>
        public void ReceiveMsgR2B(IPlayer client, object status)
        {
            this.QueueTask(new Task(() =>
            {
                var z = client.BindingObject;
                if (z != null && z.BindingActor != null)
                {
                    XmdsVirtual v = (XmdsVirtual)z.BindingActor.Virtual;
                    v.ReceiveMsgR2B(status);
                }
            }));
        }

        /// <summary>
        /// 帮助玩家复活
        /// </summary>
        /// <param name="player">被复活的玩家</param>
        /// <param name="revivePlayer">帮助复活的玩家</param>
        /// <param name="time">玩家自己复活等待时间</param>
        public void OnHelpPlayerRebirth(IPlayer player, IPlayer revivePlayer, int time)
        {
            // Both sessions must still be bound to actors when the task runs, otherwise nothing
            // happens.
            this.QueueTask(new Task(() =>
            {
                var z1 = player.BindingObject;
                var z2 = revivePlayer.BindingObject;
                if (z1 != null && z2 != null && z1.BindingActor != null && z2.BindingActor != null)
                {
                    PlayerSaveEventR2B msg = new PlayerSaveEventR2B();
                    // v1 comes from the reviver (z2) and v2 from the revived player (z1). The
                    // message goes only to the revived player's virtual.
                    XmdsVirtual v1 = (XmdsVirtual)z2.BindingActor.Virtual;
                    XmdsVirtual v2 = (XmdsVirtual)z1.BindingActor.Virtual;
                    msg.Decedent = v2.mUnit;
                    msg.Saver = v1.mUnit;
                    msg.SaveTime = time;
                    v2.ReceiveMsgR2B(msg);
                }
            }));
        }

        /// <summary>
        /// Resolves the actor by player UUID rather than through the session binding, and marks it
        /// ready once it is found.
        /// </summary>
        public void OnPlayerReadyR2B(IPlayer client)
        {
            this.QueueTask(new Task(() =>
            {
                InstancePlayer actor;
                PlayerClient zoneClient;
                if (this.GetPlayerAndClient(client.PlayerUUID, out actor, out zoneClient))
                {
                    if (actor != null && zoneClient != null)
                    {
                        var p = actor as XmdsInstancePlayer;
                        p.PlayerReady();
                    }
                }
            }));
        }

        /// <summary>
        /// The team list is applied twice: to the view client, so team members stay visible, and to
        /// the actor's virtual.
        /// </summary>
        public void OnPlayerReviveTeamInfoEventR2B(IPlayer client, TeamInfoEventR2B team)
        {
            this.QueueTask(new Task(() =>
            {
                InstancePlayer actor;
                PlayerClient zoneClient;
                if (this.GetPlayerAndClient(client.PlayerUUID, out actor, out zoneClient))
                {
                    if (actor != null && zoneClient != null)
                    {
                        (zoneClient as BindingPlayerClient).OnPlayerReviveTeamInfoEventR2B(team);
                        XmdsVirtual v = (XmdsVirtual)actor.Virtual;
                        v.ReceiveMsgR2B(team);
                    }
                }
            }));
        }

        /// <summary>
        /// Applies the HP gain first and then tells every listed player about it. Players in the
        /// list who are not bound to an actor are skipped.
        /// </summary>
        public void OnPlayerAddHPByItem(List<IPlayer> notifyPlayers, IPlayer client, int addHP)
        {
            this.QueueTask(new Task(() =>
            {
                var z = client.BindingObject;
                if (z != null && z.BindingActor != null)
                {
                    //修改加血逻辑，考虑到人物死亡，血量最大值改变等情况，所以首先增加相应血量，然后以人物最终血量发送给客户端
                    XmdsVirtual v = z.BindingActor.Virtual as XmdsVirtual;
                    // The value sent to clients is whatever AddHPByItem returns, not the requested
                    // addHP, so death or a changed max HP is taken into account.
                    int addValue = v.AddHPByItem(addHP);

                    ZoneNodePlayer c;
                    XmdsVirtual v1;
                    foreach (var p in notifyPlayers)
                    {
                        c = p.BindingObject;
                        if (c != null && c.BindingActor != null)
                        {
                            v1 = c.BindingActor.Virtual as XmdsVirtual;
                            v1.SendHPChangeMessage(v.mUnit.ID, addValue);
                        }
                    }
                }
            }));
        }
        #region  添加掉落物
        /// <summary>
        /// Chooses the scatter radius from the number of items dropped together. 10 or more gives
        /// 5, 7 to 9 give 4, 5 or 6 give 3.6, and 4 or fewer give 2.8.
        /// </summary>
        public float GetDropRange(int items) {
            if (items >= 10) {
                return 5;
            }
            if (items >= 7)
            {
                return 4;
            }
            if (items > 4)
            {
                return 3.6f;
            }
            else
                return 2.8f;
        }

        /// <summary>
        /// Returns a random offset along one axis. The sign comes from the parity of one draw, and
        /// the size is dropRange times a second draw from Next(0, 100) divided by 100. Example: a
        /// range of 4 with a draw of 25 and an odd first draw gives -1.0.
        /// </summary>
        public float GetDropOffset(float dropRange) {
            int sign = Zone.RandomN.Next() % 2 == 0 ? 1 : -1;
            return dropRange * Zone.RandomN.Next(0, 100) / 100f * sign;
        }

        /// <summary>
        /// items is a dynamic JSON array of drop records. Each record becomes one dropped item near
        /// (x, y), carrying its DropItem data as sync extra data. RecordDropItem is called once if
        /// any item was placed.
        /// </summary>
        public void AddDropItem(float x, float y, dynamic items) 
        {
            this.QueueTask(new Task(() =>
            {
                // The range is chosen once from the whole batch size, so every item in one drop
                // shares it.
                float dropRange = GetDropRange(((DynamicJsonArray)items).Length);
                bool is_add = false;
                AddItemEvent addEvent = null;
                foreach (var item in items) 
                {
                    DropItem msg = new DropItem();
                    msg.FileName = (string)item.showId;
                    msg.FreezeTime = (int)item.freezeTime;
                    msg.Name = (string)item.name;
                    msg.ObjID = (string)item.id;
                    msg.ProtectTime = (int)item.protectTime;
                    msg.Qty = (int)item.groupCount;
                    msg.Quality = (int)item.qColor;
                    msg.TemplateID = (int)item.itemTypeId;
                    msg.TTL = (int)item.lifeTime;              // 掉落物的存在时间
                    msg.PlayerUUID = new List<string>();  //(我的掉落物)手动设置
                    msg.Mode = (byte)item.distributeType;
                    msg.OriginX = x;
                    msg.OriginY = y;
                    bool showLifeTime = (bool)item.showLifeTime;
                    msg.code = (string)item.code;       //殊途使用
                    // bindPlayerId is assigned without a cast, so its type follows whatever the
                    // JSON value is.
                    msg.bindPlayerId = item.bindPlayerId;
                    if (item.PlayerUUID != null)
                    {
                        //PlayerUUID是IEnumberable类型
                        foreach (var puuid in item.PlayerUUID)
                            msg.PlayerUUID.Add(puuid);
                    }
                    msg.IconName = (string)item.IconName;
                    // An unknown item template logs a warning and returns from the whole task.
                    // Items left in the batch are not added, and RecordDropItem is not called.
                    var tpl = this.Zone.Templates.getItem(msg.TemplateID) ;
                    if (tpl == null) 
                    {
                        log.Warn(string.Concat("AddDropItem没有对应单位信息:",msg.TemplateID, ", ", msg.code));
                        return;
                    }
                    // The shared template is cloned before its fields are changed for this drop,
                    // and each item gets its own clone.
                    ItemTemplate tpl_drop = tpl.Clone() as ItemTemplate;
                    tpl_drop.FileName = msg.FileName;
                    tpl_drop.LifeTimeMS = msg.TTL;
                    tpl_drop.GotCoolDownTimeMS = msg.FreezeTime;
                    tpl_drop.DropForAll = true;
                    tpl_drop.GotOnUse = true;
                    tpl_drop.showLifeTime = showLifeTime;  //设置描述是否显示字段
                    var xp = tpl_drop.Properties as XmdsItemProperties;
                    xp.ItemType = XmdsItemProperties.XmdsItemType.Drop;
                    float offset_x; //x轴偏移
                    float offset_z; //y轴偏移
                    // X and Y offsets are drawn separately, so an item can land anywhere within
                    // the square of side 2 times dropRange around the origin.
                    offset_x = GetDropOffset(dropRange);
                    offset_z = GetDropOffset(dropRange);
                    // When TryTouchMap returns true for the offset point, both offsets are reset
                    // and the item is placed exactly at the origin.
                    if (Zone.TryTouchMap(null,x + offset_x,y + offset_z))
                    {
                        offset_x = 0;
                        offset_z = 0;

                    }
                    XmdsDropableInstanceItem inst = this.Zone.AddItem
                        (tpl_drop, item.name, x + offset_x, y + offset_z, 0, 0, item.name, out addEvent, null, 1);
                    // If the zone fails to add the item or reports no add event, the rest of the
                    // batch is abandoned in the same way as an unknown template.
                    if (inst == null || addEvent == null) 
                    {
                        log.Warn(string.Concat("添加bs掉落物失败：", tpl_drop.ID, ", ", tpl_drop.Name, ", ", this.SceneID));
                        return;
                    }
                    // Attaching msg here lets the drop's full server-side data travel with its
                    // sync event.
                    addEvent.Sync.ExtData = msg;        // 服务器在客户端连接之间可以使用的额外数据
                    if (inst != null)
                        is_add = true;
                }
                if (is_add) {
                    this.RecordDropItem();    //记录掉落物掉落数量
                }
            }));
        }



        /// <summary>
        /// Queues a got-item notice, with icon, quality and count, on the picker's own unit. It
        /// does nothing if the session is no longer bound.
        /// </summary>
        public void FinishPickItem(IPlayer player, string itemIcon, int quality, int num)
        {
            this.QueueTask(new Task(() =>
            {
                var z = player.BindingObject;
                if (z != null && z.BindingActor != null)
                {
                    PlayerGotItemB2C msg = new PlayerGotItemB2C();
                    var v = (XmdsVirtual)z.BindingActor.Virtual;
                    msg.IconName = itemIcon;
                    msg.Qty = num;
                    msg.Quality = quality;
                    v.mUnit.queueEvent(msg, false);
                }
            }));
        }
        #endregion

        /// <summary>
        /// Uses the scene's own AOI ranges only when both are positive. Otherwise both node config
        /// defaults are kept. Example: a min of 10 with a max of 0 keeps the config values for
        /// both.
        /// </summary>
        protected override PlayerClient CreatePlayerClient(CommonAIServer.Node.Interface.IPlayer client, InstancePlayer actor)
        {
            var in_range = this.Config.CLIENT_SYNC_OBJECT_IN_RANGE;
            var out_range = this.Config.CLIENT_SYNC_OBJECT_OUT_RANGE;
            var sceneProp = this.SceneData.Properties as XmdsSceneProperties;
            if (sceneProp.AOIMinRange > 0 && sceneProp.AOIMaxRange > 0)
            {
                in_range = sceneProp.AOIMinRange;
                out_range = sceneProp.AOIMaxRange;
            }

            return new BindingPlayerClient(client, actor, this, in_range, out_range);
        }

        #region inner class ZoneNodePlayer : CommonAIServer.Node.Interface.IPlayer

        /// <summary>
        /// Wraps one transport session for the zone. It holds a codec, a listener for decoded
        /// messages, and a locked outgoing queue that Flush packs and numbers.
        /// </summary>
        public class ZoneNodePlayer : CommonAIServer.Node.Interface.IPlayer
        {

            #region tracking object count
            /// <summary>
            /// Incremented in the constructor and decremented in the finalizer, so AllocCount
            /// counts instances that have not yet been finalized, not only those still bound.
            /// </summary>
            private static AtomicInteger s_alloc_object_count = new AtomicInteger(0);
            public static int AllocCount { get { return s_alloc_object_count.Value; } }
            #endregion
            public readonly ZoneNode node;
            public readonly XmdsServerNode.Node.Interface.IPlayer player;
            private ZoneNodeCodec mCodec = new ZoneNodeCodec(ZoneNodeManager.MessageFactory);


            /// <summary>
            /// Held in an atomic reference because it is read by BindingActor from queued tasks.
            /// </summary>
            private AtomicReference<PlayerClient> binding_player = new AtomicReference<PlayerClient>(null);
            private Action<object> handler;

            private PackEvent mSendingQueue = new PackEvent();
            /// <summary>
            /// Incremented once for each non-empty flush sent while connected, so each PackEvent
            /// the client receives has a number one higher than the last.
            /// </summary>
            private AtomicInteger mSendingSequenceNo = new AtomicInteger(0);

            private string display_name = "";

            internal ZoneNodePlayer(ZoneNode node, XmdsServerNode.Node.Interface.IPlayer player)
            {
                s_alloc_object_count.IncrementAndGet();
                this.node = node;
                this.player = player;
                // Back-links the session to this wrapper. OnDisconnect clears the link again.
                this.player.BindingObject = this;
                this.Connected = true;
            }

            ~ZoneNodePlayer()
            {
                s_alloc_object_count.DecrementAndGet();
            }

            public XmdsServerNode.Node.Interface.IPlayer SessionPlayer { get { return this.player; } }

            public PlayerClient BindingPlayer
            {
                get { return binding_player.Value; }
                // Setting a client also caches the player's display name from its server data. If
                // that chain fails, the exception message is stored as the name instead.
                set
                {
                    binding_player.Value = value;
                    if (value != null)
                    {
                        try
                        {
                            this.display_name = (value.Actor.Properties as XmdsUnitProperties).ServerData.BaseInfo.name;
                        }
                        catch (Exception e)
                        {
                            this.display_name = e.Message;
                        }
                    }
                }
            }

            public InstancePlayer BindingActor
            {
                get
                {
                    var c = binding_player.Value;
                    if (c != null)
                    {
                        return c.Actor;
                    }
                    return null;
                }
            }

            public bool Connected { get; private set; }

            /// <summary>
            /// Only the exact strings "disconnected" and "connected" change the flag. Any other
            /// state is just logged.
            /// </summary>
            internal void NetStateChanged(string state)
            {
                log.InfoFormat("Player:{0} NetStateChanged:{1}", this.player.PlayerUUID, state);
                switch (state)
                {
                    case "disconnected":
                        this.Connected = false;
                        break;
                    case "connected":
                        this.Connected = true;
                        break;
                }
            }

            internal void Recv(byte[] data)
            {
                IMessage msg;
                // Messages that decode correctly but arrive before Listen has been called are
                // dropped.
                if (this.mCodec.doDecode(data, out msg))
                {
                    if (this.handler != null)
                    {
                        this.handler(msg);
                    }
                }
                else
                {
                    // A failed decode is reported against the bound actor as a player exception.
                    CheatingDeathManager.SendPlayerException(BindingActor, "decode error");
                }
            }

            /// <summary>
            /// Normal messages are buffered only while connected, and are dropped otherwise. A
            /// scene-leave message first flushes the buffer and is then encoded and sent at once,
            /// skipping both the buffer and the connected check.
            /// </summary>
            public void Send(IMessage msg)
            {
                if (msg is CommonAI.ZoneClient.PlayerLeaveScene) 
                {
                    Flush();
                    ForceSend(msg);
                    return;
                }
                if (this.Connected)
                {
                    lock (this.mSendingQueue)
                    {
                        this.mSendingQueue.events.Add(msg);
                    }
                }
            }

            /// <summary>
            /// Sends all buffered messages as one PackEvent and always empties the buffer
            /// afterwards. Messages still buffered when the connection drops are thrown away rather
            /// than kept, and so is a batch whose send throws.
            /// </summary>
            internal void Flush()
            {
                lock (this.mSendingQueue)
                {
                    if (this.mSendingQueue.events.Count > 0)
                    {
                        try
                        {
                            if (this.Connected)
                            {
                                // The number is taken inside the lock, so numbering follows the
                                // order in which packs are sent.
                                this.mSendingQueue.sequenceNo = this.mSendingSequenceNo.GetAndIncrement();
                                this.ForceSend(this.mSendingQueue);
                            }
                        }
                        finally
                        {
                            this.mSendingQueue.events.Clear();
                        }
                    }
                }
            }

            /// <summary>
            /// Encodes and hands the bytes to the session. If encoding fails, nothing is sent and
            /// nothing is reported.
            /// </summary>
            internal void ForceSend(IMessage msg)
            {
                ArraySegment<Byte> data;
                if (this.mCodec.doEncode(msg, out data))
                {
                    this.player.SendToClient(data);
                }
            }

            #region ICommonPlayer

            void CommonAIServer.Node.Interface.IPlayer.OnConnected(PlayerClient binding)
            {
                this.BindingPlayer = binding;
            }

            /// <summary>
            /// Cuts the back-link before disposing the session, so tasks still queued for it find
            /// no binding and do nothing.
            /// </summary>
            void CommonAIServer.Node.Interface.IPlayer.OnDisconnect(PlayerClient binding)
            {
                this.player.BindingObject = null;
                this.player.Dispose();
            }

            #endregion//ICommonPlayer


          
            #region ICommonPlayer

            string CommonAIServer.Node.Interface.IPlayer.DisplayName { get { return this.display_name; } }
            string CommonAIServer.Node.Interface.IPlayer.PlayerUUID { get { return this.player.PlayerUUID; } }

            object CommonAIServer.Node.Interface.IPlayer.GetAttribute(string key)
            {
                return this.player.GetAttribute(key);
            }

            bool CommonAIServer.Node.Interface.IPlayer.IsAttribute(string key)
            {
                return this.player.IsAttribute(key);
            }

            void CommonAIServer.Node.Interface.IPlayer.SetAttribute(string key, object value)
            {
                this.player.SetAttribute(key, value);
            }

            /// <summary>
            /// Only one handler is kept; a later call replaces the earlier one.
            /// </summary>
            void CommonAIServer.Node.Interface.IPlayer.Listen(Action<object> handler)
            {
                this.handler = handler;
            }
            #endregion

        }

        #endregion//class ZoneNodePlayer

        #region inner class BindingPlayerClient : ZoneNode.PlayerClient
        /// <summary>
        /// A view client with two extra visibility rules on top of the base range checks. Static
        /// units and the players listed in team_info stay in view no matter how far away they are.
        /// </summary>
        public class BindingPlayerClient : ZoneNode.PlayerClient
        {
            private readonly ZoneNodePlayer Xmds_client;

            internal BindingPlayerClient(CommonAIServer.Node.Interface.IPlayer client, InstancePlayer actor, ZoneNode node, float syncIn, float syncOut)
                : base(client, actor, node, syncIn, syncOut)
            {
                this.Xmds_client = client as ZoneNodePlayer;
            }
            /// <summary>
            /// Static units are forced into view as soon as the client starts, without waiting for
            /// a range check.
            /// </summary>
            protected override void OnStart()
            {
                base.OnStart();
                foreach (var u in this.Zone.AllUnits)
                {
                    if (IsStaticUnit(u))
                    {
                        this.ForceAddObjectInView(u);
                    }
                }
            }

            /// <summary>
            /// True only for units whose XmdsUnitProperties mark them as static. Any other zone
            /// object counts as not static.
            /// </summary>
            bool IsStaticUnit(InstanceZoneObject obj)
            {
                if (obj is InstanceUnit)
                {
                    XmdsUnitProperties p = (obj as InstanceUnit).Info.Properties as XmdsUnitProperties;
                    return p.IsStaticUnit;
                }
                return false;
            }

            /// <summary> 帮助其余玩家复活 </summary>
            private readonly HashSet<string> team_info = new HashSet<string>();
            /// <summary>
            /// Scratch list reused on every team update, so uuids can be collected while team_info
            /// is being enumerated and removed afterwards.
            /// </summary>
            private List<string> team_removing = new List<string>(1);

            /// <summary>
            /// Team members and static units always count as in range. Everything else goes through
            /// the base check.
            /// </summary>
            protected override bool IsLookInRange(InstanceZoneObject obj)
            {
                if (obj is InstancePlayer)
                {
                    InstancePlayer c = obj as InstancePlayer;
                    if (this.team_info.Contains(c.PlayerUUID))
                    {
                        return true;
                    }
                }
                else if (IsStaticUnit(obj))
                {
                    return true;
                }

                return base.IsLookInRange(obj);
            }
            /// <summary>
            /// The mirror of IsLookInRange: team members and static units never count as out of
            /// range, so they are not removed from view.
            /// </summary>
            protected override bool IsLookOutRange(InstanceZoneObject obj)
            {
                if (obj is InstancePlayer)
                {
                    InstancePlayer c = obj as InstancePlayer;
                    if (this.team_info.Contains(c.PlayerUUID))
                    {
                        return false;
                    }
                }
                else if (IsStaticUnit(obj))
                {
                    return false;
                }
                return base.IsLookOutRange(obj);
            }
            /// <summary>
            /// Uses the overridden out-of-range check, queues the object's id for removal, and
            /// raises the leave-view hook.
            /// </summary>
            public override bool RemoveInRange(InstanceZoneObject o)
            {
                if (this.IsLookOutRange(o))
                {
                    this.m_RemovingList.Add(o.ID);
                    this.OnLeaveView(o);
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Brings team_info in line with the given list. Players newly on the list who are
            /// present in the zone are added and forced into view. Uuids missing from the list are
            /// dropped from the set and go back to normal range checks. A null list leaves
            /// everything unchanged.
            /// </summary>
            internal void OnPlayerReviveTeamInfoEventR2B(TeamInfoEventR2B team)
            {
                if (team.UUIDList != null)
                {
                    //新加入场景队伍
                    foreach (var uuid in team.UUIDList)
                    {
                        // Empty ids and members already tracked are skipped. A uuid with no player
                        // in this zone is not recorded, so it is tried again on the next update.
                        if (!string.IsNullOrEmpty(uuid) && !this.team_info.Contains(uuid))
                        {
                            InstancePlayer actor = this.Zone.getPlayerByUUID(uuid);
                            if (actor != null)
                            {
                                this.team_info.Add(uuid);
                                this.ForceAddObjectInView(actor);
                            }
                        }
                    }

                    //移除队伍中丢失的player
                    this.team_removing.Clear();
                    // Example: with team_info holding A and B and a new list of B and C where C is
                    // in the zone, C is added, A is collected here, and afterwards the set holds B
                    // and C.
                    foreach (var uuid in this.team_info)
                    {
                        if (!team.UUIDList.Contains(uuid))
                        {
                            this.team_removing.Add(uuid);
                        }
                    }

                    if (this.team_removing.Count > 0)
                    {
                        foreach (var uuid in this.team_removing)
                        {
                            this.team_info.Remove(uuid);
                        }
                    }
                }
            }
        }
        #endregion
    }
}
