using System;
using System.Linq;
using System.Threading.Tasks;
using CommonAI;
using CommonAI.Zone;
using CommonAI.Zone.ZoneEditor;
using CommonAI.ZoneClient;
using GameServerStandIn;
using XmdsCommonServer.Plugin;
using XmdsCommonServer.Plugin.Scene;
using XmdsServerNode.CheatingDeath;
using XmdsServerNode.Node;
using Xunit;

namespace XmdsServerNode.Tests
{
    public class ZoneTests
    {
        [Fact]
        public void ZoneRunsItsSceneAndTasks()
        {
            GameServer gs;
            var node = Harness.Open(out gs);
            Assert.Equal("Plain", node.SceneData.Name);
            Assert.Equal(7, node.SceneData.DefaultUnitLevel);
            Assert.Equal("hard", node.SceneData.Properties.ServerSceneData.SceneHard);
            Assert.StartsWith("instance", node.UUID);
            // The zone ticks by itself, so the test waits until time has passed before using it.
            Harness.Until(() => node.Zone.PassTimeMS > 0);
            var ran = new TaskCompletionSource<EditorScene>();
            // The queued task is handed the zone's EditorScene; reading Result blocks until the
            // task has run.
            node.QueueTaskAsync(z => ran.SetResult(z));
            Assert.Same(node.Zone, ran.Task.Result);

            // A scene id the test data cannot start makes Open throw with the scene id in the
            // message.
            var e = Assert.Throws<Exception>(() => Harness.Open(out gs, 99));
            Assert.StartsWith("scene 99 start error", e.Message);
        }

        [Fact]
        public void PausedZoneKeepsItsTimeUntilAPlayerComes()
        {
            GameServer gs;
            // The third argument opens the zone paused, so frames pass while its time stays at
            // zero.
            var node = Harness.Open(out gs, 1, true);
            Harness.Frames(node);
            Assert.Equal(0, node.Zone.PassTimeMS);
            // The first player entering is what lets the zone's time move.
            Harness.Enter(node, gs, 10, 10);
            Harness.Until(() => node.Zone.PassTimeMS > 0);
        }

        [Fact]
        public void EnteredPlayerIsBoundSetUpAndSeesStaticUnits()
        {
            GameServer gs;
            var node = Harness.Open(out gs);
            // With "born" the actor is placed at that start point, 10,10, and not at the 0,0
            // given.
            var p = Harness.Enter(node, gs, 0, 0, "born");
            var near = Harness.Enter(node, gs, 10, 24);
            var actor = Harness.Actor(p);
            Assert.Same(p, p.BindingObject.SessionPlayer);
            Assert.Equal(new[] { 10f, 10f }, new[] { actor.X, actor.Y });
            Assert.False(actor.IsGuard);
            var checker = actor.GetAttributeAs<MoveSpeedChecker>("__MoveSpeedChecker");
            Assert.NotNull(checker);
            Harness.Run(node, () => CheatingDeathManager.OnPlayerEnter(actor));
            // Calling OnPlayerEnter again keeps the checker set at entry rather than replacing it.
            Assert.Same(checker, actor.GetAttributeAs<MoveSpeedChecker>("__MoveSpeedChecker"));
            Assert.Contains(CYVATROCustomOpType.OnUnitEnter, ((XmdsVirtual)actor.Virtual).Received);
            // The statue stands far off; the other player is 14 away, past the config's in range of 12.
            Harness.Until(() => Harness.Events(gs, p).OfType<AddUnitEvent>().Any(a => a.TemplateID == 2));
            Harness.Frames(node);
            // After more frames the other player has still not been sent to p.
            Assert.DoesNotContain(Harness.Events(gs, p).OfType<AddUnitEvent>(), a => a.ObjectID == Harness.Actor(near).ID);

            // Scene 2 fights on its own and sees 20 far.
            node = Harness.Open(out gs, 2);
            p = Harness.Enter(node, gs, 10, 10);
            near = Harness.Enter(node, gs, 10, 24);
            // In scene 2 the player is a guard, and the other player at 14 away is seen.
            Assert.True(Harness.Actor(p).IsGuard);
            Harness.Until(() => Harness.Events(gs, p).OfType<AddUnitEvent>().Any(a => a.ObjectID == Harness.Actor(near).ID));
        }

        [Fact]
        public void LeavingPlayerIsTakenOutWithItsAOIAndUnbound()
        {
            GameServer gs;
            var node = Harness.Open(out gs);
            var p = Harness.Enter(node, gs, 10, 10);
            var other = Harness.Enter(node, gs, 20, 20);
            var actor = Harness.Actor(p);
            var wolf = node.DataRoot.Templates.getUnit(3);
            // One wolf shares the leaving player's AOI, the other gets the second player's AOI.
            var units = Harness.Run(node, () =>
            {
                actor.AoiStatus = new XmdsPlayerAOI(actor);
                var mine = node.Zone.AddUnit(wolf, 2, 12, 12, 0);
                mine.AoiStatus = actor.AoiStatus;
                var theirs = node.Zone.AddUnit(wolf, 2, 22, 22, 0);
                theirs.AoiStatus = new XmdsPlayerAOI(Harness.Actor(other));
                return new[] { mine.ID, theirs.ID };
            });
            var left = new TaskCompletionSource<bool>();
            // Leave reports through the two callbacks; the test fails if neither fires within five
            // seconds.
            node.OnPlayerLeave(actor, c => left.SetResult(true), e => left.SetException(e));
            Assert.True(left.Task.Wait(5000));

            Assert.Null(Harness.Run(node, () => node.Zone.getPlayerByUUID(p.PlayerUUID)));
            // Units in the leaving player's AOI are removed with it, while units in another
            // player's AOI stay.
            Assert.Null(Harness.Run(node, () => node.Zone.getObject(units[0])));
            Assert.NotNull(Harness.Run(node, () => node.Zone.getObject(units[1])));
            // The session is unbound and no longer found, and the last message the game server got
            // is PlayerLeaveScene.
            Assert.Null(p.BindingObject);
            Assert.Null(PlayerSession.Find(p.PlayerUUID));
            Assert.IsType<PlayerLeaveScene>(Harness.Received(gs, p).Last());
        }
    }
}
