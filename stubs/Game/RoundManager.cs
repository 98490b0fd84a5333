// Stand-in for the game's round classes (the game itself can't be had here): the level loading that the
// plugin patches, its stages, the players count and the disconnect.
using System.Collections;
using System.Collections.Generic;
using DunGen;
using Unity.AI.Navigation;
using UnityEngine;

public class RoundManager : MonoBehaviour
{
	public RuntimeDungeon dungeonGenerator;
	public StartOfRound playersManager;
	public List<NavMeshSurface> fullBakeSurfaces = new();
	public bool levelLoaded;

	public void GenerateNewFloor()
	{
		levelLoaded = false;
		dungeonGenerator.Generator.OnGenerationStatusChanged += Generator_OnGenerationStatusChanged;
		dungeonGenerator.Generate();
	}

	private void Generator_OnGenerationStatusChanged(DungeonGenerator generator, GenerationStatus status)
	{
		if (status != GenerationStatus.Complete) return;
		generator.OnGenerationStatusChanged -= Generator_OnGenerationStatusChanged;
		FinishGeneratingLevel();
	}

	public void FinishGeneratingLevel()
	{
		BakeDunGenNavMesh();
		StartCoroutine(LoadLevelObjects());
	}

	/// <summary>The later stages run on the frames after FinishGeneratingLevel has returned.</summary>
	private IEnumerator LoadLevelObjects()
	{
		yield return null;
		SpawnOutsideHazards();
		SetLevelObjectVariables();
		yield return null;
		SpawnScrapInLevel();
		RefreshEnemiesList();
		levelLoaded = true;
	}

	public void BakeDunGenNavMesh() { foreach (var surface in fullBakeSurfaces) surface.BuildNavMesh(); }
	public void SpawnOutsideHazards() { }
	public void SetLevelObjectVariables() => Debug.LogError("Cannot set picture material");
	public void SpawnScrapInLevel() { }
	public void RefreshEnemiesList() { }
	private void OnDestroy() { }
}

public class StartOfRound : MonoBehaviour
{
	/// <summary>The other players, without the local one.</summary>
	public int connectedPlayersAmount;
}

public class GameNetworkManager : MonoBehaviour
{
	/// <summary>What a disconnect calls; the game resets its session here, which the stand-in has none of.</summary>
	public void SetInstanceValuesBackToDefault() { }
}
