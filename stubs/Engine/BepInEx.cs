// Stand-in for the BepInEx mod loader, the host that loads the plugin and can't be had here: the plugin
// attribute, the plugin base with its log source and settings file, and the settings entries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
	{
		public string GUID { get; } = GUID;
		public string Name { get; } = Name;
		public string Version { get; } = Version;
	}

	public abstract class BaseUnityPlugin : MonoBehaviour
	{
		protected BaseUnityPlugin()
		{
			var info = GetType().GetCustomAttribute<BepInPlugin>();
			Logger = new ManualLogSource(info.Name);
			// The working directory is the game folder, as the host has it.
			Config = new ConfigFile(Path.Combine(Environment.CurrentDirectory, "BepInEx", "config", info.GUID + ".cfg"));
		}

		protected ManualLogSource Logger { get; }
		public ConfigFile Config { get; }
	}
}

namespace BepInEx.Logging
{
	public sealed class ManualLogSource(string sourceName)
	{
		public void LogInfo(object data) => Write("Info", data);
		public void LogWarning(object data) => Write("Warning", data);
		public void LogError(object data) => Write("Error", data);
		private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName}] {data}");
	}
}

namespace BepInEx.Configuration
{
	/// <summary>
	/// The settings file: "[Section]" and "Key = Value" lines, with "#" comments. A bound key takes the
	/// file's value, or its default when absent, and a missing key is written back to the file with its
	/// description and default.
	/// </summary>
	public sealed class ConfigFile
	{
		private readonly string path;
		private readonly Dictionary<(string Section, string Key), string> read = new();
		private readonly Dictionary<(string Section, string Key), ConfigEntryBase> entries = new();

		public ConfigFile(string path)
		{
			this.path = path;
			string section = "";
			foreach (var line in File.Exists(path) ? File.ReadAllLines(path).Select(line => line.Trim()) : [])
				if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
				else if (!line.StartsWith('#') && line.IndexOf('=') is > 0 and var at) read[(section, line[..at].Trim())] = line[(at + 1)..].Trim();
		}

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
		{
			if (entries.TryGetValue((section, key), out var known)) return (ConfigEntry<T>)known;
			var entry = new ConfigEntry<T>(defaultValue, configDescription);
			entries[(section, key)] = entry;
			if (read.TryGetValue((section, key), out var text)) entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
			else Save();
			return entry;
		}

		/// <summary>Writes every bound entry, and keeps the file's values for keys not bound yet.</summary>
		private void Save()
		{
			var text = new StringBuilder();
			foreach (var section in entries.Keys.Concat(read.Keys).Select(key => key.Section).Distinct())
			{
				text.Append($"[{section}]\n\n");
				foreach (var ((_, key), entry) in entries.Where(pair => pair.Key.Section == section))
				{
					text.Append($"## {entry.Description.Description}\n# Setting type: {entry.DefaultValue.GetType().Name}\n# Default value: {Format(entry.DefaultValue)}\n");
					if (entry.Description.AcceptableValues != null) text.Append($"# {entry.Description.AcceptableValues.ToDescriptionString()}\n");
					text.Append($"{key} = {Format(entry.BoxedValue)}\n\n");
				}
				foreach (var ((_, key), value) in read.Where(pair => pair.Key.Section == section && !entries.ContainsKey(pair.Key))) text.Append($"{key} = {value}\n\n");
			}
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text.ToString());
		}

		private static string Format(object value) => value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
	}

	public abstract class ConfigEntryBase(object defaultValue, ConfigDescription description)
	{
		public object DefaultValue { get; } = defaultValue;
		public ConfigDescription Description { get; } = description;
		public abstract object BoxedValue { get; }
	}

	public sealed class ConfigEntry<T>(T defaultValue, ConfigDescription description) : ConfigEntryBase(defaultValue, description)
	{
		private T value = defaultValue;

		/// <summary>A value outside the entry's acceptable range is clamped into it.</summary>
		public T Value
		{
			get => value;
			set => this.value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
		}

		public override object BoxedValue => value;
	}

	public sealed class ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
	{
		public string Description { get; } = description;
		public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
	}

	public abstract class AcceptableValueBase
	{
		public abstract object Clamp(object value);
		public abstract string ToDescriptionString();
	}

	public sealed class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
	{
		public override object Clamp(object value) => minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;
		public override string ToDescriptionString() => $"Acceptable value range: From {minValue} to {maxValue}";
	}
}
