/*
 * Tests that drive the plugin through the same host methods as the example, reading what it does
 * from its console log, the generator's frame budget and the interior surfaces' navmesh data. The
 * static constructor redirects the console into one shared writer and loads the plugin twice,
 * first before the game's assembly is loaded and then after it. Each test then changes settings
 * through Config.Bind, plays a level load frame by frame and slices the writer's text with
 * Capture. The tests share one plugin, its patches and that writer, so their order matters, and
 * T11, which destroys the plugin, must run last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using DunGen;
using HarmonyLib;
using Loadstone.V81;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.AI;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

// The plugin's statics and patches are process-wide, as in the game: it is loaded once, and the tests
// run one at a time in the order of their names, the steps that end something for the process last.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCaseOrderer("Loadstone.Tests.ByName", "Loadstone.Tests")]

namespace Loadstone.Tests;

/// <summary>
/// Ordinal order on method names runs T01 to T11 as numbered, since "T09" sorts before "T10" on its
/// second character, '0' before '1'.
/// </summary>
public sealed class ByName : ITestCaseOrderer
{
	public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase => testCases.OrderBy(test => test.TestMethod.Method.Name, StringComparer.Ordinal);
}

public sealed class PluginTests
{
	/// <summary>
	/// Every line the plugin and the engine print lands here for the whole run; Capture slices it
	/// by offset, so it must never be cleared.
	/// </summary>
	private static readonly StringWriter Output = new();
	/// <summary>
	/// The text of the first load, made before the game's assembly was loaded; T01 reads it.
	/// </summary>
	private static readonly string UnboundLog;
	/// <summary>
	/// How many methods were patched after that first load; T01 expects zero.
	/// </summary>
	private static readonly int PatchedWithoutGame;
	private static readonly LoadstonePlugin Plugin;
	/// <summary>
	/// The RoundManager methods that T05 expects a timing line for; their order in the log isn't
	/// checked.
	/// </summary>
	private static readonly string[] Stages = ["GenerateNewFloor", "BakeDunGenNavMesh", "FinishGeneratingLevel", "SpawnOutsideHazards", "SetLevelObjectVariables", "SpawnScrapInLevel", "RefreshEnemiesList"];

	static PluginTests()
	{
		// Set first, so the lines of the first load are already captured.
		Console.SetOut(Output);
		// Without an old folder, ConfigFile finds no file, so every entry starts from the plugin's
		// own defaults, which T01 asserts.
		if (Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);
		// First as a host without the game would: nothing to bind.
		var unbound = Host.LoadPlugin();
		// Everything written so far, which is only the first load's output.
		UnboundLog = Output.ToString();
		PatchedWithoutGame = Harmony.GetAllPatchedMethods().Count();
		// The destroyed instance is dropped from EngineLoop.Behaviours on the next frame, so only
		// the second plugin receives Start and Update.
		UnityEngine.Object.Destroy(unbound);
		// Then as the mod loader does, with the game's assembly loaded first.
		Assembly.Load("Game");
		Plugin = Host.LoadPlugin();
		// EngineLoop sends Start before a behaviour's first Update, so this frame runs both for
		// the plugin before any test starts a load.
		EngineLoop.RunFrame();
	}

	/// <summary>
	/// Takes the writer's length before the action and returns only what was written after it; with
	/// 1200 characters already there, the result starts at index 1200. If the action throws, the
	/// exception passes through and nothing is returned.
	/// </summary>
	private static string Capture(Action action)
	{
		int mark = Output.GetStringBuilder().Length;
		action();
		return Output.ToString()[mark..];
	}

	/// <summary>
	/// Runs at most 10000 frames, so a load that never sets levelLoaded returns instead of hanging.
	/// </summary>
	private static string Play(RoundManager round, Action beforeFrame = null) => Capture(() => { round.GenerateNewFloor(); Host.RunUntilLoaded(round, beforeFrame); });
	/// <summary>
	/// For a key the plugin has already bound, Bind hands back that entry and ignores the default
	/// passed, so only the assignment takes effect; a range on the plugin's entry would clamp it.
	/// </summary>
	private static void Set<T>(string section, string key, T value) => Plugin.Config.Bind(section, key, value, "").Value = value;
	/// <summary>
	/// Patches act on the method itself, so a fresh GameNetworkManager is enough to reach whatever
	/// the plugin attached to the disconnect.
	/// </summary>
	private static void Disconnect() => new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().SetInstanceValuesBackToDefault();
	/// <summary>
	/// A void prefix for T07's foreign owner; the original BuildNavMesh still runs after it.
	/// </summary>
	private static void NoOp() { }

	/// <summary>
	/// Eight players gives a connectedPlayersAmount of 7, and original is the generator's budget
	/// before any load.
	/// </summary>
	private static RoundManager LargeLobbyRound(out DungeonGenerator generator, out float original)
	{
		Set("LargeLobby", "Enabled", true);
		var round = Host.NewRound(8);
		generator = round.dungeonGenerator.Generator;
		original = generator.MaxAsyncFrameMilliseconds;
		return round;
	}

	/// <summary>A frame callback that runs the action once, when the first interior surface has data.</summary>
	private static Action OnFirstSurfaceData(RoundManager round, Action<NavMeshData> action)
	{
		// Captured by the closure, so the action runs once although the callback runs before every
		// frame.
		bool done = false;
		return () => { if (!done && round.fullBakeSurfaces[0].navMeshData) { done = true; action(round.fullBakeSurfaces[0].navMeshData); } };
	}

	[Fact]
	public void T01_LoadBindsTheSettingsAndPatchesTheLoading()
	{
		Assert.Contains("Loadstone-FIX could not bind the game's loading API; optimization disabled", UnboundLog);
		Assert.Equal(0, PatchedWithoutGame);
		Assert.Contains("Loadstone-FIX 0.3.1 loaded", Output.ToString());
		Assert.Contains("Loadstone async interior navmesh installed", Output.ToString());
		// Bind hands back the plugin's own entries, with their defaults.
		Assert.Equal((false, 4f, true, true), (Plugin.Config.Bind("LargeLobby", "Enabled", true, "").Value, Plugin.Config.Bind("LargeLobby", "DungeonFrameMilliseconds", 0f, "").Value,
			Plugin.Config.Bind("Diagnostics", "Enabled", false, "").Value, Plugin.Config.Bind("AsyncInteriorNavmesh", "Enabled", false, "").Value));
		// Both the loading method and the disconnect method must carry a patch owned by the
		// plugin.
		foreach (var method in new[] { AccessTools.Method(typeof(RoundManager), "FinishGeneratingLevel"), AccessTools.Method(typeof(GameNetworkManager), "SetInstanceValuesBackToDefault") })
			Assert.Contains(LoadstonePlugin.Guid, Harmony.GetPatchInfo(method).Owners);
	}

	[Fact]
	public void T02_FirstPictureMaterialErrorGetsItsContextOnceAndNothingWithDiagnosticsOff()
	{
		Set("Diagnostics", "Enabled", false);
		string off = Play(Host.NewRound(3));
		Set("Diagnostics", "Enabled", true);
		// Only the first load with diagnostics on may print the error's context; the second must
		// print none.
		string first = Play(Host.NewRound(3)), second = Play(Host.NewRound(3));
		Assert.Contains("Cannot set picture material", off);
		Assert.DoesNotContain("Loadstone", off);
		Assert.Single(Regex.Matches(first, "first picture-material error context"));
		Assert.Contains("SetLevelObjectVariables", first[first.IndexOf("error context")..]);
		Assert.DoesNotContain("error context", second);
	}

	[Fact]
	public void T03_LargeLobbyBudgetIsRaisedOnlyWhileSixOrMorePlayersGenerate()
	{
		var round = LargeLobbyRound(out var generator, out float original);
		float during = 0;
		// The budget is read right after GenerateNewFloor returns, while asynchronous generation
		// is still under way.
		string log = Capture(() => { round.GenerateNewFloor(); during = generator.MaxAsyncFrameMilliseconds; Host.RunUntilLoaded(round); });
		Assert.Equal((4f, original), (during, generator.MaxAsyncFrameMilliseconds));
		Assert.Contains("Loadstone: 8 players, native dungeon budget 4 ms/frame.", log);
		var five = Host.NewRound(5);
		// Five players is below six, so the budget must stay as it was.
		log = Capture(five.GenerateNewFloor);
		Assert.Equal(original, five.dungeonGenerator.Generator.MaxAsyncFrameMilliseconds);
		Assert.DoesNotContain("native dungeon budget", log);
		// Finishes the load, so no coroutine is left running into the next test.
		Host.RunUntilLoaded(five);
	}

	[Fact]
	public void T04_ThrowingGenerateNewFloorPutsTheBudgetBackAndClosesTheWindow()
	{
		var round = LargeLobbyRound(out var generator, out float original);
		// Throws on the first status change, which Generate raises at once, so the exception
		// leaves GenerateNewFloor.
		generator.OnGenerationStatusChanged += (_, _) => throw new InvalidOperationException("generation failed");
		string log = Capture(() => Assert.Throws<InvalidOperationException>(round.GenerateNewFloor));
		Assert.Contains("native dungeon budget 4 ms/frame", log);
		Assert.Equal(original, generator.MaxAsyncFrameMilliseconds);
		Assert.Contains("Loadstone stage RoundManager.GenerateNewFloor", log);
		Assert.Single(Regex.Matches(log, "Local loading window"));
	}

	[Fact]
	public void T05_EachStageIsTimedAndOneSummaryClosesTheLoad()
	{
		bool slept = false;
		// One frame of 210 ms during the load: Update samples it as a stall.
		string log = Play(Host.NewRound(3), () => { if (!slept) { Thread.Sleep(210); slept = true; } });
		foreach (var stage in Stages) Assert.Matches($"Loadstone stage RoundManager.{stage}: [0-9.]+ ms inclusive; exception=False", log);
		Assert.DoesNotContain("Unity.AI.Navigation", log);
		Assert.Single(Regex.Matches(log, "Local loading window: [0-9.]+ ms; frames >=200 ms: 1; worst sampled frame"));
		// The summary must follow the last stage's timing line.
		Assert.True(log.IndexOf("RefreshEnemiesList") < log.IndexOf("Local loading window"));
		Assert.DoesNotContain("Local loading window", Capture(Disconnect));
	}

	[Fact]
	public void T06_InteriorNavmeshIsReadyBeforeCompletionForSixOrMorePlayers()
	{
		foreach (int players in new[] { 8, 3 })
		{
			var round = Host.NewRound(players);
			bool dataBeforeCompletion = false;
			// Counts only data seen while the generator's status was not yet Complete.
			string log = Play(round, () => dataBeforeCompletion |= round.fullBakeSurfaces[0].navMeshData && round.dungeonGenerator.Generator.Status != GenerationStatus.Complete);
			Assert.Equal(players == 8, dataBeforeCompletion);
			Assert.Equal(players == 8, log.Contains("Loadstone async interior navmesh ready: 2 surfaces"));
			// FinishGeneratingLevel keeps the prepared data: the native bake runs only without preparation.
			Assert.Equal(players != 8, log[(log.IndexOf("navmesh ready") + 1)..].Contains("BakeDunGenNavMesh"));
			Assert.All(round.fullBakeSurfaces, surface => Assert.True(surface.navMeshData && surface.navMeshDataInstance.valid));
		}
	}

	[Fact]
	public void T07_NativeLoadingIsKeptWhenAListenerOrAnotherHarmonyOwnerComesFirst()
	{
		var round = Host.NewRound(8);
		round.dungeonGenerator.Generator.OnGenerationStatusChanged += (_, _) => { };
		string listener = Play(round);
		Assert.Contains("another status listener precedes it; native loading retained", listener);
		Assert.DoesNotContain("navmesh ready", listener);
		Assert.All(round.fullBakeSurfaces, surface => Assert.True(surface.navMeshData));
		var foreign = new Harmony("tests.foreign");
		foreign.Patch(AccessTools.Method(typeof(NavMeshSurface), nameof(NavMeshSurface.BuildNavMesh)), prefix: new HarmonyMethod(typeof(PluginTests), nameof(NoOp)));
		try
		{
			string patched = Play(Host.NewRound(8));
			Assert.DoesNotContain("navmesh ready", patched);
			Assert.DoesNotContain("skipped", patched);
		}
		finally { foreign.UnpatchSelf(); }
	}

	[Fact]
	public void T08_ClearingTheGeneratorDuringPreparationDestroysThePartialData()
	{
		var round = Host.NewRound(8);
		var surface = round.fullBakeSurfaces[0];
		bool clearedAway = false;
		string log = Play(round, OnFirstSurfaceData(round, partial =>
		{
			round.dungeonGenerator.Generator.Clear(false);
			// Both the surface's reference and the partial data itself must be gone after the
			// clear.
			clearedAway = surface.navMeshData == null && !partial;
		}));
		Assert.True(clearedAway);
		Assert.DoesNotContain("navmesh ready", log);
		// The native bake at completion still gives the surface registered data.
		Assert.True(surface.navMeshData && surface.navMeshDataInstance.valid);
	}

	[Fact]
	public void T09_DisconnectCancelsPreparationPutsTheBudgetBackAndSummarizes()
	{
		var round = LargeLobbyRound(out var generator, out float original);
		float afterDisconnect = 0;
		NavMeshData partial = null;
		string disconnect = null;
		string log = Play(round, OnFirstSurfaceData(round, data =>
		{
			partial = data;
			disconnect = Capture(Disconnect);
			afterDisconnect = generator.MaxAsyncFrameMilliseconds;
		}));
		Assert.Equal(original, afterDisconnect);
		Assert.False(partial);
		Assert.Contains("Local loading window", disconnect);
		// The disconnect's text is also inside the outer Play capture, so exactly one summary
		// overall means the load's end added none.
		Assert.Single(Regex.Matches(log, "Local loading window"));
		Assert.DoesNotContain("navmesh ready", log);
	}

	[Fact]
	public void T10_FailedPreparationFallsBackToTheNativeBakeAndTurnsPreparationOff()
	{
		var round = Host.NewRound(8);
		NavMeshData partial = null;
		// Destroying the second surface while data is being prepared makes preparation fail.
		string log = Play(round, OnFirstSurfaceData(round, data => { partial = data; UnityEngine.Object.Destroy(round.fullBakeSurfaces[1]); }));
		Assert.Contains("Loadstone async preparation failed; normal completion will rebuild synchronously", log);
		Assert.False(partial);
		Assert.True(round.fullBakeSurfaces[0].navMeshData && round.fullBakeSurfaces[0].navMeshDataInstance.valid);
		// A new eight-player round gets no prepared data, so preparation stays off after the
		// failure.
		Assert.DoesNotContain("navmesh ready", Play(Host.NewRound(8)));
	}

	[Fact]
	public void T11_UnloadPutsTheBudgetBackSummarizesAndRemovesEveryPatch()
	{
		var round = LargeLobbyRound(out var generator, out float original);
		// The plugin is destroyed in the middle of generation, which sends it OnDestroy.
		string log = Capture(() => { round.GenerateNewFloor(); UnityEngine.Object.Destroy(Plugin); });
		Assert.Equal(original, generator.MaxAsyncFrameMilliseconds);
		Assert.Contains("Local loading window", log);
		Assert.All(Harmony.GetAllPatchedMethods(), method => Assert.Empty(Harmony.GetPatchInfo(method).Owners));
	}
}
