using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using BepInEx;
using BepInEx.Configuration;
using Endurance;
using Endurance.Utils;
using HarmonyLib;
using ServerSync;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

// The one Plugin the tests share, loaded as the example loads it, with its config in a fresh folder.
static class Game
{
	public static readonly string ConfigFile = (Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName) + "/seltetor.Endurance.cfg";
	public static readonly Plugin Plugin = new();
	public static readonly ConfigSync Sync = (ConfigSync)Traverse.Create<Plugin>().Field("_configSync").GetValue();

	static Game() => Plugin.Awake();

	public static Skills.Skill Endurance(this Player player) => player.GetSkills().GetSkill(Skill.fromName("Endurance"));

	public static void WaitFor(Func<bool> condition) => Assert.True(SpinWait.SpinUntil(condition, 10000));

	// Writes the edit until it is applied: the watcher may miss a write, and a save of the plug-in's may undo it.
	public static void EditConfig(string from, string to, Func<bool> applied) => WaitFor(() =>
	{
		string text = File.ReadAllText(ConfigFile);
		if (text.Contains(from) || text.Contains(to)) File.WriteAllText(ConfigFile, text.Replace(from, to));
		Thread.Sleep(100);
		return applied();
	});

	public static string Output(Action<StringWriter> action)
	{
		TextWriter console = Console.Out;
		StringWriter output = new();
		Console.SetOut(TextWriter.Synchronized(output));
		action(output);
		Console.SetOut(console);
		return output.ToString();
	}
}

public class PluginTests
{
	private readonly Player player = new();

	public PluginTests()
	{
		player.Awake();
		Player.m_localPlayer = player;
	}

	private static T Entry<T>(string name) => Traverse.Create<Plugin>().Field<ConfigEntry<T>>(name).Value.Value;

	[Fact]
	public void StartWritesTheConfigAndAddsTheSkill()
	{
		string text = "";
		Game.WaitFor(() => (text = File.ReadAllText(Game.ConfigFile)).Contains("Exp Loss Amount"));
		Assert.Contains("## Max stamina factor. [Synced with Server]\n# Default value: 75\nStamina Factor = 75\n", text);
		Assert.Equal(8, text.Split("[Synced with Server]\n# Default value: ").Length);
		Skills.SkillDef def = player.GetSkills().GetSkillDef(Skill.fromName("Endurance"));
		Assert.Equal("Boosts your characters max stamina and stamina regen.", def.m_description);
		Assert.NotNull(def.m_icon);
		Assert.True(Harmony.HasAnyPatches("seltetor.Endurance"));
	}

	[Fact]
	public void StaminaSpentPastTheThresholdRaisesTheSkill()
	{
		player.SetMaxStamina(100f, false);
		player.RPC_UseStamina(0L, 25f);
		Assert.Equal(0f, player.Endurance().m_accumulator);
		player.RPC_UseStamina(0L, 5f);
		Assert.Equal(0.3f, player.Endurance().m_accumulator, 0.0001f);
		Assert.Equal(0f, player.m_nview.GetZDO().GetFloat("endurance_stamina_threshold"));
	}

	[Fact]
	public void MaxStaminaGrowsRoundedUpAndRegenDoesNotCompound()
	{
		player.Endurance().m_level = 25f;
		player.SetMaxStamina(50f, false);
		player.UpdateStats(1f);
		player.UpdateStats(1f);
		Assert.Equal(69f, player.GetMaxStamina());
		Assert.Equal(7.5f, player.m_staminaRegen);
	}

	[Fact]
	public void ExpGainIsShownTruncatedWhileOnAndBelowLevel100()
	{
		player.Endurance().m_level = 2f;
		Assert.Contains("[TopLeft] Level 2 Endurance [1/3.09] (32%)\n", Game.Output(_ => player.RaiseSkill("Endurance")));
		Plugin._displayExpGain.Value = Toggle.Off;
		Assert.DoesNotContain("[TopLeft]", Game.Output(_ => player.RaiseSkill("Endurance")));
		Plugin._displayExpGain.Value = Toggle.On;
		player.Endurance().m_level = 100f;
		Assert.DoesNotContain("[TopLeft]", Game.Output(_ => player.RaiseSkill("Endurance")));
	}

	[Fact]
	public void IncreaseSkillRpcRaisesTheSkill()
	{
		player.m_nview.InvokeRPC("Endurance IncreaseSkill", 1);
		Assert.Equal(1f, player.Endurance().m_level);
	}

	[Fact]
	public void OnlyTheLocalPlayerPublishesItsSkillFactor()
	{
		player.Endurance().m_level = 40f;
		Player other = new();
		other.Awake();
		other.Update();
		player.Update();
		Assert.Equal(-1f, other.m_nview.GetZDO().GetFloat("Endurance Skill Factor", -1f));
		Assert.Equal(0.4f, player.m_nview.GetZDO().GetFloat("Endurance Skill Factor"));
	}

	[Fact]
	public void ExpGainAndLossFollowTheFile()
	{
		player.Endurance().m_level = 10f;
		player.GetSkills().OnDeath();
		Assert.Equal(10f, player.Endurance().m_level);
		Game.EditConfig("Exp Gain Factor = 1\n", "Exp Gain Factor = 2\n", () => Entry<float>("_expGainFactor") == 2f);
		Game.EditConfig("Exp Loss Amount = 0", "Exp Loss Amount = 50", () => Entry<int>("_expLoss") == 50);
		player.RaiseSkill("Endurance", 0.25f);
		player.GetSkills().OnDeath();
		Game.EditConfig("Exp Gain Factor = 2\n", "Exp Gain Factor = 1\n", () => Entry<float>("_expGainFactor") == 1f);
		Game.EditConfig("Exp Loss Amount = 50", "Exp Loss Amount = 0", () => Entry<int>("_expLoss") == 0);
		Assert.Equal(0.5f, player.Endurance().m_accumulator);
		Assert.Equal(5f, player.Endurance().m_level);
	}

