/*
 * Checks what the server node's startup left behind: the start log, node config values, the
 * template factory, the codec dump, loaded templates, anti-cheat settings and notify message
 * types. A second test writes a small template set to a temp folder, loads it, and checks that the
 * skill attack-range check logs one error per bad case and none for the stock startup data.
 */
using System;
using System.IO;
using System.Linq;
using CommonAI.Zone;
using CommonAI.Zone.ZoneEditor;
using CommonLang;
using xmds_battle_server.CYVATROModule;
using XmdsCommonServer.Plugin;
using XmdsServerNode.CheatingDeath;
using XmdsServerNode.Node;
using XmdsServerNode.Node.R2bNotify;
using Xunit;

namespace XmdsServerNode.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartLoadsConfigCodecTemplatesAntiCheatAndNotifyTypes()
        {
            var startup = Path.Combine(AppContext.BaseDirectory, "startup");
            // Lines starting with "#" are skipped as comments; every other line, blank ones too,
            // must appear in the start log indented by two spaces.
            foreach (var line in File.ReadAllLines(Path.Combine(startup, "zone_server_config.properties")).Where(l => !l.StartsWith("#")))
            {
                Assert.Contains("  " + line, Harness.StartLog);
            }
            var cfg = ZoneNodeManager.NodeConfig;
            // Boxed values are compared with Equals, so types must match as well as numbers: 12f
            // passes for the in range, while an int 12 would not.
            Assert.Equal(new object[] { 512, 4096, false, 12f, 16f, 40 }, new object[] { cfg.SYSTEM_WORK_THREAD_COUNT, cfg.SYSTEM_MAX_HEAP_SIZE_MB,
                cfg.GAME_DATA_DEFAULT_LOAD_FROM_BIN, cfg.CLIENT_SYNC_OBJECT_IN_RANGE, cfg.CLIENT_SYNC_OBJECT_OUT_RANGE, cfg.GAME_UPDATE_INTERVAL_MS });
            Assert.Equal(Harness.DataRoot, cfg.GAME_DATA_ROOT_PATH);
            // The update interval is also expected in XmdsConstConfig, not only in the node
            // config.
            Assert.Equal(40, XmdsConstConfig.GAME_UPDATE_INTERVAL_MS);
            Assert.IsType<ZoneNodeServerFactory>(TemplateManager.Factory);
            var codec = File.ReadAllText(Path.Combine(startup, "codec.txt"));
            // The codec dump holds "id : full type name" lines, and the id must match what the
            // live message factory assigns to PackEvent.
            Assert.Contains(ZoneNodeManager.MessageFactory.GetTypeID(typeof(PackEvent)) + " : " + typeof(PackEvent).FullName, codec);
            Assert.Equal("Fire Ball", ZoneNodeManager.Templates.Templates.getSpell(2).Name);
            Assert.Equal(10000, CheatingDeathConfig.CHEATER_LOCK_TIME_MS);
            Assert.IsType<QuestAcceptedR2B>(R2bNotifyManager.GetR2bNotifyMessage("QuestAcceptedR2B"));

            // A missing anti-cheat file keeps the settings as they are.
            CheatingDeathManager.Init(Properties.LoadFromResource(Path.Combine(startup, "missing.properties"), "="));
            Assert.Equal(10000, CheatingDeathConfig.CHEATER_LOCK_TIME_MS);
        }

        [Fact]
        public void RangeCheckLogsEachBadSkillAndNothingOnGoodData()
        {
            // The stock startup data must pass the range check, so no "[ERROR]" line may be in the
            // start log.
            Assert.DoesNotContain("[ERROR]", Harness.StartLog);
            var root = Directory.CreateTempSubdirectory().FullName;
            // Ghost names a spell that is not defined; Arrow and Spear launch spells 5 and 6 with
            // range 20; Leap jumps to target with a missing spell; Echo launches 12, which
            // launches itself, a missing 97 and 13, which launches 12 back.
            File.WriteAllText(Path.Combine(root, "templates.json"), @"{ ""Skills"": [
                { ""ID"": 7, ""Name"": ""Ghost"", ""ActionQueue"": [ { ""KeyFrames"": [ { ""Spell"": { ""SpellID"": 99 } } ] } ] },
                { ""ID"": 8, ""Name"": ""Arrow"", ""IsLaunchBody"": true, ""AttackRange"": 20, ""ActionQueue"": [ { ""KeyFrames"": [ { ""Spell"": { ""SpellID"": 5 } } ] } ] },
                { ""ID"": 9, ""Name"": ""Spear"", ""IsLaunchBody"": true, ""AttackRange"": 20, ""ActionQueue"": [ { ""KeyFrames"": [ { ""Spell"": { ""SpellID"": 6 } } ] } ] },
                { ""ID"": 10, ""Name"": ""Leap"", ""ActionQueue"": [ { ""IsJumpToTarget"": true, ""KeyFrames"": [ { ""Spell"": { ""SpellID"": 98 } } ] } ] },
                { ""ID"": 11, ""Name"": ""Echo"", ""IsLaunchBody"": true, ""AttackRange"": 20, ""ActionQueue"": [ { ""KeyFrames"": [ { ""Spell"": { ""SpellID"": 12 } } ] } ] } ],
              ""Spells"": [
                { ""ID"": 5, ""MType"": ""MOTION_TYPE_TRACK"", ""MSpeedSEC"": 8, ""MSpeedAdd"": 2, ""LifeTimeMS"": 1500, ""BodySize"": 1, ""KeyFrames"": [ { ""Attack"": {} } ] },
                { ""ID"": 6, ""MType"": ""MOTION_TYPE_LINE"", ""BodySize"": 1, ""KeyFrames"": [ { ""Attack"": {} } ] },
                { ""ID"": 12, ""MType"": ""MOTION_TYPE_LINE"", ""BodySize"": 30, ""KeyFrames"": [ { ""Spell"": { ""SpellID"": 12 } }, { ""Spell"": { ""SpellID"": 97 } }, { ""Spell"": { ""SpellID"": 13 } } ] },
                { ""ID"": 13, ""MType"": ""MOTION_TYPE_LINE"", ""BodySize"": 1, ""KeyFrames"": [ { ""Attack"": {} }, { ""Spell"": { ""SpellID"": 12 } } ] } ] }");
            var templates = new EditorTemplates(root, ZoneNodeManager.MessageFactory, false);
            templates.LoadAllTemplates(false, false);

            // Only log lines of this call that start with "[ERROR]" are kept, in the order they
            // were logged.
            var errors = Harness.Capture(() => CheckConfigModule.CheckActiveSkillAttackRange(templates))
                .Split('\n').Where(l => l.StartsWith("[ERROR]")).ToList();

            // Five means Ghost, Arrow, Spear and two for Echo; Leap's jump action adds none, and
            // the loops 12 to 12 and 13 to 12 add none.
            Assert.Equal(5, errors.Count);
            Assert.EndsWith("7-Ghost, 配置了不存在的法术：99", errors[0]);
            Assert.Contains("A技能：8-Arrow, 的法术：5", errors[1]);
            Assert.Contains("B技能：9-Spear, 的法术：6", errors[2]);
            // Launched spells that are missing or launch each other are logged, not followed forever.
            Assert.EndsWith("11-Echo, 配置了不存在的法术：97", errors[3]);
            // Spell 13 is reached through 12 and is reported against the skill that launched the
            // chain, Echo.
            Assert.Contains("B技能：11-Echo, 的法术：13", errors[4]);
        }
    }
}
