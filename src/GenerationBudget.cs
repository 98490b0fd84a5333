/*
 * Temporarily raises a generator's per-frame time budget during asynchronous generation with more
 * than five players and restores it afterward. Begin records the original value per settings
 * identity, matched by reference, and Restore writes it back only if the value is still the one
 * applied; RestoreAll restores every recorded entry.
 */
using System;
using System.Collections.Generic;

namespace Loadstone.V81;

internal sealed class GenerationBudget
{
	private sealed class Snapshot
	{
		internal IGenerationSettings Settings;
		internal float Original;
		internal float Applied;
	}

	private sealed class ReferenceComparer : IEqualityComparer<object>
	{
		internal static readonly ReferenceComparer Instance = new();
		public bool Equals(object x, object y) => ReferenceEquals(x, y);
		public int GetHashCode(object value) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(value);
	}

	private readonly Dictionary<object, Snapshot> active = new(ReferenceComparer.Instance);
	internal int ActiveCount => active.Count;

	internal bool Begin(IGenerationSettings settings, int totalPlayers, bool enabled, float targetMilliseconds)
	{
		if (settings?.Identity == null) return false;
		Restore(settings.Identity);
		// Any earlier entry for this identity is restored first, so repeated calls never stack.
		// Example: original 8 ms and target 12 ms raises the budget to 12; an original of 12 ms or
		// more leaves it and returns false.
		if (!enabled || totalPlayers <= 5 || !settings.Asynchronous || float.IsNaN(targetMilliseconds) || float.IsInfinity(targetMilliseconds) || targetMilliseconds is < 1f or > 16f) return false;
		float original = settings.FrameMilliseconds;
		if (float.IsNaN(original) || float.IsInfinity(original) || original <= 0f || original >= targetMilliseconds) return false;
		active.Add(settings.Identity, new() { Settings = settings, Original = original, Applied = targetMilliseconds });
		settings.FrameMilliseconds = targetMilliseconds;
		return true;
	}

	internal void Restore(object identity)
	{
		if (identity == null || !active.TryGetValue(identity, out var snapshot)) return;
		active.Remove(identity);
		// A value changed by something else since Begin is left untouched.
		if (snapshot.Settings.FrameMilliseconds == snapshot.Applied) snapshot.Settings.FrameMilliseconds = snapshot.Original;
	}

	internal void RestoreAll(Action<Exception> reportError)
	{
		// Keys are copied because Restore removes entries; one failure is reported and the rest
		// still restore.
		foreach (var identity in new List<object>(active.Keys))
			try { Restore(identity); } catch (Exception error) { reportError(error); }
	}
}
