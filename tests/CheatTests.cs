/*
 * Checks how the node polices client moves. A move far beyond the allowed step is refused and the
 * unit stays where it was. The third refusal in a row locks the unit and reports "speed too
 * faster" to the game server as a playerEvent. The second test shows that teleports, spaced moves
 * and a still update do not add up to a lock.
 */
using System.Linq;
using System.Threading;
using CommonAI.Zone;
using GameServerStandIn;
using XmdsServerNode.Node;
using Xunit;

namespace XmdsServerNode.Tests
{
    public class CheatTests
    {
        /// <summary>
        /// Asks for a 20-unit step in X and asserts that the unit was pulled back to `from`. Move
        /// waits two frames, so X can be read right after.
        /// </summary>
        private static void Jump(ServerZoneNode node, PlayerSession p, float from)
        {
            Harness.Move(node, p, from + 20, 10);
            Assert.Equal(from, Harness.Actor(p).X);
        }

        [Fact]
        public void TooFastMovesArePulledBackAndLockTheCheater()
        {
            GameServer gs;
            var node = Harness.Open(out gs);
            var p = Harness.Enter(node, gs, 10, 10);
            // A 0.05 step is within the limit, so it is taken as sent.
            Harness.Move(node, p, 10.05f, 10);
            Assert.Equal(10.05f, Harness.Actor(p).X);

            Jump(node, p, 10.05f);
            Jump(node, p, 10.05f);
            Assert.False(Harness.Actor(p).IsLock);
            // The third refused move in a row is the one that locks the unit.
            Jump(node, p, 10.05f);
            Assert.True(Harness.Actor(p).IsLock);
            Harness.Until(() => gs.Got().Any(e => e.Key == "playerEvent" && e.Value.Contains("\"reason\":\"speed too faster\"")));
            // Once the unit is locked, even a small step is refused and X stays at 10.05.
            Harness.Move(node, p, 10.1f, 10);
            Assert.Equal(10.05f, Harness.Actor(p).X);
        }

        [Fact]
        public void TeleportsSlowMovesAndStillnessDoNotCount()
        {
            GameServer gs;
            var node = Harness.Open(out gs);
            var p = Harness.Enter(node, gs, 10, 10);
            var actor = Harness.Actor(p);
            Harness.Run(node, () =>
            {
                // The transport jumps 30 units and is not counted, so the small step queued right
                // after it in the same task is accepted from the new spot.
                actor.transport(40, 10, false, 0);
                actor.doAction(new UnitUpdatePosAction { X = 40.05f, Y = 10 });
            });
            Harness.Frames(node);
            Assert.Equal(40.05f, actor.X);

            // Two moves just under the limit, with a slow move between that drains the first.
            Harness.Move(node, p, 42.55f, 10);
            // The pause is 700 ms, and the 0.01 move after it is the slow move that drains the
            // first 2.5-unit step before the second one.
            Thread.Sleep(700);
            Harness.Move(node, p, 42.56f, 10);
            Harness.Move(node, p, 45.06f, 10);
            Assert.Equal(45.06f, actor.X);

            // Two strikes, a still update that clears them, two strikes more: no lock.
            Jump(node, p, 45.06f);
            Jump(node, p, 45.06f);
            // Moving to the point the unit already stands on is the still update.
            Harness.Move(node, p, 45.06f, 10);
            Jump(node, p, 45.06f);
            Jump(node, p, 45.06f);
            Assert.False(actor.IsLock);
        }
    }
}
