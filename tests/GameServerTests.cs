/*
 * Follows data between the node and the game server in both directions. Zone and player events go
 * out as JSON notifies keyed by kind, and only the first game over is reported. Failed notifies
 * are counted and close the fast session. Notifications made by class name act on the zone's quest
 * adapter, scene data and flag. Quest actions taken in the zone go out as taskEvent JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonAI.Zone;
using GameServerStandIn;
using Pomelo;
using XmdsCommon.Message;
using XmdsCommonServer.Message;
using XmdsCommonZone.Zones;
using XmdsServerNode.Node;
using XmdsServerNode.Node.R2bNotify;
using Xunit;

namespace XmdsServerNode.Tests
{
    public class GameServerTests
    {
        /// <summary>
        /// A game-server callback whose notify always throws. Its cached connection can be set to
        /// null between calls to make later failures count as a lost link.
        /// </summary>
        private class FailingCallback : ZoneCallbackPrx
        {
            public Ice.Connection Connection;
            public void eventNotify(string eventType, string msg) { throw new InvalidOperationException("game server down"); }
            public Ice.Connection ice_getCachedConnection() { return Connection; }
        }

        [Fact]
        public void ZoneEventsReachTheGameServerAndOnlyTheFirstGameOver()
        {
            GameServer gs;
            var node = Harness.Open(out gs);
            var actor = Harness.Actor(Harness.Enter(node, gs, 10, 10));
            Harness.Run(node, () =>
            {
                actor.queueEvent(new MessagePlayerEventB2R(), false);
                node.Zone.queueEvent(new MessageZoneEventB2R());
                node.Zone.queueEvent(new MessageMapEventB2R());
                // Two game overs in one frame: only the first, with win force 2, reaches the game
                // server, and later ones are dropped.
                node.Zone.queueEvent(new GameOverEvent { WinForce = 2 });
                node.Zone.queueEvent(new GameOverEvent { WinForce = 1 });
            });
            Harness.Frames(node);

            var got = gs.Got();
            Assert.Contains(got, e => e.Key == "playerEvent" && e.Value.Contains("\"eventName\":\"MessagePlayerEventB2R\""));
            Assert.Contains(got, e => e.Key == "zoneEvent" && e.Value.Contains("\"eventName\":\"MessageZoneEventB2R\""));
            Assert.Contains(got, e => e.Key == "mapNotify" && e.Value.Contains("\"eventName\":\"MessageMapEventB2R\""));
            var over = Assert.Single(got, e => e.Key == "areaEvent");
            // The areaEvent JSON has exactly the keys name, uuid and win_force, in that order.
            Assert.Equal("{\"name\":\"gameOver\",\"uuid\":\"" + node.UUID + "\",\"win_force\":2}", over.Value);
            Assert.True(node.IsGameOver);
        }

        [Fact]
        public void FailedNotifiesCloseTheFastSessionOnTheThirdWithNoConnection()
        {
            GameServer gs;
            var node = Harness.Open(out gs);
            var callback = new FailingCallback { Connection = new Ice.Connection() };
            var session = new FastSession("failing");
            IceManager.instance().setCallback(gs.Id, callback, session);

            // While the callback still has a connection, a failed notify leaves failTimes at 0.
            node.SendToGameServer("zoneEvent", 1);
            Assert.Equal(0, node.Callback.failTimes);
            // With no connection, each failed notify adds one to failTimes.
            callback.Connection = null;
            node.SendToGameServer("zoneEvent", 2);
            node.SendToGameServer("zoneEvent", 3);
            Assert.Equal(2, node.Callback.failTimes);
            Assert.False(session.IsClosed);
            // The third failure with no connection closes the fast session and resets failTimes to
            // 0.
            node.SendToGameServer("zoneEvent", 4);
            Assert.True(session.IsClosed);
            Assert.Equal(0, node.Callback.failTimes);
        }

        /// <summary>
        /// Gets a fresh message from R2bNotifyManager by its class name, fills it, and sends it
        /// through the server proxy to the node's zone, the way the game server does.
        /// </summary>
        private static T Notify<T>(ServerZoneNode node, Action<T> set) where T : R2BNotifyMessage
        {
            var msg = (T)R2bNotifyManager.GetR2bNotifyMessage(typeof(T).Name);
            set(msg);
            ZoneNodeManager.Instance.ServerProxy.SendToBattleServer(node.Zone, msg);
            return msg;
        }

        [Fact]
        public void NotificationsGotByNameDoTheirWorkInTheZone()
        {
            GameServer gs;
            // Scene 2 is opened because its zone comes out as a ZoneIntervalRebirthMonster, which
            // the cast further down needs.
            var node = Harness.Open(out gs, 2);
            var p = Harness.Enter(node, gs, 10, 10);
            var seen = new List<string>();
            // The handlers are attached on the zone thread, before any notification is sent.
            Harness.Run(node, () =>
            {
                var q = node.Zone.QuestAdapter;
                q.OnQuestAccepted += (u, id) => seen.Add(u + " accepted " + id);
                q.OnQuestCommitted += (u, id) => seen.Add(u + " committed " + id);
                q.OnQuestDropped += (u, id) => seen.Add(u + " dropped " + id);
                q.OnQuestStatusChanged += (u, id, k, v) => seen.Add(u + " " + id + " " + k + "=" + v);
            });

            Notify<QuestAcceptedR2B>(node, m => { m.playerUUID = p.PlayerUUID; m.questID = "q1"; });
            Notify<QuestCommittedR2B>(node, m => { m.playerUUID = p.PlayerUUID; m.questID = "q1"; });
            Notify<QuestDroppedR2B>(node, m => { m.playerUUID = p.PlayerUUID; m.questID = "q2"; });
            Notify<QuestStatusChangedR2B>(node, m =>
            {
                m.playerUUID = p.PlayerUUID;
                m.questID = "q3";
                // With initStatus set, the expected order shows the quest reported as accepted
                // first, then each key/value pair, then the InitOK attribute as 1.
                m.initStatus = true;
                m.status = new List<QuestStatusChangedR2B.KeyValue> { new QuestStatusChangedR2B.KeyValue { key = "kill", value = "3" } };
            });
            Notify<LaunchPlayerEffectR2B>(node, m => { m.playerUUID = p.PlayerUUID; m.Name = "glow"; m.EffectTimeMS = 500; });
            Notify<TreasureActivityInfoR2B>(node, m =>
            {
                m.timeOpenCloseList = new[] { 10, 20 };
                m.monsterIdProbabilityList = new[] { 3, 50 };
                m.createBossIntervalMS = 6000;
                m.maxMonsterCount = 4;
            });
            Notify<ZoneFlagNotifyR2B>(node, m => m.value1 = 5);

            // Waits until the player's client has got the effect as a DynamicUnitEffectB2C with
            // the same name and duration.
            Harness.Until(() => Harness.Events(gs, p).OfType<DynamicUnitEffectB2C>().Any(e => e.Name == "glow" && e.EffectTimeMS == 500));
            var u = p.PlayerUUID;
            Assert.Equal(new[] { u + " accepted q1", u + " committed q1", u + " dropped q2", u + " accepted q3", u + " q3 kill=3", u + " q3 InitOK=1" }, seen);
            var zone = (ZoneIntervalRebirthMonster)node.Zone;
            Assert.Equal(new[] { 10, 20 }, zone.TimeOpenCloseList);
            Assert.Equal(new[] { 3, 50 }, zone.MonsterIdProbabilityList);
            Assert.Equal(6000, zone.CreateBossIntervalMS);
            Assert.Equal(4, zone.MaxMonsterCount);
            Assert.Equal(5, node.Zone.GSZoneFlag);
            // An unknown message name gives null rather than throwing.
            Assert.Null(R2bNotifyManager.GetR2bNotifyMessage("NoSuchR2B"));
        }

        [Fact]
        public void QuestActionsGoToTheGameServerAsTaskEvents()
        {
            GameServer gs;
            var node = Harness.Open(out gs);
            var p = Harness.Enter(node, gs, 10, 10);
            var q = node.Zone.QuestAdapter;
            // The zone's quest adapter is the node's own profile type.
            Assert.IsType<XmdsQuestAdapterServerProfile>(q);
            var changed = new List<string>();
            Harness.Run(node, () =>
            {
                q.OnQuestStatusChanged += (u, id, k, v) => changed.Add(id + " " + k + "=" + v);
                // Each Do call below goes to the game server as a taskEvent. arg1 is the action
                // name, arg2 the player, arg3 the quest, arg4 the third argument, and arg5 the
                // value, for status updates only.
                q.DoAcceptQuest(p.PlayerUUID, "q1", "a");
                q.DoCommitQuest(p.PlayerUUID, "q1", "b");
                q.DoDropQuest(p.PlayerUUID, "q1", "c");
                q.DoUpdateQuestStatus(p.PlayerUUID, "q1", "kill", "2");
                q.DoSendMsgToPlayer(p.PlayerUUID, new PlayerGotItemB2C { IconName = "scroll" });
            });

            var tasks = gs.Got().Where(e => e.Key == "taskEvent").Select(e => e.Value).ToList();
            // The placeholders are filled with Replace, not string.Format, because the JSON's own
            // braces would break a format string. For example, tasks[3] is
            // {"arg1":"UpdateQuestStatus","arg2":"<uuid>","arg3":"q1","arg4":"kill","arg5":"2"}.
            var head = "{\"arg1\":\"{0}\",\"arg2\":\"" + p.PlayerUUID + "\",\"arg3\":\"q1\",\"arg4\":\"{1}\"";
            // Four taskEvents are expected, one per quest action; the message sent to the player
            // is not a taskEvent.
            Assert.Equal(4, tasks.Count);
            Assert.Equal(head.Replace("{0}", "AcceptQuest").Replace("{1}", "a") + "}", tasks[0]);
            Assert.Equal(head.Replace("{0}", "CommitQuest").Replace("{1}", "b") + "}", tasks[1]);
            Assert.Equal(head.Replace("{0}", "DropQuest").Replace("{1}", "c") + "}", tasks[2]);
            Assert.Equal(head.Replace("{0}", "UpdateQuestStatus").Replace("{1}", "kill") + ",\"arg5\":\"2\"}", tasks[3]);
            // Of the four actions, only the status update raises OnQuestStatusChanged in the zone.
            Assert.Equal(new[] { "q1 kill=2" }, changed);
            // The message passed to DoSendMsgToPlayer reaches the player's client.
            Harness.Until(() => Harness.Events(gs, p).OfType<PlayerGotItemB2C>().Any(m => m.IconName == "scroll"));
        }
    }
}
