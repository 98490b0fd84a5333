// Example host: plays the mod loader's and Unity's part for the plugin. The tests join the plugin the
// same way through these methods.
using System;
using DunGen;
using Loadstone.V81;
using Unity.AI.Navigation;
using UnityEngine;

public static class Host
{
	/// <summary>As the mod loader does: the plugin added to a GameObject, which sends it Awake.</summary>
	public static LoadstonePlugin LoadPlugin() => new GameObject("BepInEx_Manager").AddComponent<LoadstonePlugin>();

	/// <summary>One round: its players, dungeon generator and two interior surfaces.</summary>
	public static RoundManager NewRound(int players)
	{
		var round = new GameObject("RoundManager").AddComponent<RoundManager>();
		round.playersManager = new GameObject("StartOfRound").AddComponent<StartOfRound>();
		round.playersManager.connectedPlayersAmount = players - 1;
		round.dungeonGenerator = new GameObject("DungeonGenerator").AddComponent<RuntimeDungeon>();
		foreach (var name in new[] { "Interior A", "Interior B" }) round.fullBakeSurfaces.Add(new GameObject(name).AddComponent<NavMeshSurface>());
		return round;
	}

	/// <summary>Runs frames until the load's last stage has run, calling beforeFrame before each.</summary>
	public static void RunUntilLoaded(RoundManager round, Action beforeFrame = null)
	{
		for (int frame = 0; frame < 10000 && !round.levelLoaded; frame++) { beforeFrame?.Invoke(); EngineLoop.RunFrame(); }
	}
}
