/*
 * Drives the node for every test. StartLog starts the program once per process, with the console
 * output captured. Each test opens its own game server and zone with fresh ids and enters players.
 * Run queues work on the zone thread and blocks for its result, and Frames and Until wait for the
 * zone to catch up. Move encodes client moves, while Received and Events decode what a player's
 * client was sent. Parallel tests are turned off because Capture swaps the shared Console.Out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommonAI.Data;
using CommonAI.Zone;
using CommonAIServer.Data;
using CommonLang.Protocol;
using GameServerStandIn;
using XmdsCommonServer.Message;
using XmdsCommonServer.Plugin;
using XmdsCommonServer.Plugin.Units;
using XmdsServerNode.Node;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XmdsServerNode.Tests
{
    /// <summary>
    /// Starts the node once a process through the program's own start, with the shipped data given as
    /// the data root, and drives zones the way a game server does.
    /// </summary>
    internal static class Harness
    {
        public static readonly string DataRoot = Path.Combine(AppContext.BaseDirectory, "startup", "data");
        /// <summary>
        /// This static field is set when Harness is first used; Open asserts on it, so the program
        /// has started before any zone opens.
        /// </summary>
        public static readonly string StartLog = Capture(() => xmds_battle_server.Program.Start(null, DataRoot));
        private static int s_next = 0;

        public static string Capture(Action action)
        {
            var old = Console.Out;
            var writer = new StringWriter();
            // The writer is wrapped with Synchronized because zone threads may write while output
            // is captured. The finally restores the old writer even if the action throws.
            Console.SetOut(TextWriter.Synchronized(writer));
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(old);
            }
            return writer.ToString();
        }

        public static string NewId(string prefix)
        {
            // The counter is shared by every prefix, so calls give, for example, "gs1", then
            // "instance2", then "player3", and no two ids match.
            return prefix + Interlocked.Increment(ref s_next);
        }

        /// <summary>
        /// A game server that has handed in its callback, and a zone of it started on the scene.
        /// </summary>
        public static ServerZoneNode Open(out GameServer gs, int sceneId = 1, bool pause = false)
        {
            Assert.NotNull(StartLog);
            gs = new GameServer(NewId("gs"));
            // The game server's callback and fast session are registered before the node exists,
            // so the node's first notifies already reach them.
            IceManager.instance().setCallback(gs.Id, gs, gs.FastSession);
            var node = new ServerZoneNode(gs.Id) { PauseOnNoPlayer = pause };
            // Only the instance id, scene id and pause flag differ from one test to another; every
            // other Start argument is the same each time.
            node.Start(NewId("instance"), sceneId, "hard", 0, false, 7, 0, 0, 0, 0, 0, false, SceneType.Normal,
                new GSCreateAreaData(), XmdsConstConfig.AreaType.Normal);
            return node;
        }

        public static PlayerSession Enter(ServerZoneNode node, GameServer gs, float x, float y, string flag = null)
        {
            var session = new PlayerSession(NewId("player"), gs.Id);
            // Each player enters as unit template 1 on force 1, with empty server data and an
            // optional flag name.
            var data = new PlayerEnterRoomS2R { FlagName = flag, UnitData = new CreateUnitInfoR2B { UnitTemplateID = 1, Force = 1, ServerData = new XmdsUnitData() } };
            data.Pos.X = x;
            data.Pos.Y = y;
            var done = new TaskCompletionSource<bool>();
            // The enter callback, or its error, completes the task. The assert fails if neither
            // comes within 5 s.
            node.OnPlayerEnter(session, data, c => done.SetResult(true), e => done.SetException(e));
            Assert.True(done.Task.Wait(5000));
            return session;
        }

        public static XmdsInstancePlayer Actor(PlayerSession session)
        {
            // A player's unit is reached through its session's binding object.
            return (XmdsInstancePlayer)session.BindingObject.BindingActor;
        }

        /// <summary>
        /// Runs func on the zone's thread and waits for its result.
        /// </summary>
        public static T Run<T>(ServerZoneNode node, Func<T> func)
        {
            var done = new TaskCompletionSource<T>();
            // func runs on the zone thread, and its result or exception completes the task. If
            // func throws, reading Result rethrows the exception wrapped in an AggregateException.
            node.QueueTaskAsync(() =>
            {
                try
                {
                    done.SetResult(func());
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            });
            Assert.True(done.Task.Wait(5000));
            return done.Task.Result;
        }

        public static void Run(ServerZoneNode node, Action action)
        {
            Run(node, () => { action(); return 0; });
        }

        /// <summary>
        /// Returns once the frame running now and the next one have ended.
        /// </summary>
        public static void Frames(ServerZoneNode node)
        {
            Run(node, () => { });
            Run(node, () => { });
        }

        public static void Until(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                // Polls every 10 ms and fails the test once 5 s have passed without the condition
                // holding.
                Assert.True(watch.ElapsedMilliseconds < 5000, "timed out");
                Thread.Sleep(10);
            }
        }

        public static void Move(ServerZoneNode node, PlayerSession session, float x, float y)
        {
            ArraySegment<byte> data;
            // The move is encoded with the node's own codec and message factory, so the node gets
            // the same bytes a client would send.
            Assert.True(new ZoneNodeCodec(ZoneNodeManager.MessageFactory).doEncode(new UnitUpdatePosAction { X = x, Y = y }, out data));
            node.OnPlayerReceivedMessage(session, data.ToArray());
            // Once Move returns, the node has already handled the move.
            Frames(node);
        }

        /// <summary>
        /// What the player's client got, decoded as the client would.
        /// </summary>
        public static List<IMessage> Received(GameServer gs, PlayerSession session)
        {
            var codec = new ZoneNodeCodec(ZoneNodeManager.MessageFactory);
            var ret = new List<IMessage>();
            // These are the raw messages the fast session sent to this player's UUID, in sending
            // order.
            foreach (var bytes in gs.FastSession.SentTo(session.PlayerUUID))
            {
                IMessage msg;
                Assert.True(codec.doDecode(bytes, out msg));
                ret.Add(msg);
            }
            return ret;
        }

        /// <summary>
        /// The messages the client got, with each pack opened.
        /// </summary>
        public static List<IMessage> Events(GameServer gs, PlayerSession session)
        {
            // Each PackEvent is replaced in place by the events inside it, and other messages are
            // kept as they are, so the order is preserved.
            return Received(gs, session).SelectMany(m => m is PackEvent ? ((PackEvent)m).events : new List<IMessage> { m }).ToList();
        }
    }
}
