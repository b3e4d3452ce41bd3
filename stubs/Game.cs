// Stand-in for the game: the player, its skills and its network view. The methods the plug-in patches are not inlined.
using System.Runtime.CompilerServices;
using UnityEngine;
using static System.Runtime.CompilerServices.MethodImplOptions;

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public ZNetView m_nview;
    public Skills m_skills;
    public float m_stamina, m_maxStamina, m_staminaRegen = 5f;

    [MethodImpl(NoInlining)]
    public void Awake()
    {
        m_nview = new ZNetView();
        m_skills = new Skills { m_player = this };
    }

    [MethodImpl(NoInlining)] public void Update() { }
    public void UseStamina(float v) => RPC_UseStamina(0L, v);
    [MethodImpl(NoInlining)] public void RPC_UseStamina(long sender, float v) => m_stamina = Math.Max(0f, m_stamina - v);

    [MethodImpl(NoInlining)]
    public void SetMaxStamina(float stamina, bool flashBar)
    {
        m_maxStamina = stamina;
        m_stamina = Math.Min(m_stamina, stamina);
    }

    public float GetMaxStamina() => m_maxStamina;
    /// <summary>
    /// Stamina comes back at m_staminaRegen per second with no delay; the game also waits after
    /// stamina is used and applies modifiers.
    /// </summary>
    [MethodImpl(NoInlining)] public void UpdateStats(float dt) => m_stamina = Math.Min(m_maxStamina, m_stamina + m_staminaRegen * dt);
    public Skills GetSkills() => m_skills;
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);
    public float GetSkillFactor(Skills.SkillType skill) => m_skills.GetSkillFactor(skill);
    /// <summary>
    /// Prints to the console; the game shows the message on the HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) => Console.WriteLine($"[{type}] {msg}");
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None }

    public class SkillDef
    {
        public SkillType m_skill;
        public Sprite m_icon;
        public string m_description;
        public float m_increseStep = 1f;
    }

    public class Skill(SkillDef info)
    {
        public SkillDef m_info = info;
        public float m_level, m_accumulator;

        public void Raise(float factor)
        {
            if (m_level >= 100f) return;
            m_accumulator += m_info.m_increseStep * factor;
            if (m_accumulator < GetNextLevelRequirement()) return;
            m_level++;
            m_accumulator = 0f;
        }

        public float GetNextLevelRequirement() => MathF.Pow(m_level + 1f, 1.5f) * 0.5f + 0.5f;
    }

    public Player m_player;
    public Dictionary<SkillType, Skill> m_skillData = new();
    public List<SkillDef> m_skills = new();

    [MethodImpl(NoInlining)] public SkillDef GetSkillDef(SkillType type) => m_skills.Find(def => def.m_skill == type);
    public Skill GetSkill(SkillType skillType) => m_skillData.TryGetValue(skillType, out Skill skill) ? skill : m_skillData[skillType] = new Skill(GetSkillDef(skillType));
    [MethodImpl(NoInlining)] public void RaiseSkill(SkillType skillType, float factor = 1f) => GetSkill(skillType).Raise(factor);
    public float GetSkillFactor(SkillType skillType) => GetSkill(skillType).m_level / 100f;
    public void OnDeath() => LowerAllSkills(0.05f);

    [MethodImpl(NoInlining)]
    public void LowerAllSkills(float factor)
    {
        foreach (Skill skill in m_skillData.Values)
        {
            skill.m_level -= skill.m_level * factor;
            skill.m_accumulator = 0f;
        }
    }
}

public class ZNetView
{
    private readonly Dictionary<string, Delegate> m_functions = new();
    private readonly ZDO m_zdo = new();

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    /// <summary>
    /// Calls the handler at once with sender 0 and only the first parameter, and a name that was
    /// never registered throws. The game routes the call through its RPC system with all
    /// parameters.
    /// </summary>
    public void InvokeRPC(string method, params object[] parameters) => m_functions[method].DynamicInvoke(0L, parameters[0]);
    public ZDO GetZDO() => m_zdo;
}

public class ZDO
{
    private readonly Dictionary<string, float> m_floats = new();

    public void Set(string name, float value) => m_floats[name] = value;
    public float GetFloat(string name, float defaultValue = 0f) => m_floats.GetValueOrDefault(name, defaultValue);
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1 }
}

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        int num1 = 5381, num2 = 5381;
        for (int i = 0; i < str.Length; i += 2)
        {
            num1 = ((num1 << 5) + num1) ^ str[i];
            if (i + 1 < str.Length) num2 = ((num2 << 5) + num2) ^ str[i + 1];
        }
        return num1 + num2 * 1566083941;
    }
}
