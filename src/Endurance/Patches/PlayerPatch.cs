/*
 * Harmony patches on Player tie a custom "Endurance" skill to stamina. Stamina spent is summed in
 * a float on the player's ZDO, and once that sum passes the configured threshold the skill is
 * raised and the sum resets to zero. The skill factor adds to maximum stamina and sets the
 * regeneration rate. Each frame the local player writes its current factor into its own ZDO, and
 * an RPC registered at Awake lets a peer raise this player's skill by an integer factor.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Endurance.Utils;
using HarmonyLib;
using UnityEngine;


namespace Endurance.Patches;

[SuppressMessage("ReSharper", "UnusedMember.Global")]
[HarmonyPatch]
public class PlayerPatch
{
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), nameof(Player.Awake))]
    private static void Awake_Postfix(Player __instance)
    {
        __instance.m_nview.Register<int>("Endurance IncreaseSkill", (_, factor) =>
        {
            __instance.RaiseSkill("Endurance", factor);
        });
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    private static void Update_Postfix(ref Player __instance)
    {
        // Only the local player's instance writes, so each client publishes just its own factor.
        if (__instance != Player.m_localPlayer)
        {
            return;
        }
        __instance.m_nview.GetZDO().Set("Endurance Skill Factor", __instance.GetSkillFactor(Skill.fromName("Endurance")));
    }

    [HarmonyPatch(typeof(Player), nameof(Player.RPC_UseStamina))]
    [HarmonyPrefix]
    public static void RpcUseStamina_Prefix(Player __instance, float v, ZNetView ___m_nview)
    {
        var currentThreshold = ___m_nview.GetZDO().GetFloat("endurance_stamina_threshold");
        currentThreshold += v;
        
        // The sum must strictly exceed the threshold; an equal value keeps accumulating.
        if (currentThreshold > Plugin._staminaThreshold.Value)
        {
            // The gain scales with the sum rather than the threshold: with a threshold of 20, a
            // sum of 22 and max stamina 100, the skill is raised by 0.22.
            var percentage = currentThreshold / __instance.GetMaxStamina();
            __instance.RaiseSkill(Skill.fromName("Endurance"), percentage);
            ___m_nview.GetZDO().Set("endurance_stamina_threshold", 0f);
        }
        else
        {
            ___m_nview.GetZDO().Set("endurance_stamina_threshold", currentThreshold);
        }
    }
    
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), nameof(Player.SetMaxStamina))]
    public static void SetMaxStamina_Prefix(Player __instance, ref float stamina)
    {
        float skillLevel = __instance.GetSkillFactor("Endurance");
        // Running as a prefix, this enlarges the argument before the original stores it; the bonus
        // rounds up, so factor 50 and skill 0.25 give 12.5, then 13.
        stamina += (float)Math.Ceiling(Plugin._staminaFactor.Value * skillLevel);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UpdateStats), typeof(float))]
    [HarmonyPrefix]
    public static void UpdateStats_Prefix(Player __instance, ref float ___m_staminaRegen)
    {
        float skillLevel = __instance.GetSkillFactor("Endurance");
        // The field is overwritten on every call from a fixed base of 5, so with a config factor
        // of 10 and skill 0.5 regeneration is 10.
        ___m_staminaRegen = 5f + Plugin._staminaRegenFactor.Value * skillLevel;
    }

}
