/*
 * Checks what the game server can make the node do to players. This covers passing messages to a
 * unit's XmdsVirtual, reviving a dead player, marking a player ready, adding HP that is shown to a
 * list of players, and telling a player about a picked item. Team lists keep teammates in a
 * player's view at any distance. Drop lists put cloned items around a point and leave the template
 * as it is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Helpers;
using CommonAI.Zone;
using GameServerStandIn;
using XmdsCommon.Message;
using XmdsCommon.Plugin;
using XmdsCommonServer.Message;
using XmdsCommonServer.Plugin;
using XmdsCommonZone.Player.Encoders;
using XmdsServerNode.Node.Interface;
using Xunit;

namespace XmdsServerNode.Tests
{
    public class PlayerActionTests
    {
        [Fact]
        public void GameServerActionsReachThePlayers()
        {
            GameServer gs;
            var node = Harness.Open(out gs);
            var a = Harness.Enter(node, gs, 10, 10);
            var b = Harness.Enter(node, gs, 11, 10);
            var actorA = Harness.Actor(a);
            var actorB = Harness.Actor(b);
            // The string is handed to A's XmdsVirtual, which records it in Received.
            node.ReceiveMsgR2B(a, "red name");
            // HP is set on the zone thread: A is dead at 0 and B has 100.
            Harness.Run(node, () => { actorA.CurrentHP = 0; actorB.CurrentHP = 100; });
            // The save names A as decedent and B as saver. A is dead, so A's virtual sets A's HP
            // to MaxHP, which is 1000 here, as the assertion further down shows.
            node.OnHelpPlayerRebirth(a, b, 3000);
            node.OnPlayerReadyR2B(a);
            // B asks for 2000 HP but is capped at MaxHP: 100 + 2000 becomes 1000, so 900 was
            // added. Each player in the list is told, through UnitHPChangeB2C, about B's id with
            // 900.
            node.OnPlayerAddHPByItem(new List<IPlayer> { a, b }, b, 2000);
            // The third argument shows up as the item's Quality and the fourth as its Qty.
            node.FinishPickItem(a, "potion", 3, 2);
            Harness.Frames(node);

            var received = ((XmdsVirtual)actorA.Virtual).Received;
            Assert.Contains("red name", received);
            var save = Assert.Single(received.OfType<PlayerSaveEventR2B>());
            Assert.Same(actorA, save.Decedent);
            Assert.Same(actorB, save.Saver);
            Assert.Equal(3000, save.SaveTime);
            Assert.Equal(1000, actorA.CurrentHP);
            Assert.True(actorA.IsReady);
            Assert.Equal(1000, actorB.CurrentHP);
            foreach (var p in new[] { a, b })
            {
                Assert.Contains(Harness.Events(gs, p).OfType<UnitHPChangeB2C>(), m => m.ObjectID == actorB.ID && m.Value == 900);
            }
            Assert.Contains(Harness.Events(gs, a).OfType<PlayerGotItemB2C>(), m => m.IconName == "potion" && m.Quality == 3 && m.Qty == 2);
        }

        [Fact]
        public void TeammatesStayInViewAtAnyDistanceUntilLeftOffTheList()
        {
            GameServer gs;
            var node = Harness.Open(out gs);
            var a = Harness.Enter(node, gs, 10, 10);
            // B enters 80 units away from A on each axis.
            var b = Harness.Enter(node, gs, 90, 90);
            var far = Harness.Actor(b).ID;
            var team = new TeamInfoEventR2B { UUIDList = new List<string> { a.PlayerUUID, b.PlayerUUID } };
            // With both UUIDs on A's team list, B's unit is added to A's client and is still not
            // removed two frames later. The list also reaches A's virtual.
            node.OnPlayerReviveTeamInfoEventR2B(a, team);
            Harness.Until(() => Harness.Events(gs, a).OfType<AddUnitEvent>().Any(e => e.ObjectID == far));
            Harness.Frames(node);
            Assert.DoesNotContain(Harness.Events(gs, a).OfType<RemoveObjectEvent>(), e => e.ObjectID == far);
            Assert.Contains(team, ((XmdsVirtual)Harness.Actor(a).Virtual).Received);

            // A list without B takes B out of A's view.
            node.OnPlayerReviveTeamInfoEventR2B(a, new TeamInfoEventR2B { UUIDList = new List<string> { a.PlayerUUID } });
            Harness.Until(() => Harness.Events(gs, a).OfType<RemoveObjectEvent>().Any(e => e.ObjectID == far));
        }

        private static dynamic Drops(int count, int templateId)
        {
            // One drop entry. lifeTime becomes LifeTimeMS, showId becomes FileName, freezeTime
            // becomes GotCoolDownTimeMS, and groupCount, code, bindPlayerId and PlayerUUID go into
            // the item's DropItem data.
            var item = "{\"id\":\"d1\",\"name\":\"Gold\",\"showId\":\"gold_drop\",\"IconName\":\"gold_icon\",\"itemTypeId\":" + templateId
                + ",\"groupCount\":5,\"qColor\":2,\"lifeTime\":30000,\"freezeTime\":500,\"protectTime\":1000,\"distributeType\":1,"
                + "\"showLifeTime\":true,\"code\":\"c1\",\"bindPlayerId\":\"p9\",\"PlayerUUID\":[\"p9\"]}";
            // The entry is repeated count times in a JSON array and decoded into a dynamic list.
            return Json.Decode("[" + string.Join(",", Enumerable.Repeat(item, count)) + "]");
        }

        [Fact]
        public void DropsAppearAroundThePointFromClonesOfTheirTemplate()
        {
            GameServer gs;
            var node = Harness.Open(out gs);
            // One AddDropItem call raises DropItemCount by one, even though it places ten items.
            node.AddDropItem(50, 50, Drops(10, 1));
            Harness.Until(() => node.DropItemCount == 1);
            var items = Harness.Run(node, () => node.Zone.AllObjects.OfType<XmdsDropableInstanceItem>().ToList());
            Assert.Equal(10, items.Count);
            foreach (var item in items)
            {
                // Each item lands less than 5 units from the point on each axis.
                Assert.True(Math.Abs(item.X - 50) < 5 && Math.Abs(item.Y - 50) < 5);
                Assert.Equal(new object[] { 30000, "gold_drop", 500, true }, new object[] { item.Info.LifeTimeMS, item.Info.FileName, item.Info.GotCoolDownTimeMS, item.Info.showLifeTime });
                Assert.Equal(XmdsItemProperties.XmdsItemType.Drop, item.Info.Properties.ItemType);
                var ext = Assert.IsType<DropItem>(item.SyncEvent.Sync.ExtData);
                Assert.Equal(new object[] { "c1", "p9", 5 }, new object[] { ext.code, ext.PlayerUUID.Single(), ext.Qty });
            }
            // The template keeps its own life time, file name and Normal type, which shows that
            // the drops were made from clones changed per item.
            var template = node.DataRoot.Templates.getItem(1);
            Assert.Equal(new object[] { 60000, "gold", XmdsItemProperties.XmdsItemType.Normal }, new object[] { template.LifeTimeMS, template.FileName, template.Properties.ItemType });

            // At the map's corner, an offset off the map puts the item at the point.
            node.AddDropItem(0, 0, Drops(10, 1));
            Harness.Until(() => node.DropItemCount == 2);
            // Every item, including those from the corner drop, has non-negative coordinates.
            Assert.All(Harness.Run(node, () => node.Zone.AllObjects.OfType<XmdsDropableInstanceItem>().ToList()), i => Assert.True(i.X >= 0 && i.Y >= 0));

            // An unknown template id 999 writes the node's log line for the missing template and
            // adds nothing, so DropItemCount stays at 2.
            var log = Harness.Capture(() => { node.AddDropItem(50, 50, Drops(1, 999)); Harness.Frames(node); });
            Assert.Contains("AddDropItem没有对应单位信息:999, c1", log);
            Assert.Equal(2, node.DropItemCount);
        }
    }
}
