// Stand-in for Unity's navmesh (UnityEngine.AI) and its NavMeshSurface package (Unity.AI.Navigation),
// engine parts that can't be had here: a surface collects its sources and builds its data, at once or
// over frames, and registers it; no real navmesh is computed.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace UnityEngine.AI
{
	public sealed class NavMeshData(int agentTypeID) : Object
	{
		public int agentTypeID { get; } = agentTypeID;
		public Vector3 position { get; set; }
		public Quaternion rotation { get; set; }
		internal AsyncOperation update;
	}

	public struct NavMeshBuildSettings
	{
		public int agentTypeID { get; set; }
	}

	public struct NavMeshDataInstance
	{
		public bool valid { get; internal set; }
	}

	public static class NavMeshBuilder
	{
		/// <summary>Stops the data's pending update, which then counts as done.</summary>
		public static void Cancel(NavMeshData data) { if (data.update != null) data.update.doneFrame = Time.frameCount; }
	}
}

namespace Unity.AI.Navigation
{
	public class NavMeshSurface : MonoBehaviour
	{
		public int agentTypeID { get; set; }
		public NavMeshData navMeshData { get; set; }
		public NavMeshDataInstance navMeshDataInstance { get; private set; }

		public NavMeshBuildSettings GetBuildSettings() => new() { agentTypeID = agentTypeID };

		/// <summary>Builds new data from the collected sources at once and registers it.</summary>
		public void BuildNavMesh()
		{
			CollectSources();
			var data = new NavMeshData(agentTypeID) { position = transform.position, rotation = transform.rotation, name = gameObject.name };
			RemoveData();
			navMeshData = data;
			if (isActiveAndEnabled) AddData();
		}

		/// <summary>Builds into the given data; the operation is done on the next frame.</summary>
		public AsyncOperation UpdateNavMesh(NavMeshData data)
		{
			CollectSources();
			return data.update = new AsyncOperation { doneFrame = Time.frameCount + 1 };
		}

		public void AddData() { if (!navMeshDataInstance.valid && navMeshData) navMeshDataInstance = new() { valid = true }; }
		public void RemoveData() => navMeshDataInstance = default;

		private List<Component> CollectSources() => new(gameObject.components);
	}
}
