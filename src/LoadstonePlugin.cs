/*
 * Binds by reflection to the game's round, start-of-round and network manager types, then uses
 * Harmony hooks on floor generation, level completion and disconnect to bracket each local load.
 * Before generation it reads the dungeon generator's settings and the connected player count and
 * passes them, with config values, to Budget.Begin. Completion, a generation exception, disconnect
 * or plugin teardown each restore the budget. Separate stage hooks and per-frame sampling feed
 * LoadingDiagnostics, whose summary is logged once per load window. AsyncNavmesh is installed in
 * Start only after Awake bound everything, and its round, cancel and uninstall calls follow the
 * same lifecycle points.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Loadstone.V81 {

/// <summary>
/// Identity holds the generator object the settings were read from, and FrameMilliseconds is the
/// only writable value.
/// </summary>
internal interface IGenerationSettings {
    object Identity { get; }
    bool Asynchronous { get; }
    float FrameMilliseconds { get; set; }
}

/// <summary>
/// The constructor resolves every member up front and throws on the first missing or mistyped one,
/// so a mismatch surfaces in Awake rather than during a round.
/// </summary>
internal sealed class RuntimeBindings {
    internal readonly MethodInfo GenerateNewFloor, FinishGeneratingLevel, Disconnect;
    private readonly FieldInfo dungeon, generator, playersManager, connectedPlayers, asynchronous, milliseconds;
    internal RuntimeBindings(Type roundType, Type startType, Type networkType) {
        GenerateNewFloor = RequireMethod(roundType, "GenerateNewFloor");
        FinishGeneratingLevel = RequireMethod(roundType, "FinishGeneratingLevel");
        Disconnect = RequireMethod(networkType, "SetInstanceValuesBackToDefault");
        dungeon = RequireField(roundType, "dungeonGenerator");
        // Generator is looked up on the declared type of dungeonGenerator, and the budget fields
        // on the declared type of Generator, so each lookup depends on the previous one.
        generator = RequireField(dungeon.FieldType, "Generator");
        playersManager = RequireField(roundType, "playersManager", startType);
        connectedPlayers = RequireField(startType, "connectedPlayersAmount", typeof(int));
        asynchronous = RequireField(generator.FieldType, "GenerateAsynchronously", typeof(bool));
        milliseconds = RequireField(generator.FieldType, "MaxAsyncFrameMilliseconds", typeof(float));
        // FrameMilliseconds writes through FieldInfo.SetValue, which cannot target a readonly
        // field and would ignore the instance for a static one, so both are rejected at bind time.
        if (milliseconds.IsInitOnly || milliseconds.IsStatic) throw new NotSupportedException("Dungeon frame budget is not a writable instance field.");
    }
    internal object GetGenerator(object round) {
        object dungeonValue = dungeon.GetValue(round);
        // A null dungeon yields a null generator, for which SettingsFor returns null.
        return dungeonValue == null ? null : generator.GetValue(dungeonValue);
    }
    internal int GetTotalPlayers(object round) {
        object players = playersManager.GetValue(round);
        if (players == null) return 1;
        int others = (int)connectedPlayers.GetValue(players);
        // One is added to the stored count: 5 gives 6, a negative value gives 1, and int.MaxValue
        // is returned unchanged instead of overflowing.
        return others < 0 ? 1 : others == int.MaxValue ? int.MaxValue : others + 1;
    }
    /// <summary>
    /// Each call builds a new wrapper whose properties read and write the live fields, so nothing
    /// is cached between calls.
    /// </summary>
    internal IGenerationSettings SettingsFor(object value) { return value == null ? null : new ReflectedSettings(value, asynchronous, milliseconds); }
    private sealed class ReflectedSettings : IGenerationSettings {
        private readonly FieldInfo asynchronous, milliseconds;
        public object Identity { get; }
        internal ReflectedSettings(object generator, FieldInfo asyncField, FieldInfo budgetField) { Identity = generator; asynchronous = asyncField; milliseconds = budgetField; }
        public bool Asynchronous { get { return (bool)asynchronous.GetValue(Identity); } }
        public float FrameMilliseconds { get { return (float)milliseconds.GetValue(Identity); } set { milliseconds.SetValue(Identity, value); } }
    }
    /// <summary>
    /// The expected type must match exactly; a field of a derived or different type is reported as
    /// missing.
    /// </summary>
    private static FieldInfo RequireField(Type type, string name, Type expected = null) {
        FieldInfo result = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (result == null || (expected != null && result.FieldType != expected)) throw new MissingFieldException(type.FullName, name);
        return result;
    }
    private static MethodInfo RequireMethod(Type type, string name) {
        // Type.EmptyTypes restricts the match to the parameterless overload.
        return type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) ?? throw new MissingMethodException(type.FullName, name);
    }
}

/// <summary>
/// Begin resets the counters and starts the clock, ObserveFrame counts only while active, and End
/// returns a summary once and then null until the next Begin, so the several callers of End log a
/// single summary per load.
/// </summary>
internal sealed class LoadingDiagnostics {
    private long started;
    internal bool Active { get; private set; }
    internal int Stalls { get; private set; }
    internal double WorstFrameMilliseconds { get; private set; }
    internal void Begin() { Active = true; Stalls = 0; WorstFrameMilliseconds = 0; started = Stopwatch.GetTimestamp(); }
    internal void ObserveFrame(double milliseconds) {
        // NaN, infinite and negative samples are dropped so they cannot become the worst frame.
        if (!Active || double.IsNaN(milliseconds) || double.IsInfinity(milliseconds) || milliseconds < 0) return;
        WorstFrameMilliseconds = Math.Max(WorstFrameMilliseconds, milliseconds);
        if (milliseconds >= 200.0) Stalls++;
    }
    internal string End() {
        if (!Active) return null;
        Active = false;
        double elapsed = ElapsedMilliseconds(started);
        return string.Format("Local loading window: {0:F1} ms; frames >=200 ms: {1}; worst sampled frame: {2:F1} ms. Includes waits, not just CPU work.", elapsed, Stalls, WorstFrameMilliseconds);
    }
    /// <summary>
    /// Milliseconds elapsed since a Stopwatch timestamp. Example: 30,000 ticks later at a frequency
    /// of 10,000,000 gives 3.0 ms.
    /// </summary>
    internal static double ElapsedMilliseconds(long timestamp) { return (Stopwatch.GetTimestamp() - timestamp) * 1000.0 / Stopwatch.Frequency; }
}

[BepInPlugin(Guid, "Loadstone-FIX", "0.3.1")]
public sealed class LoadstonePlugin : BaseUnityPlugin {
    public const string Guid = "com.renlaria.loadstone";
    /// <summary>
    /// These are static because Harmony calls the static patch methods below, which share this
    /// state with the instance lifecycle methods.
    /// </summary>
    private static readonly GenerationBudget Budget = new GenerationBudget();
    private static readonly LoadingDiagnostics Diagnostics = new LoadingDiagnostics();
    private static RuntimeBindings bindings;
    private static ManualLogSource log;
    private static ConfigEntry<bool> largeLobbyEnabled;
    private static ConfigEntry<float> frameBudget;
    private static ConfigEntry<bool> diagnosticsEnabled, asyncInteriorNavmesh;
    /// <summary>
    /// Set once and never cleared, so only the first matching error per process gets a context log.
    /// </summary>
    private static bool pictureErrorReported;
    private Harmony harmony;
    private bool initialized;

    /// <summary>
    /// Config entries are bound before the try, so they exist even when binding fails.
    /// </summary>
    private void Awake() {
        log = Logger;
        largeLobbyEnabled = Config.Bind("LargeLobby", "Enabled", false,
            "Use the native async generator's larger frame budget when more than five players are connected. Changes apply on the next generation.");
        frameBudget = Config.Bind("LargeLobby", "DungeonFrameMilliseconds", 4.0f,
            new ConfigDescription("Native dungeon work budget per frame for 6+ players. Higher values may reduce generation time but leave less time for voice/network/rendering. Default 4 ms; no measured speedup is claimed.", new AcceptableValueRange<float>(1.0f, 16.0f)));
        diagnosticsEnabled = Config.Bind("Diagnostics", "Enabled", true,
            "Log inclusive loading-stage timings and one frame-stall summary per local load. Does not suppress existing errors or change navmesh generation.");
        asyncInteriorNavmesh = Config.Bind("AsyncInteriorNavmesh", "Enabled", true, "For 6+ connected players, calculate the interior navmesh asynchronously before native generation completion. Falls back to native loading on unsupported IL or detected Harmony conflicts. Geometry collection and outside navmesh remain synchronous.");
        try {
            // Each missing type throws into the catch, which removes any patches already applied
            // and leaves the game unmodified.
            bindings = new RuntimeBindings(AccessTools.TypeByName("RoundManager") ?? throw new TypeLoadException("RoundManager"),
                AccessTools.TypeByName("StartOfRound") ?? throw new TypeLoadException("StartOfRound"),
                AccessTools.TypeByName("GameNetworkManager") ?? throw new TypeLoadException("GameNetworkManager"));
            harmony = new Harmony(Guid);
            // The finalizer sees exceptions from GenerateNewFloor and returns them unchanged, so
            // the game still observes them.
            harmony.Patch(bindings.GenerateNewFloor, prefix: new HarmonyMethod(typeof(LoadstonePlugin), nameof(BeforeGenerate)), finalizer: new HarmonyMethod(typeof(LoadstonePlugin), nameof(AfterGenerateException)));
            harmony.Patch(bindings.FinishGeneratingLevel, postfix: new HarmonyMethod(typeof(LoadstonePlugin), nameof(AfterFinish)));
            harmony.Patch(bindings.Disconnect, postfix: new HarmonyMethod(typeof(LoadstonePlugin), nameof(AfterDisconnect)));
            InstallDiagnostics();
            Application.logMessageReceived += OnUnityMessage;
            // Start checks this flag, so AsyncNavmesh is installed only when every binding and
            // patch above succeeded.
            initialized = true;
            Logger.LogInfo("Loadstone-FIX 0.3.1 loaded. Higher dungeon budget is opt-in; async interior navmesh installs after plugin startup. Legacy Loadstone patches are excluded.");
        } catch (Exception exception) { harmony?.UnpatchSelf(); Logger.LogError("Loadstone-FIX could not bind the game's loading API; optimization disabled. " + exception); }
    }
    /// <summary>
    /// The delegate reads the config entry on each call, so toggling it takes effect without
    /// reinstalling.
    /// </summary>
    private void Start() { if (initialized) AsyncNavmesh.Install(bindings, log, delegate { return asyncInteriorNavmesh.Value; }); }
    /// <summary>
    /// Priority.Last orders this prefix after other prefixes on GenerateNewFloor.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void BeforeGenerate(object __instance) {
        AsyncNavmesh.BeginRound(__instance);
        if (diagnosticsEnabled.Value) Diagnostics.Begin();
        // Any failure restores every budget changed so far and is swallowed, so generation
        // proceeds with native settings.
        try {
            object generator = bindings.GetGenerator(__instance);
            int total = bindings.GetTotalPlayers(__instance);
            // The info line is written only when Begin returns true.
            if (Budget.Begin(bindings.SettingsFor(generator), total, largeLobbyEnabled.Value, frameBudget.Value))
                log.LogInfo("Loadstone: " + total + " players, native dungeon budget " + frameBudget.Value + " ms/frame.");
        } catch (Exception exception) { Budget.RestoreAll(ReportCleanupError); log.LogWarning("Loadstone could not adjust this generation; game continues. " + exception); }
    }
    /// <summary>
    /// On a normal return the budget stays changed until AfterFinish restores it; on an exception
    /// it is restored here.
    /// </summary>
    private static Exception AfterGenerateException(object __instance, Exception __exception) {
        if (__exception != null) RestoreRound(__instance);
        return __exception;
    }
    private static void AfterFinish(object __instance) { RestoreRound(__instance); }
    /// <summary>
    /// Disconnect cancels pending navmesh work, restores all generators and closes any open loading
    /// summary.
    /// </summary>
    private static void AfterDisconnect() { AsyncNavmesh.Cancel(); Budget.RestoreAll(ReportCleanupError); ReportLoadingSummary(); }

    /// <summary>
    /// Targets that cannot be found or patched are logged and skipped one by one, so a single
    /// missing stage does not disable the others.
    /// </summary>
    private void InstallDiagnostics() {
        (string Declaring, string Name)[] stages = {
            ("RoundManager", "GenerateNewFloor"), ("RoundManager", "FinishGeneratingLevel"), ("RoundManager", "BakeDunGenNavMesh"), ("RoundManager", "SpawnOutsideHazards"),
            ("RoundManager", "SetLevelObjectVariables"), ("RoundManager", "SpawnScrapInLevel"), ("RoundManager", "RefreshEnemiesList"),
            ("Unity.AI.Navigation.NavMeshSurface", "BuildNavMesh"), ("Unity.AI.Navigation.NavMeshSurface", "CollectSources"), ("DunGen.Dungeon", "FromProxy") };
        foreach ((string Declaring, string Name) in stages) {
            Type type = AccessTools.TypeByName(Declaring);
            MethodInfo method = type == null ? null : AccessTools.DeclaredMethod(type, Name);
            if (method == null) { log.LogWarning("Loadstone diagnostic target unavailable: " + Declaring + "." + Name); continue; }
            // One static prefix and finalizer pair serves every stage; __originalMethod tells them
            // apart.
            try { harmony.Patch(method, prefix: new HarmonyMethod(typeof(LoadstonePlugin), nameof(BeforeStage)), finalizer: new HarmonyMethod(typeof(LoadstonePlugin), nameof(AfterStage))); }
            catch (Exception exception) { log.LogWarning(string.Format("Loadstone diagnostic hook unavailable for {0}: {1}", method, exception.Message)); }
        }
    }
    /// <summary>
    /// A state of 0 marks diagnostics as disabled when the stage started, and the finalizer then
    /// skips timing.
    /// </summary>
    private static void BeforeStage(out long __state) { __state = diagnosticsEnabled.Value ? Stopwatch.GetTimestamp() : 0; }
    private static Exception AfterStage(MethodBase __originalMethod, long __state, Exception __exception) {
        if (__state != 0) {
            double elapsed = LoadingDiagnostics.ElapsedMilliseconds(__state);
            // RoundManager stages are always logged inside a load window; other stages only when
            // they take at least 100 ms.
            if (Diagnostics.Active && (elapsed >= 100.0 || __originalMethod.DeclaringType.Name == "RoundManager"))
                log.LogInfo(string.Format("Loadstone stage {0}.{1}: {2:F1} ms inclusive; exception={3}", __originalMethod.DeclaringType.FullName, __originalMethod.Name, elapsed, __exception != null));
            // RefreshEnemiesList closes the load window, and a failed GenerateNewFloor closes it
            // early; End's Active check keeps either from logging twice.
            if (__originalMethod.Name == "RefreshEnemiesList" || (__originalMethod.Name == "GenerateNewFloor" && __exception != null)) ReportLoadingSummary();
        }
        return __exception;
    }
    /// <summary>
    /// unscaledDeltaTime is in seconds and unaffected by time scale; 0.25 s becomes 250 ms, which
    /// counts as a stall.
    /// </summary>
    private void Update() { if (diagnosticsEnabled != null && diagnosticsEnabled.Value && Diagnostics.Active) Diagnostics.ObserveFrame(Time.unscaledDeltaTime * 1000.0); }
    private static void ReportLoadingSummary() { string value = Diagnostics.End(); if (value != null) log.LogInfo("Loadstone " + value); }
    private static void OnUnityMessage(string condition, string stackTrace, LogType type) {
        // Only an exact match of the message text triggers the report.
        if (pictureErrorReported || !diagnosticsEnabled.Value || condition != "Cannot set picture material") return;
        pictureErrorReported = true;
        // StackTrace(1, true) skips this handler's own frame and includes file and line data where
        // available.
        log.LogWarning("Loadstone: first picture-material error context (original errors remain visible): " + (string.IsNullOrEmpty(stackTrace) ? "Unity supplied no caller stack; logging callback stack follows: " + new StackTrace(1, true) : stackTrace));
    }
    /// <summary>
    /// Errors are logged instead of thrown, so restoring inside a Harmony postfix or finalizer
    /// cannot add a new exception to the game's call.
    /// </summary>
    private static void RestoreRound(object round) { try { Budget.Restore(bindings.GetGenerator(round)); } catch (Exception exception) { log.LogWarning("Loadstone budget cleanup failed: " + exception); } }
    private static void ReportCleanupError(Exception exception) { log.LogWarning("Loadstone budget cleanup failed: " + exception); }
    /// <summary>
    /// Teardown undoes setup: the log hook is removed, async navmesh is uninstalled, budgets are
    /// restored, any open summary is logged and all patches under this Guid are removed.
    /// </summary>
    private void OnDestroy() { Application.logMessageReceived -= OnUnityMessage; AsyncNavmesh.Uninstall(); Budget.RestoreAll(ReportCleanupError); ReportLoadingSummary(); harmony?.UnpatchSelf(); }
}
}
