// Example: loads the plugin, plays one level load with the number of players given (default 8), then
// disconnects and unloads the plugin. The plugin's own log lines are what to read.
using System;
using System.Linq;
using UnityEngine;

int players = args.Length > 0 ? int.Parse(args[0]) : 8;
// The game's assembly is loaded before the plugin, as the mod loader has it.
Console.WriteLine($"Example: game assembly {typeof(RoundManager).Assembly.GetName().Name} loaded; {players} players.");
var plugin = Host.LoadPlugin();
var network = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
var round = Host.NewRound(players);
var generator = round.dungeonGenerator.Generator;
EngineLoop.RunFrame();
Console.WriteLine($"Example: MaxAsyncFrameMilliseconds {generator.MaxAsyncFrameMilliseconds} before generation.");
round.GenerateNewFloor();
Console.WriteLine($"Example: MaxAsyncFrameMilliseconds {generator.MaxAsyncFrameMilliseconds} during generation.");
var seen = round.fullBakeSurfaces.Select(surface => surface.navMeshData).ToArray();
Host.RunUntilLoaded(round, () =>
{
	for (int i = 0; i < seen.Length; i++)
		if (seen[i] != round.fullBakeSurfaces[i].navMeshData)
			Console.WriteLine($"Example: frame {Time.frameCount}, generation {generator.Status}: {round.fullBakeSurfaces[i].name} has navmesh data {seen[i] = round.fullBakeSurfaces[i].navMeshData}.");
});
Console.WriteLine($"Example: MaxAsyncFrameMilliseconds {generator.MaxAsyncFrameMilliseconds} after generation; level loaded: {round.levelLoaded}.");
foreach (var surface in round.fullBakeSurfaces) Console.WriteLine($"Example: {surface.name}: navmesh data {surface.navMeshData}, registered {surface.navMeshDataInstance.valid}.");
network.SetInstanceValuesBackToDefault();
Console.WriteLine("Example: disconnected; unloading the plugin.");
UnityEngine.Object.Destroy(plugin);
