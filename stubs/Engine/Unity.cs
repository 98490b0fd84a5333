// Stand-in for the Unity engine (UnityEngine), the host that runs the game and can't be had here:
// objects, components, behaviours with their messages and coroutines, the log callback, frame time,
// and EngineLoop, which plays Unity's frame loop for the example and the tests.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine;

public class Object
{
	private bool destroyed;
	public string name { get; set; }

	/// <summary>True while the object is alive, as Unity's own conversion is.</summary>
	public static implicit operator bool(Object value) => value is not null && !value.destroyed;

	public static void Destroy(Object value)
	{
		if (!value) return;
		value.destroyed = true;
		if (value is GameObject gameObject) foreach (var component in gameObject.components.ToArray()) Destroy(component);
		if (value is MonoBehaviour behaviour) behaviour.Send("OnDestroy");
	}

	public override string ToString() => $"{name} ({GetType().FullName})";
}

public sealed class GameObject : Object
{
	internal readonly List<Component> components = new();
	public Transform transform { get; }

	public GameObject(string name)
	{
		this.name = name;
		transform = AddComponent<Transform>();
	}

	/// <summary>Adds the component and, for a behaviour, sends it Awake at once.</summary>
	public T AddComponent<T>() where T : Component, new()
	{
		var component = new T { gameObject = this, name = name };
		components.Add(component);
		if (component is MonoBehaviour behaviour) { EngineLoop.Behaviours.Add(behaviour); behaviour.Send("Awake"); }
		return component;
	}
}

public class Component : Object
{
	public GameObject gameObject { get; internal set; }
	public Transform transform => gameObject.transform;
}

public sealed class Transform : Component
{
	public Vector3 position { get; set; }
	public Quaternion rotation { get; set; }
}

public class Behaviour : Component
{
	public bool enabled { get; set; } = true;
	public bool isActiveAndEnabled => enabled && this && gameObject;
}

public class MonoBehaviour : Behaviour
{
	internal bool started;
	internal readonly List<Stack<IEnumerator>> coroutines = new();

	/// <summary>Runs the routine up to its first yield at once; the frame loop steps it after that.</summary>
	public void StartCoroutine(IEnumerator routine)
	{
		var stack = new Stack<IEnumerator>();
		stack.Push(routine);
		if (EngineLoop.Step(stack)) coroutines.Add(stack);
	}

	/// <summary>Unity sends its messages to private methods, found by name.</summary>
	internal void Send(string message)
	{
		var method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
		try { method?.Invoke(this, null); }
		catch (TargetInvocationException error) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error.InnerException).Throw(); }
	}
}

public struct Vector3(float x, float y, float z)
{
	public float x = x, y = y, z = z;
}

public struct Quaternion
{
	public float x, y, z, w;
}

public class AsyncOperation
{
	internal int doneFrame;
	public bool isDone => Time.frameCount >= doneFrame;
}

public static class Time
{
	public static float unscaledDeltaTime { get; internal set; }
	public static int frameCount { get; internal set; }
}

public enum LogType { Error, Assert, Warning, Log, Exception }

public delegate void LogCallback(string condition, string stackTrace, LogType type);

public static class Application
{
	public static event LogCallback logMessageReceived;
	internal static void Log(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);
}

public static class Debug
{
	public static void LogError(object message)
	{
		Console.WriteLine($"[Error  :Unity Log] {message}");
		Application.Log(message.ToString(), new StackTrace(1, true).ToString(), LogType.Error);
	}
}

/// <summary>
/// Plays Unity's frame loop: each frame measures the real time since the last one, sends Start once
/// before a behaviour's first Update, sends Update, then steps the coroutines.
/// </summary>
public static class EngineLoop
{
	internal static readonly List<MonoBehaviour> Behaviours = new();
	private static long last = Stopwatch.GetTimestamp();

	public static void RunFrame()
	{
		long now = Stopwatch.GetTimestamp();
		Time.unscaledDeltaTime = (float)((now - last) / (double)Stopwatch.Frequency);
		last = now;
		Time.frameCount++;
		Behaviours.RemoveAll(behaviour => !behaviour);
		var live = Behaviours.FindAll(behaviour => behaviour.isActiveAndEnabled);
		foreach (var behaviour in live) if (!behaviour.started) { behaviour.started = true; behaviour.Send("Start"); }
		foreach (var behaviour in live) if (behaviour) behaviour.Send("Update");
		foreach (var behaviour in live)
			foreach (var routine in behaviour.coroutines.ToArray())
				if (behaviour && !Step(routine)) behaviour.coroutines.Remove(routine);
	}

	/// <summary>
	/// Steps a coroutine to its next yield: a yielded IEnumerator runs as a nested coroutine, and the
	/// outer one resumes when it ends. False when the coroutine has finished.
	/// </summary>
	internal static bool Step(Stack<IEnumerator> routine)
	{
		while (routine.Count > 0)
		{
			var top = routine.Peek();
			if (!top.MoveNext()) routine.Pop();
			else if (top.Current is IEnumerator nested) routine.Push(nested);
			else return true;
		}
		return false;
	}
}
