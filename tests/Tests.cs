/*
 * Runs the plug-in the way the example does and checks what it does: the config file it writes and
 * reloads, the skill it adds, the stamina scaling, the experience messages, the RPC, the published
 * skill factor and the shutdown. Because one plug-in is shared, tests cannot run in parallel, and
 * tests that change a setting set it back. Config edits go through the file itself and are retried
 * until the plug-in's entries show the new value.
 */
using BepInEx;
using Endurance;
using Endurance.Utils;
using HarmonyLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

// The tests share one Plugin, loaded as the example loads it, with its config in a fresh folder; each gets a fresh
// local player.
public class PluginTests
{
    /// <summary>
    /// Setting Paths.ConfigPath inside this initializer runs it before the plug-in on the next line
    /// is made, so the plug-in's GUID.cfg lands in the new temp folder.
    /// </summary>
    private static readonly string configFile = (Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName) + "/seltetor.Endurance.cfg";
    private static readonly Plugin plugin = new();
    private readonly Player player = new();

    static PluginTests() => plugin.Awake();

    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own player, made local here.
    /// </summary>
    public PluginTests()
    {
        player.Awake();
        Player.m_localPlayer = player;
    }

    /// <summary>
    /// GetSkill creates the entry on first use at level 0, so each test's player starts the skill
    /// fresh.
    /// </summary>
    private Skills.Skill Endurance => player.GetSkills().GetSkill(Skill.fromName("Endurance"));

    /// <summary>
    /// Uses Harmony's Traverse to read the Value of one of Plugin's private static config entries,
    /// looked up by field name.
    /// </summary>
    private static T Entry<T>(string name) => Traverse.Create<Plugin>().Field(name).Property<T>("Value").Value;

    /// <summary>
    /// Polls for up to ten seconds and fails the test if the condition never holds.
    /// </summary>
    private static void WaitFor(Func<bool> condition) => Assert.True(SpinWait.SpinUntil(condition, 10000));

    // Writes the edit until it is applied: the watcher may miss a write, and a save of the plug-in's may undo it.
    private static void EditConfig(string from, string to, Func<bool> applied) => WaitFor(() =>
    {
        string text = File.ReadAllText(configFile);
        // Writes only when either text is present. If the edit already stands, Replace changes
        // nothing, and the write just sets off another reload.
        if (text.Contains(from) || text.Contains(to)) File.WriteAllText(configFile, text.Replace(from, to));
        Thread.Sleep(100);
        return applied();
    });

    private static string Output(Action<StringWriter> action)
    {
        TextWriter console = Console.Out;
        StringWriter output = new();
        // The writer is synchronized because output may come from another thread while the action
        // waits.
        Console.SetOut(TextWriter.Synchronized(output));
        try
        {
            action(output);
        }
        finally
        {
            // Restores the console even when the action throws, so later tests still print
            // normally.
            Console.SetOut(console);
        }
        return output.ToString();
    }

    [Fact]
    public void StartWritesTheConfigAndAddsTheSkill()
    {
        // Splitting on the marker gives eight parts only once seven synced entries have been
        // written.
        WaitFor(() => File.ReadAllText(configFile).Split("[Synced with Server]\n# Default value: ").Length == 8);
        Assert.Contains("## Max stamina factor. [Synced with Server]\n# Default value: 75\nStamina Factor = 75\n", File.ReadAllText(configFile));
        Skills.SkillDef def = player.GetSkills().GetSkillDef(Skill.fromName("Endurance"));
        Assert.Equal("Boosts your characters max stamina and stamina regen.", def.m_description);
        Assert.NotNull(def.m_icon);
        Assert.True(Harmony.HasAnyPatches("seltetor.Endurance"));
    }

    [Fact]
    public void StaminaSpentPastTheThresholdRaisesTheSkill()
    {
        player.SetMaxStamina(100f, false);
        player.UseStamina(20f);
        player.UseStamina(5f);
        Assert.Equal(25f, player.m_nview.GetZDO().GetFloat("endurance_stamina_threshold"));
        Assert.Equal(0f, Endurance.m_accumulator);
        player.UseStamina(5f);
        // Twenty and then 5 leave 25 counted and no gain; the next 5 cross the threshold, add 0.3
        // to the accumulator and reset the count to 0.
        Assert.Equal(0.3f, Endurance.m_accumulator, 0.0001f);
        Assert.Equal(0f, player.m_nview.GetZDO().GetFloat("endurance_stamina_threshold"));
    }

    [Fact]
    public void MaxStaminaGrowsRoundedUpAndRegenDoesNotCompound()
    {
        Endurance.m_level = 25f;
        player.SetMaxStamina(50f, false);
        // At level 25, a base of 50 becomes 69, rounded up.
        Assert.Equal(69f, player.GetMaxStamina());
        player.UpdateStats(1f);
        player.UpdateStats(1f);
        // 7.5 is 5 × 1.5; had the boost compounded, two updates would have raised it further.
        Assert.Equal(7.5f, player.m_staminaRegen);
    }

