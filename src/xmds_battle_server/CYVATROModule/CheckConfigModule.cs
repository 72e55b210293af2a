/*
 * Checks that launched spells configured on skills can cover each skill's attack range, and writes
 * an error to the shared static logger for each skill whose spell is missing or falls short.
 * CheckActiveSkillAttackRange goes through every skill's action key frames and passes the
 * qualifying spells of launch-body skills to CheckSpellRange. CheckSpellRange recurses into spells
 * launched from a spell's own key frames. Callers get no result; findings only appear in the log.
 */
using System.Collections.Generic;
using System.Web;
using CommonAI.Zone;
using CommonLang;
using CommonLang.Log;

namespace xmds_battle_server.CYVATROModule
{
    class CheckConfigModule
    {
        public static Logger log = LoggerFactory.GetDefLogger();

        public static void CheckActiveSkillAttackRange(CommonAI.Zone.ZoneEditor.EditorTemplates Templates)
        {
            var tSkill = Templates.Templates.getAllSkillData();
            foreach(var skillItem in tSkill.getValueList())
            {
                var lstActions = skillItem.ActionQueue;
                foreach(var aItem in lstActions)
                {
                    // Actions that jump to the target are skipped whole, so none of their key
                    // frames are checked.
                    if(aItem.IsJumpToTarget)
                    {
                        continue;
                    }
                    foreach (var frameItem in aItem.KeyFrames)
                    {
                        // A frame is ignored if it has no spell, a spell ID of zero or less, a
                        // Move, or a spell placed at a target position.
                        if (frameItem.Spell == null || frameItem.Spell.SpellID <= 0 || frameItem.Move != null ||
                            (frameItem.Spell.PType == LaunchSpell.PosType.POS_TYPE_TARGET_POS || frameItem.Spell.PType == LaunchSpell.PosType.POS_TYPE_TARGET_POS_V2))
                        {
                            continue;
                        }

                        var sTemplate = Templates.Templates.getSpell(frameItem.Spell.SpellID);
                        // The missing-spell check comes before the launch-body test, so a missing
                        // spell is logged for every kind of skill.
                        if(sTemplate == null)
                        {
                            log.Error("技能：" + skillItem.ID + "-" + skillItem.Name + ", 配置了不存在的法术：" + frameItem.Spell.SpellID);
                            continue;
                        }
                        if (!skillItem.IsLaunchBody)
                        {
                            continue;
                        }

                        //发射体类技能的检查
                        CheckSpellRange(Templates, skillItem, sTemplate);
                    }
                }
            }
        }

        /// <summary>
        /// Returns false only when a spell fails its own range test; a child's false just updates
        /// baseID for the later sibling frames.
        /// </summary>
        private static bool CheckSpellRange(CommonAI.Zone.ZoneEditor.EditorTemplates Templates, SkillTemplate skillItem, SpellTemplate spellData, int baseID = 0, HashSet<int> launchers = null)
        {
            //如果本法术的体型包含了子弹的碰撞判定, 那么就不走正常判定
            if (spellData.HitIntervalKeyFrame == null && spellData.HitOnExplosionKeyFrame == null)
            {
                bool bOk = true;
                // Spells on the launch path down to this one; a child already on it is not followed
                // again, so spells that launch themselves or each other end the recursion.
                launchers = launchers ?? new HashSet<int>();
                // The ID is added here and removed after the loop, so only the current chain of
                // launchers is blocked and sibling branches can still visit the same spell.
                launchers.Add(spellData.ID);
                foreach (var frameItem in spellData.KeyFrames)
                {
                    if (frameItem.Attack != null)
                    {
                        bOk = false;
                    }
                    if (frameItem.Spell == null || frameItem.Spell.SpellID <= 0)
                    {
                        continue;
                    }
                    if (baseID == frameItem.Spell.SpellID || launchers.Contains(frameItem.Spell.SpellID))
                    {
                        continue;
                    }

                    var child = Templates.Templates.getSpell(frameItem.Spell.SpellID);
                    if (child == null)
                    {
                        log.Error("技能：" + skillItem.ID + "-" + skillItem.Name + ", 配置了不存在的法术：" + frameItem.Spell.SpellID);
                        continue;
                    }
                    if (!CheckSpellRange(Templates, skillItem, child, baseID, launchers))
                    {
                        // Later sibling frames with this same spell ID are then skipped, and the
                        // ID is passed down to their recursion.
                        baseID = frameItem.Spell.SpellID;
                    }
                }
                launchers.Remove(spellData.ID);

                // With no Attack key frame, the spell is treated as doing no hitting itself, so
                // its own range test is skipped.
                if (bOk)
                {
                    return true;
                }
            }

            if (spellData.MType == SpellTemplate.MotionType.MOTION_TYPE_PARABOLA ||
                spellData.MType == SpellTemplate.MotionType.MOTION_TYPE_TRACK ||
                spellData.MType == SpellTemplate.MotionType.MOTION_TYPE_JL_TRACK ||
                spellData.MType == SpellTemplate.MotionType.MOTION_TYPE_SEEKER)
            {
                // Reach is the speed sum times lifetime in seconds plus body size; for example (0
                // + 10) * 500 * 0.001 + 1 = 6, which fails an AttackRange of 8.
                if ((spellData.MSpeedAdd + spellData.MSpeedSEC) * spellData.LifeTimeMS * 0.001f + spellData.BodySize < skillItem.AttackRange)
                {
                    log.Error("A技能：" + skillItem.ID + "-" + skillItem.Name + ", 的法术：" + spellData.ID + "， 范围异常！");
                    return false;
                }
            }
            else
            if (spellData.MType == SpellTemplate.MotionType.MOTION_TYPE_LINE ||
                spellData.MType == SpellTemplate.MotionType.MOTION_TYPE_STRAIGHT ||
                spellData.MType == SpellTemplate.MotionType.MOTION_TYPE_NO_TRACK_LINE)
            {
                //按直线推进(不处于射击中)的子弹不会追踪
                if (spellData.BodySize < skillItem.AttackRange)
                {
                    // For these motion types, only the body size is compared with the attack
                    // range.
                    log.Error("B技能：" + skillItem.ID + "-" + skillItem.Name + ", 的法术：" + spellData.ID + "， 范围异常！");
                    return false;
                }
            }

            // Other motion types are not range-checked and pass.
            return true;
        }
    }
}
