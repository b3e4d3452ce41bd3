// The start: loads the plug-in as BepInEx would, spawns the local player and plays the game loop from commands.
using Endurance;
using Endurance.Utils;

// The plug-in is set up before any player exists, as the loader would do at start.
Plugin plugin = new();
plugin.Awake();
Player player = new();
player.Awake();
// Only the local player publishes its skill factor, and the printed factor depends on it.
Player.m_localPlayer = player;
// Max stamina goes through SetMaxStamina so that the plug-in's scaling applies; stamina then
// starts full.
player.SetMaxStamina(50f, false);
player.m_stamina = player.m_maxStamina;
// Reads commands until input ends or a line reads quit. A blank line splits into no words and gets
// the usage text.
while (Console.ReadLine()?.Split(' ', StringSplitOptions.RemoveEmptyEntries) is { } words && words is not ["quit"])
{
    switch (words)
    {
        case ["use", string n] when float.TryParse(n, out float v): player.UseStamina(v); break;
        case ["tick", string n] when float.TryParse(n, out float seconds):
            player.SetMaxStamina(50f, false);
            player.UpdateStats(seconds);
            player.Update();
            break;
        case ["raise", string n] when int.TryParse(n, out int factor): player.m_nview.InvokeRPC("Endurance IncreaseSkill", factor); break;
        case ["die"]: player.GetSkills().OnDeath(); break;
        default:
            Console.WriteLine("usage: use N | tick S | raise N | die | quit");
            // Skips the status line after a command that was not understood.
            continue;
    }
    Skills.Skill skill = player.GetSkills().GetSkill(Skill.fromName("Endurance"));
    Console.WriteLine($"level {skill.m_level}, accumulator {skill.m_accumulator}, stamina {player.m_stamina}/{player.m_maxStamina}, regen {player.m_staminaRegen}, " +
        $"Endurance Skill Factor {player.m_nview.GetZDO().GetFloat("Endurance Skill Factor")}");
}
// Runs the plug-in's OnDestroy, which saves the config and removes its patches.
UnityEngine.Object.Destroy(plugin);
