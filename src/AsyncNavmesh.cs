/*
 * Moves the interior navmesh bake that runs when dungeon generation finishes onto asynchronous
 * per-surface builds, then lets native completion reuse the results. Install patches the DunGen
 * completion iterator so that, just before its final ChangeStatus call, it asks ShouldPrepare and,
 * if eligible, yields the Prepare coroutine and resumes afterwards. PrepareCore runs the native
 * bake with BuildNavMesh intercepted by CaptureBuild to collect surfaces, then builds each one
 * with UpdateNavMesh across frames. When the round's finish method reaches its rewritten bake
 * call, BakeForFinish adopts the prepared data if it still matches, otherwise discards it and
 * bakes synchronously. The static preparation field links these steps, and Cancel, the Clear and
 * OnDestroy prefixes and Cleanup discard it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.AI;

namespace Loadstone.V81;

internal static class AsyncNavmesh
{
	/// <summary>
	/// One captured surface, the data object built for it and its running build operation; Data and
	/// Operation stay null until PrepareCore reaches this job.
	/// </summary>
	private sealed class SurfaceJob
	{
		internal NavMeshSurface Surface;
		internal NavMeshData Data;
		internal AsyncOperation Operation;
	}

	/// <summary>
	/// State of one preparation attempt. Round and Generator let Current detect a stale attempt;
	/// Ready is set once every job finished, Transferred once BakeForFinish adopts the data,
	/// Cleaned once Cleanup ran, and the last two turn further Cleanup calls into no-ops.
	/// </summary>
	private sealed class Preparation
	{
		internal object Round;
		internal object Generator;
		internal readonly List<SurfaceJob> Jobs = new();
		internal bool Ready;
		internal bool Transferred;
		internal bool Cleaned;
	}

	internal const string HarmonyId = "com.renlaria.loadstone.asyncnavmesh";

	private static RuntimeBindings bindings;
	private static ManualLogSource log;
	private static Func<bool> enabled;
	private static Harmony harmony;
	private static MethodInfo bake, changeStatus, dataInstanceGetter;
	private static FieldInfo fullSurfaces, statusListeners;
	/// <summary>
	/// Round registered by BeginRound; ShouldPrepare accepts only a generator that this round
	/// returns from GetGenerator.
	/// </summary>
	private static object round;
	/// <summary>
	/// capturing is true only while PrepareCore runs the native bake; failedThisSession blocks
	/// preparation for the rest of the session after any failure; conflictReported limits the
	/// conflict warning to one occurrence.
	/// </summary>
	private static bool capturing, installed, failedThisSession, conflictReported;
	private static Preparation preparation;
	/// <summary>
	/// Set when Prepare starts and cleared when the patched iterator resumes; while set, Uninstall
	/// keeps the patches because the iterator state refers to the injected resume branch.
	/// </summary>
	private static bool barrierInFlight;

	internal static void Install(RuntimeBindings runtime, ManualLogSource logger, Func<bool> isEnabled)
	{
		bindings = runtime; log = logger; enabled = isEnabled; harmony = new Harmony(HarmonyId);
		// Any missing type, member or patch failure reaches the catch, which removes every patch
		// made so far so the game keeps its native loading.
		try
		{
			var generatorType = AccessTools.TypeByName("DunGen.DungeonGenerator") ?? throw new TypeLoadException("DunGen.DungeonGenerator");
			bake = AccessTools.DeclaredMethod(runtime.FinishGeneratingLevel.DeclaringType, "BakeDunGenNavMesh", Type.EmptyTypes) ?? throw new MissingMethodException("RoundManager.BakeDunGenNavMesh");
			fullSurfaces = AccessTools.DeclaredField(bake.DeclaringType, "fullBakeSurfaces");
			if (fullSurfaces == null || fullSurfaces.FieldType != typeof(List<NavMeshSurface>)) throw new MissingFieldException("RoundManager.fullBakeSurfaces");
			dataInstanceGetter = typeof(NavMeshSurface).GetMethod("get_navMeshDataInstance", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			if (dataInstanceGetter == null || dataInstanceGetter.ReturnType != typeof(NavMeshDataInstance)) throw new MissingMethodException("NavMeshSurface.navMeshDataInstance");
			changeStatus = AccessTools.DeclaredMethod(generatorType, "ChangeStatus");
			statusListeners = AccessTools.DeclaredField(generatorType, "OnGenerationStatusChanged");
			var inner = AccessTools.DeclaredMethod(generatorType, "InnerGenerate", [typeof(bool)]);
			var moveNext = inner == null ? null : AccessTools.EnumeratorMoveNext(inner);
			if (moveNext == null || changeStatus == null || statusListeners == null) throw new MissingMethodException("DunGen completion iterator");
			harmony.Patch(runtime.FinishGeneratingLevel, transpiler: new(Hook(nameof(FinishBakeCall)), 0));
			harmony.Patch(moveNext, transpiler: new(Hook(nameof(CompletionBarrier)), 0));
			harmony.Patch(AccessTools.DeclaredMethod(typeof(NavMeshSurface), nameof(NavMeshSurface.BuildNavMesh)), new(Hook(nameof(CaptureBuild)), 0));
			harmony.Patch(AccessTools.DeclaredMethod(generatorType, "Clear", [typeof(bool)]), new(Hook(nameof(BeforeGeneratorClear))));
			harmony.Patch(AccessTools.DeclaredMethod(bake.DeclaringType, "OnDestroy", Type.EmptyTypes), new(Hook(nameof(BeforeRoundDestroyed))));
			installed = true;
			log.LogInfo("Loadstone async interior navmesh installed for 6+ players. Native completion waits for preparation; outside navmesh remains unchanged.");
		}
		catch (Exception error) { harmony.UnpatchSelf(); installed = false; log.LogWarning($"Loadstone async navmesh unavailable; native loading retained: {error}"); }
	}

	internal static void BeginRound(object instance) { Cancel(); round = instance; }

	private static bool HasForeignPatch(MethodBase method)
	{ var info = Harmony.GetPatchInfo(method); return info != null && info.Owners.Any(owner => owner != HarmonyId && owner != LoadstonePlugin.Guid); }

	internal static bool ShouldPrepare(object generator)
	{
		try
		{
			// Eligible only when installed, not failed this session, enabled, the round object is
			// alive and owns this generator, more than five players are present and the generator
			// settings are asynchronous.
			if (!installed || failedThisSession || !enabled() || round is not UnityEngine.Object roundObject || !roundObject || bindings.GetGenerator(round) != generator || bindings.GetTotalPlayers(round) <= 5 || !bindings.SettingsFor(generator).Asynchronous) return false;
			var listeners = statusListeners.GetValue(generator) as Delegate;
			// Index is -1 when there are no listeners or the round's handler is absent; any index
			// other than 0 skips preparation.
			int index = listeners == null ? -1 : Array.FindIndex(listeners.GetInvocationList(), handler => handler.Target == round && handler.Method.Name == "Generator_OnGenerationStatusChanged");
			if (index != 0)
			{ if (!conflictReported) { conflictReported = true; log.LogWarning("Loadstone async navmesh skipped: native completion listener is missing or another status listener precedes it; native loading retained."); } return false; }
			// Skips when any Harmony owner other than this hook set or the plugin patches the
			// bake, BuildNavMesh or UpdateNavMesh.
			if (HasForeignPatch(bake) || HasForeignPatch(AccessTools.DeclaredMethod(typeof(NavMeshSurface), nameof(NavMeshSurface.BuildNavMesh))) || HasForeignPatch(AccessTools.DeclaredMethod(typeof(NavMeshSurface), nameof(NavMeshSurface.UpdateNavMesh))))
			{ if (!conflictReported) { conflictReported = true; log.LogWarning("Loadstone async navmesh skipped: another Harmony owner modifies the bake/surface API. Native loading retained."); } return false; }
			return true;
		}
		catch (Exception error) { log.LogWarning($"Loadstone navmesh eligibility check failed; native loading retained: {error.Message}"); return false; }
	}

	internal static IEnumerator Prepare(object generator)
	{
		// Set before the iterator yields, so Uninstall can tell that the injected resume path may
		// still run.
		barrierInFlight = true;
		var context = new Preparation { Round = round, Generator = generator };
		preparation = context;
		// On an exception the session is marked failed and data discarded; when enumeration ends
		// or is disposed without Ready, partial data is discarded too. Either way the iterator
		// resumes and BakeForFinish falls back to the native bake.
		return CoroutineGuard.Run(PrepareCore(context), exception =>
		{
			failedThisSession = true;
			Cleanup(context);
			log.LogWarning($"Loadstone async preparation failed; normal completion will rebuild synchronously: {exception.GetBaseException()}");
		}, () => { if (!context.Ready) Cleanup(context); });
	}

	/// <summary>
	/// True while this context is still the active preparation, its round object is alive and that
	/// round still returns the same generator. PrepareCore checks this after each yield and ends
	/// silently when it is false.
	/// </summary>
	private static bool Current(Preparation context) => preparation == context && context.Round is UnityEngine.Object roundObject && roundObject && bindings.GetGenerator(context.Round) == context.Generator;

	private static IEnumerator PrepareCore(Preparation context)
	{
		yield return null;
		if (!Current(context)) yield break;
		var timer = Stopwatch.StartNew();
		// The native bake runs with capturing set, so its BuildNavMesh calls become jobs instead
		// of synchronous builds; finally clears the flag even if the bake throws.
		capturing = true;
		try { InvokeNativeBake(context.Round); } finally { capturing = false; }
		foreach (var job in context.Jobs)
		{
			// One frame between jobs spreads the setup cost across frames.
			yield return null;
			if (!Current(context)) yield break;
			if (!job.Surface) throw new InvalidOperationException("Navmesh surface was destroyed during preparation.");
			var settings = job.Surface.GetBuildSettings();
			job.Data = new NavMeshData(settings.agentTypeID) { position = job.Surface.transform.position, rotation = job.Surface.transform.rotation };
			job.Data.name = job.Surface.gameObject.name;
			job.Operation = job.Surface.UpdateNavMesh(job.Data) ?? throw new InvalidOperationException("UpdateNavMesh returned no operation.");
			var timeout = Stopwatch.StartNew();
			while (!job.Operation.isDone)
			{
				if (!Current(context)) yield break;
				// Each job has its own 60-second limit; the throw reaches the failure handler
				// given in Prepare.
				if (timeout.Elapsed.TotalSeconds > 60) throw new TimeoutException("Async navmesh exceeded 60 seconds.");
				yield return null;
			}
			if (!Current(context) || !job.Surface) yield break;
			// Swaps in the new data; only an active surface is re-registered, and its
			// navMeshDataInstance, read through the getter found by reflection, must then be valid
			// or the attempt fails.
			job.Surface.RemoveData();
			job.Surface.navMeshData = job.Data;
			if (job.Surface.isActiveAndEnabled)
			{
				job.Surface.AddData();
				if (!((NavMeshDataInstance)dataInstanceGetter.Invoke(job.Surface, null)).valid) throw new InvalidOperationException("Async navmesh data could not be registered on its active surface.");
			}
		}
		if (!Current(context)) yield break;
		// Ready only after every job completed while the context stayed current; BakeForFinish
		// requires it.
		context.Ready = true;
		log.LogInfo($"Loadstone async interior navmesh ready: {context.Jobs.Count} surfaces, {timer.Elapsed.TotalMilliseconds:F1} ms elapsed including frame yields; native completion resumes.");
	}

	/// <summary>
	/// Harmony prefix: returning false skips the original BuildNavMesh. Outside capture it returns
	/// true. A surface built twice is recorded once, compared by reference.
	/// </summary>
	private static bool CaptureBuild(NavMeshSurface __instance)
	{
		if (!capturing || preparation == null) return true;
		if (!preparation.Jobs.Any(job => ReferenceEquals(job.Surface, __instance))) preparation.Jobs.Add(new() { Surface = __instance });
		return false;
	}

	/// <summary>
	/// Replaces the bake call in the round's finish method. Adopts the prepared data only if Ready,
	/// same round, still current, and fullBakeSurfaces holds exactly the captured surfaces, each
	/// still carrying its prepared data. Example: two jobs but three listed surfaces gives unequal
	/// counts, so the data is cleaned up and the native bake runs.
	/// </summary>
	internal static void BakeForFinish(object instance)
	{
		var context = preparation;
		bool canTransfer = context is { Ready: true } && context.Round == instance && Current(context);
		if (canTransfer)
		{
			var surfaces = (List<NavMeshSurface>)fullSurfaces.GetValue(instance);
			canTransfer = surfaces.Count == context.Jobs.Count && context.Jobs.All(job => job.Surface && ReferenceEquals(job.Surface.navMeshData, job.Data) && surfaces.Contains(job.Surface));
		}
		if (canTransfer)
		{ context.Transferred = true; preparation = null; return; }
		if (context != null) Cleanup(context);
		InvokeNativeBake(instance);
	}

	private static void InvokeNativeBake(object instance)
	{
		// Reflection wraps exceptions in TargetInvocationException; the inner exception is
		// rethrown with its original stack trace.
		try { bake.Invoke(instance, null); }
		catch (TargetInvocationException error) when (error.InnerException != null) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error.InnerException).Throw(); throw; }
	}

	/// <summary>
	/// Discards any preparation and forgets the round; BeginRound calls this first so each round
	/// starts clear.
	/// </summary>
	internal static void Cancel() { if (preparation != null) Cleanup(preparation); round = null; capturing = false; }
	private static void BeforeGeneratorClear(object __instance) { if (preparation != null && preparation.Generator == __instance) Cancel(); }
	private static void BeforeRoundDestroyed(object __instance) { if (round == __instance) Cancel(); }

	private static void Cleanup(Preparation context)
	{
		// Each job is cleaned independently; a failure is logged and the loop continues. A pending
		// build is cancelled before its data is destroyed, and a surface is detached only if it
		// still holds this job's data.
		if (context.Cleaned || context.Transferred) return;
		context.Cleaned = true;
		if (preparation == context) preparation = null;
		foreach (var job in context.Jobs)
		{
			try
			{
				if (!job.Data) continue;
				if (job.Operation != null && !job.Operation.isDone) NavMeshBuilder.Cancel(job.Data);
				if (job.Surface && ReferenceEquals(job.Surface.navMeshData, job.Data)) { job.Surface.RemoveData(); job.Surface.navMeshData = null; }
				UnityEngine.Object.Destroy(job.Data);
			}
			catch (Exception error) { log.LogWarning($"Loadstone navmesh cleanup: {error.Message}"); }
		}
	}

	internal static void Uninstall()
	{ installed = false; Cancel(); if (barrierInFlight) { log?.LogWarning("Loadstone unloaded during a completion barrier; inert async hooks retained until restart so the existing iterator can resume safely."); return; } harmony?.UnpatchSelf(); }
	private static void BarrierResumed() => barrierInFlight = false;
	private static MethodInfo Hook(string name) => typeof(AsyncNavmesh).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);

	/// <summary>
	/// Requires exactly one call to the bake and retargets it to the static BakeForFinish, which
	/// receives the round instance already pushed for that call; a throw here aborts Install.
	/// </summary>
	private static IEnumerable<CodeInstruction> FinishBakeCall(IEnumerable<CodeInstruction> instructions)
	{
		var code = instructions.ToList();
		var matches = code.Where(i => i.Calls(bake)).ToArray();
		if (matches.Length != 1) throw new InvalidOperationException("Expected exactly one native interior bake call.");
		matches[0].opcode = OpCodes.Call; matches[0].operand = Hook(nameof(BakeForFinish));
		return code;
	}

	/// <summary>
	/// Finds the single ldloc.2, ldc.i4.8, call ChangeStatus sequence in the iterator's MoveNext,
	/// where local 0 is the bool result and local 2 the generator. Inserted before it: if
	/// ShouldPrepare(generator), store Prepare(generator) as current, set state to a new value and
	/// leave to the final ldloc.0 so MoveNext returns true. The next MoveNext dispatches that state
	/// to resume, which resets state to -1, calls BarrierResumed and falls into the original call.
	/// Example: a switch with 5 targets gets state 5 mapped to resume.
	/// </summary>
	private static IEnumerable<CodeInstruction> CompletionBarrier(IEnumerable<CodeInstruction> instructions, ILGenerator generator, MethodBase __originalMethod)
	{
		var code = instructions.ToList();
		var body = __originalMethod.GetMethodBody();
		var switchInstruction = code.Single(i => i.opcode == OpCodes.Switch);
		var jumpLabels = switchInstruction.operand as Label[];
		if (jumpLabels == null || body.LocalVariables.Count < 3 || body.LocalVariables[0].LocalType != typeof(bool) || body.LocalVariables[2].LocalType != changeStatus.DeclaringType) throw new InvalidOperationException("Unsupported DunGen iterator local/switch layout.");
		// The range starts at 2 so i - 2 is always a valid index.
		var completions = Enumerable.Range(2, code.Count - 2).Where(i => code[i].Calls(changeStatus) && code[i - 1].opcode == OpCodes.Ldc_I4_8 && code[i - 2].opcode == OpCodes.Ldloc_2).ToArray();
		if (completions.Length != 1) throw new InvalidOperationException("Expected one final ChangeStatus(Complete) call.");
		int instanceIndex = completions[0] - 2;
		var anchor = code[instanceIndex];
		// The inserted code takes over the anchor's position and labels, so the anchor must not
		// begin or end an exception block.
		if (anchor.blocks.Count != 0) throw new InvalidOperationException("Completion anchor crosses an exception boundary.");
		var fields = code.Where(i => i.opcode == OpCodes.Stfld).Select(i => i.operand).OfType<FieldInfo>().ToArray();
		var stateField = fields.First(f => f.Name == "<>1__state" && f.DeclaringType == __originalMethod.DeclaringType);
		var currentField = fields.First(f => f.Name == "<>2__current" && f.DeclaringType == __originalMethod.DeclaringType);
		int returnIndex = code.FindLastIndex(i => i.opcode == OpCodes.Ret);
		if (returnIndex < 1 || code[returnIndex - 1].opcode != OpCodes.Ldloc_0) throw new InvalidOperationException("Unsupported DunGen iterator return layout.");
		var returnTrue = generator.DefineLabel();
		code[returnIndex - 1].labels.Add(returnTrue);
		var resume = generator.DefineLabel(); var @continue = generator.DefineLabel();
		var firstInstance = new CodeInstruction(OpCodes.Ldloc_2);
		var resumeInstance = new CodeInstruction(OpCodes.Ldarg_0);
		// Jumps that targeted the completion now pass through the eligibility check; the anchor
		// keeps only @continue, the target when ShouldPrepare is false.
		foreach (var label in anchor.labels) firstInstance.labels.Add(label);
		anchor.labels.Clear(); anchor.labels.Add(@continue);
		resumeInstance.labels.Add(resume);
		code.InsertRange(instanceIndex,
		[
			firstInstance, new(OpCodes.Call, Hook(nameof(ShouldPrepare))), new(OpCodes.Brfalse, @continue),
			new(OpCodes.Ldarg_0), new(OpCodes.Ldloc_2), new(OpCodes.Call, Hook(nameof(Prepare))), new(OpCodes.Stfld, currentField),
			new(OpCodes.Ldarg_0), new(OpCodes.Ldc_I4, jumpLabels.Length), new(OpCodes.Stfld, stateField),
			new(OpCodes.Ldc_I4_1), new(OpCodes.Stloc_0), new(OpCodes.Leave, returnTrue),
			resumeInstance, new(OpCodes.Ldc_I4_M1), new(OpCodes.Stfld, stateField), new(OpCodes.Call, Hook(nameof(BarrierResumed)))
		]);
		// resume is appended last, so its switch index equals the old label count stored as the
		// new state.
		switchInstruction.operand = jumpLabels.Concat([resume]).ToArray();
		// Inserted instructions can push short branches out of range, so each short-form branch
		// becomes its long form, found by dropping the ".s" suffix, e.g. "br.s" becomes "br".
		var longBranches = typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static)
			.Where(f => f.FieldType == typeof(OpCode)).Select(f => (OpCode)f.GetValue(null)).ToDictionary(op => op.Name);
		foreach (var instruction in code)
			if (instruction.opcode.OperandType == OperandType.ShortInlineBrTarget)
				instruction.opcode = longBranches[instruction.opcode.Name[..^2]];
		return code;
	}
}

/// <summary>
/// Wraps an enumerator so an exception from its MoveNext is passed to failed and ends enumeration
/// instead of reaching the coroutine runner; cleanup runs after the inner enumerator is disposed,
/// whether enumeration finished, failed or was disposed early.
/// </summary>
internal static class CoroutineGuard
{
	internal static IEnumerator Run(IEnumerator inner, Action<Exception> failed, Action cleanup)
	{
		try
		{
			for (;;)
			{
				bool more = false; object current = null; Exception exception = null;
				// C# forbids yield return inside a try that has a catch, so the step is captured
				// here and yielded outside it.
				try { more = inner.MoveNext(); if (more) current = inner.Current; }
				catch (Exception error) { exception = error; }
				if (exception != null) { failed(exception); break; }
				if (!more) break;
				yield return current;
			}
		}
		finally { try { (inner as IDisposable)?.Dispose(); } finally { cleanup(); } }
	}
}
