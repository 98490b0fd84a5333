// Stand-in for DunGen, the dungeon generator that the game uses and that can't be had here: it lays
// out tiles over frames within a per-frame budget, places the dungeon and reports its statuses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace DunGen;

public enum GenerationStatus { NotStarted, PreProcessing, TileInjection, MainPath, Branching, BranchPruning, InstantiatingTiles, PostProcessing, Complete, Failed }

public class RuntimeDungeon : MonoBehaviour
{
	public DungeonGenerator Generator = new();

	/// <summary>Asynchronous generation runs as this behaviour's coroutine; synchronous runs to the end at once.</summary>
	public void Generate()
	{
		var routine = Generator.InnerGenerate(false);
		if (Generator.GenerateAsynchronously) StartCoroutine(routine);
		else while (routine.MoveNext()) { }
	}
}

public class DungeonGenerator
{
	private const int TileCount = 24;
	public bool GenerateAsynchronously = true;
	public float MaxAsyncFrameMilliseconds = 2f;
	public GenerationStatus Status { get; private set; }
	public Dungeon CurrentDungeon { get; private set; }
	public event Action<DungeonGenerator, GenerationStatus> OnGenerationStatusChanged;

	public void ChangeStatus(GenerationStatus status)
	{
		Status = status;
		OnGenerationStatusChanged?.Invoke(this, status);
	}

	public void Clear(bool stopCoroutines) => CurrentDungeon = null;

	/// <summary>
	/// Lays out the tiles, yielding a frame whenever this frame's work has reached the budget when
	/// asynchronous, places the dungeon and ends with one ChangeStatus(Complete).
	/// </summary>
	public IEnumerator InnerGenerate(bool isRetry)
	{
		ChangeStatus(GenerationStatus.PreProcessing);
		yield return null;
		var tiles = new List<Vector3>();
		var frame = Stopwatch.StartNew();
		ChangeStatus(GenerationStatus.MainPath);
		try
		{
			while (tiles.Count < TileCount)
			{
				tiles.Add(PlaceTile(tiles.Count));
				if (GenerateAsynchronously && frame.Elapsed.TotalMilliseconds >= MaxAsyncFrameMilliseconds) { yield return null; frame.Restart(); }
			}
		}
		finally { frame.Stop(); }
		ChangeStatus(GenerationStatus.PostProcessing);
		CurrentDungeon = new Dungeon();
		CurrentDungeon.FromProxy(tiles);
		yield return null;
		ChangeStatus(GenerationStatus.Complete);
	}

	/// <summary>Half a millisecond of work a tile, laid end to end.</summary>
	private static Vector3 PlaceTile(int index)
	{
		long until = Stopwatch.GetTimestamp() + Stopwatch.Frequency / 2000;
		while (Stopwatch.GetTimestamp() < until) { }
		return new Vector3(index * 20f, 0f, 0f);
	}
}

public class Dungeon
{
	public IReadOnlyList<Vector3> Tiles { get; private set; }
	public void FromProxy(List<Vector3> tiles) => Tiles = tiles;
}
