using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Endurance.Utils;

/// <summary>
/// A custom skill, with its icon from the embedded resource of that name. The game finds its definition through the
/// patches below, which also apply its gain factor and its loss on death.
/// </summary>
[HarmonyPatch]
public class Skill
{
    private static readonly Dictionary<Skills.SkillType, Skill> skills = new();

    private readonly Skills.SkillDef skillDef = new();
    public readonly LocalizedText Description;
    public bool Configurable = true;
    // Multiplies every raise of the skill.
    public float SkillGainFactor = 1f;
    // The percent of its level lost on death, in place of the game's own loss.
    public int SkillLoss;

    public Skill(string englishName, string icon)
    {
        using MemoryStream data = new();
        Assembly.GetExecutingAssembly().GetManifestResourceStream(icon).CopyTo(data);
        Texture2D texture = new(0, 0);
        texture.LoadImage(data.ToArray());
        skillDef.m_icon = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        skillDef.m_skill = fromName(englishName);
        skills[skillDef.m_skill] = this;
        Description = new LocalizedText(skillDef);
    }

    public static Skills.SkillType fromName(string englishName) => (Skills.SkillType)Math.Abs(englishName.GetStableHashCode());

    public class LocalizedText(Skills.SkillDef skillDef)
    {
        public void English(string text) => skillDef.m_description = text;
    }

    [HarmonyPostfix, HarmonyPatch(typeof(Skills), nameof(Skills.GetSkillDef))]
    private static void GetSkillDef_Postfix(Skills.SkillType type, ref Skills.SkillDef __result) => __result ??= skills.GetValueOrDefault(type)?.skillDef;

    [HarmonyPrefix, HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
    private static void RaiseSkill_Prefix(Skills.SkillType skillType, ref float factor) => factor *= skills.GetValueOrDefault(skillType)?.SkillGainFactor ?? 1f;

    // The game lowers the other skills, then the custom ones lose their own share.
    [HarmonyPrefix, HarmonyPatch(typeof(Skills), nameof(Skills.LowerAllSkills))]
    private static void LowerAllSkills_Prefix(Skills __instance, out Dictionary<Skills.SkillType, Skills.Skill> __state)
    {
        __state = __instance.m_skillData;
        __instance.m_skillData = __state.Where(pair => !skills.ContainsKey(pair.Key)).ToDictionary();
    }

    [HarmonyPostfix, HarmonyPatch(typeof(Skills), nameof(Skills.LowerAllSkills))]
    private static void LowerAllSkills_Postfix(Skills __instance, Dictionary<Skills.SkillType, Skills.Skill> __state)
    {
        __instance.m_skillData = __state;
        foreach ((Skills.SkillType type, Skills.Skill skill) in __state)
            if (skills.TryGetValue(type, out Skill custom)) skill.m_level -= skill.m_level * custom.SkillLoss / 100f;
    }
}

public static class SkillExtensions
{
    public static void RaiseSkill(this Player player, string name, float value = 1f) => player.RaiseSkill(Skill.fromName(name), value);

    public static float GetSkillFactor(this Player player, string name) => player.GetSkillFactor(Skill.fromName(name));
}