	[Fact]
	public void UnreadableFileLogsTwoErrorsAndGoesOn()
	{
		string log = Game.Output(output => Game.EditConfig("Factor = 75", "Factor = x", () => output.ToString().Contains("format!")));
		Game.EditConfig("Factor = x", "Factor = 75", () => !File.ReadAllText(Game.ConfigFile).Contains("= x"));
		Assert.Contains("[Error:Endurance] There was an issue loading your seltetor.Endurance.cfg\n[Error:Endurance] Please check your config entries for spelling and format!", log);
	}

	[Fact]
	public void QuitSavesTheConfigAndRemovesThePatches()
	{
		File.Delete(Game.ConfigFile);
		UnityEngine.Object.Destroy(Game.Plugin);
		Assert.False(Harmony.HasAnyPatches("seltetor.Endurance"));
		new Harmony("seltetor.Endurance").PatchAll(typeof(Plugin).Assembly);
		Assert.Contains("Stamina Factor = 75", File.ReadAllText(Game.ConfigFile));
	}
}

// The shared Plugin is the client of the example, started as a server in a folder of its own.
public class ServerSyncTests : IDisposable
{
	private readonly ConfigSync sync = Game.Sync;
	private readonly string folder = Directory.CreateTempSubdirectory().FullName;
	private string ServerConfig => folder + "/BepInEx/config/seltetor.Endurance.cfg";
	private Process server;

	private void Connect(string config)
	{
		Directory.CreateDirectory(folder + "/BepInEx/config");
		File.WriteAllText(ServerConfig, config);
		TcpListener probe = new(IPAddress.Loopback, 0);
		probe.Start();
		int port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		server = Process.Start(new ProcessStartInfo("dotnet", $"{AppContext.BaseDirectory}example.dll server {port}") { WorkingDirectory = folder, RedirectStandardInput = true });
		Game.WaitFor(() => new Func<bool>(() =>
		{
			try
			{
				return new ZNet(false, port) != null;
			}
			catch (SocketException)
			{
				return false;
			}
		})());
	}

	public void Dispose()
	{
		server?.Kill();
		Game.WaitFor(() => sync.IsSourceOfTruth);
	}

	[Fact]
	public void ClientTakesTheSyncedValuesAndKeepsTheUnsyncedOnes()
	{
		sync.AddConfigEntry(Plugin._staminaRegenFactor).SynchronizedConfig = false;
		Connect("[2- General]\nStamina Factor = 100\nStaminaRegen Factor = 1\n");
		Game.WaitFor(() => !sync.IsSourceOfTruth);
		sync.AddConfigEntry(Plugin._staminaRegenFactor).SynchronizedConfig = true;
		Assert.Equal(100f, Plugin._staminaFactor.Value);
		Assert.Equal(10f, Plugin._staminaRegenFactor.Value);
	}

	[Fact]
	public void ClientEditIsHeldBackWhileLockedAndTakenWhileUnlocked()
	{
		Connect("[2- General]\nStamina Factor = 100\nStamina Threshold = 50\n");
		SyncedConfigEntry<float> entry = sync.AddConfigEntry(Plugin._staminaFactor);
		ConfigurationManagerAttributes attributes = entry.BaseConfig.Description.Tags.OfType<ConfigurationManagerAttributes>().Single();
		Game.WaitFor(() => attributes.ReadOnly == true);
		Game.EditConfig("Factor = 75", "Factor = 80", () => entry.LocalBaseValue is 80f);
		Assert.Equal(100f, entry.Value);
		File.WriteAllText(ServerConfig, File.ReadAllText(ServerConfig).Replace("Configuration = On", "Configuration = Off"));
		Game.WaitFor(() => attributes.ReadOnly == false);
		Game.EditConfig("Factor = 80", "Factor = 90", () => entry.Value == 90f);
		Assert.Contains("Stamina Threshold = 25", File.ReadAllText(Game.ConfigFile));
		Dispose();
		Game.EditConfig("Factor = 90", "Factor = 75", () => entry.Value == 75f);
	}

	[Fact]
	public void AnotherVersionIsTurnedAway()
	{
		sync.MinimumRequiredVersion = "9.0";
		string log = Game.Output(_ =>
		{
			Connect("");
			Game.WaitFor(() => ZNet.instance.GetPeers().Count == 0);
		});
		sync.MinimumRequiredVersion = Plugin.modVersion;
		Assert.Contains("Endurance: the peer has version 1.0.2 and needs 1.0.2; this side has 1.0.2 and needs 9.0.", log);
	}

	[Fact]
	public void OwnValuesReturnWhenTheConnectionEnds()
	{
		Connect("[2- General]\nStamina Factor = 100\n");
		Game.WaitFor(() => !sync.IsSourceOfTruth);
		server.Kill();
		Game.WaitFor(() => sync.IsSourceOfTruth);
		Assert.Equal(75f, Plugin._staminaFactor.Value);
		Assert.Null(sync.AddConfigEntry(Plugin._staminaFactor).LocalBaseValue);
	}
}
