/*
 * Unit tests for the V81 generation budget, the reflection-based runtime bindings, loading
 * diagnostics and the coroutine guard. Each test builds its own inputs: a small settings class
 * whose frame budget can be made to throw, nested classes whose member names RuntimeBindings looks
 * up, and local iterators for CoroutineGuard.
 */
using System;
using System.Collections;
using Loadstone.V81;
using Xunit;

namespace Loadstone.Tests;

public sealed class RuleTests
{
	/// <summary>
	/// Identity is the instance itself. Setting Throws makes reading FrameMilliseconds throw while
	/// writes still succeed, which is how the restore test produces exactly one error.
	/// </summary>
	private sealed class Settings(bool asynchronous, float milliseconds) : IGenerationSettings
	{
		public bool Throws;
		private float milliseconds = milliseconds;
		public object Identity => this;
		public bool Asynchronous => asynchronous;
		public float FrameMilliseconds { get => Throws ? throw new InvalidOperationException("gone") : milliseconds; set => milliseconds = value; }
	}

	/// <summary>
	/// Each refused row differs from the accepted call further down (6 players, enabled,
	/// asynchronous, target 16, original 2) in one or two values. Every refused call must return
	/// false and leave the original budget unchanged.
	/// </summary>
	[Fact]
	public void GenerationBudgetLeavesTheBudgetAloneOutsideItsConditions()
	{
		(int Players, bool Enabled, bool Asynchronous, float Target, float Original)[] refused =
			[(5, true, true, 4, 2), (6, false, true, 4, 2), (6, true, false, 4, 2), (6, true, true, float.NaN, 2), (6, true, true, 0.5f, 0.25f),
			(6, true, true, 17, 2), (6, true, true, 4, 0), (6, true, true, 4, -1), (6, true, true, 4, 4)];
		foreach (var (players, enabled, asynchronous, target, original) in refused)
		{
			var settings = new Settings(asynchronous, original);
			Assert.False(new GenerationBudget().Begin(settings, players, enabled, target));
			Assert.Equal(original, settings.FrameMilliseconds);
		}
		var raised = new Settings(true, 2);
		// Target 16 over an original of 2 is accepted, and the budget is raised to exactly the
		// target.
		Assert.True(new GenerationBudget().Begin(raised, 6, true, 16));
		Assert.Equal(16, raised.FrameMilliseconds);
	}

	[Fact]
	public void GenerationBudgetRestoreKeepsAnotherChangeAndRestoreAllGoesOnPastAFailure()
	{
		var budget = new GenerationBudget();
		Settings changed = new(true, 2), failing = new(true, 2), plain = new(true, 2);
		foreach (var settings in new[] { changed, failing, plain }) budget.Begin(settings, 8, true, 4);
		// The budget is changed after Begin, so restoring keeps 7 instead of writing 2 back.
		changed.FrameMilliseconds = 7;
		failing.Throws = true;
		int errors = 0;
		budget.RestoreAll(_ => errors++);
		// Plain returns to 2, the failing settings report one error without stopping the others,
		// and no entry stays active afterwards.
		Assert.Equal((7f, 2f, 1, 0), (changed.FrameMilliseconds, plain.FrameMilliseconds, errors, budget.ActiveCount));
	}

	/// <summary>
	/// Round's type argument picks which class carries the budget fields, so one Round shape covers
	/// the writable, readonly, static and missing cases below.
	/// </summary>
	public class Round<TGenerator> { public Dungeon<TGenerator> dungeonGenerator; public Players playersManager; private void GenerateNewFloor() { } private void FinishGeneratingLevel() { } }
	public class Dungeon<TGenerator> { public TGenerator Generator; }
	public class Players { public int connectedPlayersAmount; }
	public class Network { private void SetInstanceValuesBackToDefault() { } }
	public class Writable { public bool GenerateAsynchronously; public float MaxAsyncFrameMilliseconds; }
	public class Readonly { public bool GenerateAsynchronously; public readonly float MaxAsyncFrameMilliseconds; }
	public class Static { public bool GenerateAsynchronously; public static float MaxAsyncFrameMilliseconds; }
	public class Missing { public bool GenerateAsynchronously; }

	[Fact]
	public void RuntimeBindingsRefuseAnUnwritableOrMissingBudgetAndCountPlayers()
	{
		// A readonly budget field is refused as unsupported rather than missing.
		Assert.Throws<NotSupportedException>(() => new RuntimeBindings(typeof(Round<Readonly>), typeof(Players), typeof(Network)));
		// Only instance fields are looked up, so a static budget is refused as missing.
		Assert.Throws<MissingFieldException>(() => new RuntimeBindings(typeof(Round<Static>), typeof(Players), typeof(Network)));
		Assert.Throws<MissingFieldException>(() => new RuntimeBindings(typeof(Round<Missing>), typeof(Players), typeof(Network)));
		var bindings = new RuntimeBindings(typeof(Round<Writable>), typeof(Players), typeof(Network));
		var round = new Round<Writable>();
		// With no players manager the count is 1. A negative count also gives 1, while
		// int.MaxValue comes back unchanged.
		Assert.Equal(1, bindings.GetTotalPlayers(round));
		round.playersManager = new Players { connectedPlayersAmount = -3 };
		Assert.Equal(1, bindings.GetTotalPlayers(round));
		round.playersManager.connectedPlayersAmount = int.MaxValue;
		Assert.Equal(int.MaxValue, bindings.GetTotalPlayers(round));
	}

	[Fact]
	public void LoadingDiagnosticsDropBadFramesCountStallsAndEndOnce()
	{
		var diagnostics = new LoadingDiagnostics();
		diagnostics.Begin();
		// NaN, infinity, a negative value and 199.9 are all ignored as stalls, so 200 is the
		// lowest counted frame.
		foreach (var frame in new[] { double.NaN, double.PositiveInfinity, -1, 199.9 }) diagnostics.ObserveFrame(frame);
		Assert.Equal(0, diagnostics.Stalls);
		diagnostics.ObserveFrame(200);
		Assert.Contains("frames >=200 ms: 1; worst sampled frame: 200.0 ms", diagnostics.End());
		// A second End after the first returns null.
		Assert.Null(diagnostics.End());
	}

	[Fact]
	public void CoroutineGuardReportsAThrowingIteratorAndCleansUpWhenStoppedEarly()
	{
		Exception failed = null;
		bool cleaned = false, innerEnded = false;
		IEnumerator Throwing() { yield return 1; throw new InvalidOperationException("boom"); }
		var guarded = CoroutineGuard.Run(Throwing(), error => failed = error, () => cleaned = true);
		// The first MoveNext yields 1. The second reaches the throw, so the guard returns false,
		// passes the exception to the error callback and runs cleanup.
		Assert.True(guarded.MoveNext());
		Assert.False(guarded.MoveNext());
		Assert.Equal(("boom", true), (failed?.Message, cleaned));
		IEnumerator Endless() { try { while (true) yield return null; } finally { innerEnded = true; } }
		cleaned = false;
		var stopped = CoroutineGuard.Run(Endless(), error => failed = error, () => cleaned = true);
		stopped.MoveNext();
		((IDisposable)stopped).Dispose();
		Assert.True(innerEnded && cleaned);
	}
}
