/*
 * Checks the client side of the node. A decoded move reaches the player's unit, and an undecodable
 * message is reported to the game server. Messages sent during one frame go out together as one
 * numbered pack, while a leave-scene goes out at once. Messages sent while the player is
 * disconnected are not delivered later.
 */
using System;
using System.Linq;
using CommonAI.Zone;
using CommonAI.ZoneClient;
using CommonLang.Protocol;
using GameServerStandIn;
using Xunit;

namespace XmdsServerNode.Tests
{
    public class MessageTests
    {
        [Fact]
        public void ClientMoveReachesThePlayersUnit()
        {
            GameServer gs;
            var node = Harness.Open(out gs);
            var p = Harness.Enter(node, gs, 10, 10);
            Harness.Move(node, p, 10.1f, 10.2f);
            // X and Y are read on the zone thread, so the move has been applied when they are
            // compared.
            Assert.Equal(new[] { 10.1f, 10.2f }, Harness.Run(node, () => new[] { Harness.Actor(p).X, Harness.Actor(p).Y }));
        }

        [Fact]
        public void UnknownTypeIdIsADecodeErrorAtTheGameServer()
        {
            GameServer gs;
            var node = Harness.Open(out gs);
            var p = Harness.Enter(node, gs, 10, 10);
            // Four bytes holding the unknown type id 9999 cannot be decoded, and the node reports
            // a "decode error" playerEvent.
            node.OnPlayerReceivedMessage(p, BitConverter.GetBytes(9999));
            Harness.Until(() => gs.Got().Any(e => e.Key == "playerEvent" && e.Value.Contains("\"reason\":\"decode error\"")));
        }

        private static uint[] Ids(IMessage m)
        {
            // For a PackEvent, returns the object ids of its RemoveObjectEvents, in order; any
            // other message gives an empty array.
            return m is PackEvent ? ((PackEvent)m).events.OfType<RemoveObjectEvent>().Select(e => e.ObjectID).ToArray() : new uint[0];
        }

        [Fact]
        public void ZoneMessagesGoOutAsOnePackAFrame()
        {
            GameServer gs;
            var node = Harness.Open(out gs);
            var p = Harness.Enter(node, gs, 10, 10);
            var z = p.BindingObject;
            // Both sends happen in the same zone task, so they are expected in one pack, as 901
            // then 902.
            Harness.Run(node, () => { z.Send(new RemoveObjectEvent { ObjectID = 901 }); z.Send(new RemoveObjectEvent { ObjectID = 902 }); });
            Harness.Run(node, () => z.Send(new RemoveObjectEvent { ObjectID = 903 }));
            Harness.Run(node, () => { z.Send(new RemoveObjectEvent { ObjectID = 904 }); z.Send(new PlayerLeaveScene()); });
            Harness.Frames(node);

            var got = Harness.Received(gs, p);
            var packs = got.OfType<PackEvent>().ToList();
            // Pack sequence numbers start at 0 and go up by one per pack.
            Assert.Equal(Enumerable.Range(0, packs.Count), packs.Select(m => m.sequenceNo));
            Assert.Contains(got, m => Ids(m).SequenceEqual(new uint[] { 901, 902 }));
            Assert.Contains(got, m => Ids(m).SequenceEqual(new uint[] { 903 }));
            // The leave goes out at once, after what was queued before it.
            Assert.Equal(new uint[] { 904 }, Ids(got[got.Count - 2]));
            // The leave itself is the last message and is not wrapped in a pack.
            Assert.IsType<PlayerLeaveScene>(got.Last());

            // A message sent while the player is disconnected is dropped and is not held for the
            // reconnect, whereas 906, sent after the reconnect, arrives.
            node.OnPlayerNetStateChanged(p, "disconnected");
            Harness.Run(node, () => z.Send(new RemoveObjectEvent { ObjectID = 905 }));
            node.OnPlayerNetStateChanged(p, "connected");
            Harness.Run(node, () => z.Send(new RemoveObjectEvent { ObjectID = 906 }));
            Harness.Frames(node);
            var ids = Harness.Events(gs, p).OfType<RemoveObjectEvent>().Select(e => e.ObjectID).ToList();
            Assert.DoesNotContain(905u, ids);
            Assert.Contains(906u, ids);
        }
    }
}