    [Fact]
    public void ExpGainIsShownTruncatedWhileOnAndBelowLevel100()
    {
        Endurance.m_level = 2f;
        // At level 2 the next level needs 3^1.5 × 0.5 + 0.5 ≈ 3.098, shown truncated as 3.09. One
        // raise brings the accumulator to 1, and 1 / 3.098 ≈ 32%.
        Assert.Contains("[TopLeft] Level 2 Endurance [1/3.09] (32%)\n", Output(_ => player.RaiseSkill("Endurance")));
        Plugin._displayExpGain.Value = Toggle.Off;
        Assert.DoesNotContain("[TopLeft]", Output(_ => player.RaiseSkill("Endurance")));
        // Set back on so that later tests see the default.
        Plugin._displayExpGain.Value = Toggle.On;
        Endurance.m_level = 100f;
        // At level 100, Raise returns at once and no message is shown.
        Assert.DoesNotContain("[TopLeft]", Output(_ => player.RaiseSkill("Endurance")));
    }

    [Fact]
    public void IncreaseSkillRpcRaisesTheSkill()
    {
        player.m_nview.InvokeRPC("Endurance IncreaseSkill", 1);
        // At level 0 the requirement is 1^1.5 × 0.5 + 0.5 = 1, so a gain of 1 is enough for one
        // level.
        Assert.Equal(1f, Endurance.m_level);
    }

    [Fact]
    public void OnlyTheLocalPlayerPublishesItsSkillFactor()
    {
        Endurance.m_level = 40f;
        Player other = new();
        other.Awake();
        other.Update();
        // The other player's update publishes nothing, so the lookup falls back to -1; the local
        // player publishes 40 / 100 = 0.4.
        Assert.Equal(-1f, other.m_nview.GetZDO().GetFloat("Endurance Skill Factor", -1f));
        player.Update();
        Assert.Equal(0.4f, player.m_nview.GetZDO().GetFloat("Endurance Skill Factor"));
    }

    [Fact]
    public void ExpGainAndLossFollowTheFile()
    {
        Endurance.m_level = 10f;
        player.GetSkills().OnDeath();
        // With the default loss of 0, death leaves the custom skill at level 10 instead of the
        // game's 5% cut.
        Assert.Equal(10f, Endurance.m_level);
        // The trailing newline makes the match cover the whole value.
        EditConfig("Exp Gain Factor = 1\n", "Exp Gain Factor = 2\n", () => Entry<float>("_expGainFactor") == 2f);
        EditConfig("Exp Loss Amount = 0", "Exp Loss Amount = 50", () => Entry<int>("_expLoss") == 50);
        player.RaiseSkill("Endurance", 0.25f);
        player.GetSkills().OnDeath();
        EditConfig("Exp Gain Factor = 2\n", "Exp Gain Factor = 1\n", () => Entry<float>("_expGainFactor") == 1f);
        EditConfig("Exp Loss Amount = 50", "Exp Loss Amount = 0", () => Entry<int>("_expLoss") == 0);
        // The factor of 2 turns 0.25 into 0.5. Death keeps the accumulator because the game's loop
        // no longer sees the custom skill.
        Assert.Equal(0.5f, Endurance.m_accumulator);
        // With a loss of 50, level 10 drops by 10 × 50 / 100 to 5.
        Assert.Equal(5f, Endurance.m_level);
    }

    [Fact]
    public void UnreadableFileLogsTwoErrorsAndGoesOn()
    {
        // Text that does not parse as a number makes the reload throw; the plug-in then logs two
        // errors, and the wait ends on the second.
        string log = Output(output => EditConfig("Stamina Factor = 75", "Stamina Factor = lots", () => output.ToString().Contains("format!")));
        EditConfig("Stamina Factor = lots", "Stamina Factor = 75", () => !File.ReadAllText(configFile).Contains("lots"));
        Assert.Contains("[Error:Endurance] There was an issue loading your seltetor.Endurance.cfg\n[Error:Endurance] Please check your config entries for spelling and format!", log);
        // The bad read threw before any value was set, so the entry stayed at 75.
        Assert.Equal(75f, Plugin._staminaFactor.Value);
    }

    [Fact]
    public void QuitSavesTheConfigAndRemovesThePatches()
    {
        // Deleting the file first shows that destroying the plug-in writes it anew.
        File.Delete(configFile);
        UnityEngine.Object.Destroy(plugin);
        Assert.False(Harmony.HasAnyPatches("seltetor.Endurance"));
        // Patching again restores the shared plug-in's patches for tests that run later.
        new Harmony("seltetor.Endurance").PatchAll(typeof(Plugin).Assembly);
        Assert.Contains("Stamina Factor = 75", File.ReadAllText(configFile));
    }
}
