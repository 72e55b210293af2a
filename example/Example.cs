/*
 * Runs one node end to end in a single process. It loads the node, registers the game server's
 * callback and fast session under the server's id, and starts a zone with a quest listener queued
 * on it. It then enters two players and feeds in a client move, a quest notify and an item drop,
 * and lets player-b leave. Last, it prints the events the callback got and decodes every payload
 * the fast session sent to each player's client. The pauses between steps give the zone's thread
 * time to take in what was queued.
 */
using System;
using System.Linq;
using System.Threading;
using System.Web.Helpers;
using CommonAI.Data;
using CommonAI.Zone;
using CommonAIServer.Data;
using CommonLang.Protocol;
using GameServerStandIn;
using XmdsCommonServer.Message;
using XmdsCommonServer.Plugin;
using XmdsCommonServer.Plugin.Units;
using XmdsServerNode.Node;
using XmdsServerNode.Node.R2bNotify;

namespace XmdsServerNode.Example
{
    /// <summary>
    /// Plays the game server's part in-process: starts the node, hands in its callback, opens a zone,
    /// brings two players in, sends a client move, a notify and a drop, lets a player leave, and prints
    /// what came back.
    /// </summary>
    public static class Example
    {
        private static PlayerSession Enter(ServerZoneNode node, GameServer gs, string uuid, float x, float y)
        {
            // Constructing the session registers it under the UUID, which is how ServerProxy finds
            // the player later; the callbacks print the actor's position on success or print the
            // error.
            var session = new PlayerSession(uuid, gs.Id);
            var data = new PlayerEnterRoomS2R { UnitData = new CreateUnitInfoR2B { UnitTemplateID = 1, Force = 1, ServerData = new XmdsUnitData() } };
            data.UnitData.ServerData.BaseInfo.name = uuid;
            data.Pos.X = x;
            data.Pos.Y = y;
            node.OnPlayerEnter(session, data, c => Console.WriteLine("{0} entered at {1},{2}", uuid, c.Actor.X, c.Actor.Y), e => Console.WriteLine(e));
            return session;
        }

        public static void Main()
        {
            xmds_battle_server.Program.Start();
            var gs = new GameServer("gs-1");
            // This has to come before any client traffic, since PlayerSession.SendToClient looks
            // up this id on each send and drops messages when no link is found.
            IceManager.instance().setCallback(gs.Id, gs, gs.FastSession);
            var node = new ServerZoneNode(gs.Id);
            node.Start("instance-1", 1, "normal", 0, false, 10, 0, 0, 0, 0, 0, false, SceneType.Normal, new GSCreateAreaData(), XmdsConstConfig.AreaType.Normal);
            // The listener is attached from inside a zone task; it prints whenever the zone's
            // quest adapter raises OnQuestAccepted.
            node.QueueTaskAsync(z => z.QuestAdapter.OnQuestAccepted += (p, q) => Console.WriteLine("zone: {0} accepted quest {1}", p, q));
            var a = Enter(node, gs, "player-a", 10, 10);
            var b = Enter(node, gs, "player-b", 12, 10);
            Thread.Sleep(200);

            ArraySegment<byte> move;
            // The move is encoded with the node's codec, so the bytes match what
            // OnPlayerReceivedMessage takes; 10.1,10.1 is a small step from player-a's entry point
            // 10,10.
            new ZoneNodeCodec(ZoneNodeManager.MessageFactory).doEncode(new UnitUpdatePosAction { X = 10.1f, Y = 10.1f }, out move);
            node.OnPlayerReceivedMessage(a, move.ToArray());
            var accepted = (QuestAcceptedR2B)R2bNotifyManager.GetR2bNotifyMessage("QuestAcceptedR2B");
            accepted.playerUUID = a.PlayerUUID;
            accepted.questID = "q-100";
            // This only queues the notify's OnHandle on the zone's task queue; it runs on a later
            // zone update.
            ZoneNodeManager.Instance.ServerProxy.SendToBattleServer(node.Zone, accepted);
            node.AddDropItem(14, 12, Json.Decode("[{\"id\":\"d1\",\"name\":\"Gold\",\"showId\":\"gold_drop\",\"itemTypeId\":1,\"groupCount\":3,"
                + "\"qColor\":1,\"lifeTime\":30000,\"freezeTime\":0,\"protectTime\":0,\"distributeType\":0,\"showLifeTime\":true}]"));
            Thread.Sleep(200);
            // This reads player-b's BindingObject, so player-b's entry must have finished by now.
            node.OnPlayerLeave(b.BindingObject.BindingActor, c => Console.WriteLine("player-b left"), e => Console.WriteLine(e));
            Thread.Sleep(200);

            Console.WriteLine("== the game server's callback got {0} event(s)", gs.Got().Count);
            foreach (var e in gs.Got()) Console.WriteLine("  {0} {1}", e.Key, e.Value);
            var codec = new ZoneNodeCodec(ZoneNodeManager.MessageFactory);
            foreach (var p in new[] { a, b })
            {
                Console.WriteLine("== {0}'s client got", p.PlayerUUID);
                foreach (var bytes in gs.FastSession.SentTo(p.PlayerUUID))
                {
                    IMessage msg;
                    // A PackEvent is printed with its sequence number and each event's type and
                    // JSON; any other message is printed by its type name only.
                    codec.doDecode(bytes, out msg);
                    var pack = msg as PackEvent;
                    Console.WriteLine(pack == null ? "  " + msg.GetType().Name
                        : "  pack " + pack.sequenceNo + ": " + string.Join(", ", pack.events.Select(m => m.GetType().Name + " " + Json.Encode(m))));
                }
            }
        }
    }
}
