/*
 * After any skill raise, and only with the display toggle on, the Endurance skill's progress is
 * shown top-left with its level, accumulator, next requirement and percentage; nothing is shown at
 * level 100 or above.
 */
using System;
using Endurance.Utils;
using HarmonyLib;

namespace Endurance.Patches;

[HarmonyPatch]
public class SkillsPatch
{
    [HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
    [HarmonyPostfix]
    private static void RaiseSkill_Postfix(Skills __instance, Skills.SkillType skillType, float factor = 1f)
    {
        if (Plugin._displayExpGain.Value != Toggle.On) return;
        
        // The key is the absolute stable hash of the name; a missing entry leaves skill null, and
        // the null-conditional check below then returns.
        __instance.m_player.GetSkills().m_skillData.TryGetValue((Skills.SkillType)Math.Abs("Endurance".GetStableHashCode()), out var skill);
        
        if (skillType != skill?.m_info.m_skill) return;

        try
        {
            if (skill.m_level >= 100f) return;

            // The accumulator is shown as a percent of the requirement: 3 of 12 gives 3 / 0.12 =
            // 25.
            float percentage = skill.m_accumulator / (skill.GetNextLevelRequirement() / 100f);
            __instance.m_player.Message(MessageHud.MessageType.TopLeft, string.Format(
                "Level {0} Endurance [{1}/{2}] ({3}%)",
                skill.m_level.Truncate(0), skill.m_accumulator.Truncate(2),
                skill.GetNextLevelRequirement().Truncate(2), percentage.Truncate(0)), 0,
                skill.m_info.m_icon);
        }
        catch{}
    }
}
