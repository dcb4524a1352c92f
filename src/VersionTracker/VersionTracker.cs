using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using Welremex;

/// <summary>
/// Version numbers and the updaters that run once when the stored client version is older than theirs.
/// </summary>
public static class VersionTracker
{
	/// <summary>
	/// Four parts: major, minor, build, revision. -1 marks a part left open ("0.10.3" is 0.10.3.-1).
	/// </summary>
	public struct Version : IComparable<Version>
	{
		int major, minor, build, revision;

		public Version(int major, int minor, int build, int revision)
		{
			this.major = major;
			this.minor = minor;
			this.build = build;
			this.revision = revision;
		}

		public byte Major => (byte)major;
		public byte Minor => (byte)minor;
		public byte Build => (byte)build;

		public int this[int index]
		{
			get
			{
				switch (index)
				{
					case 0: return major;
					case 1: return minor;
					case 2: return build;
					case 3: return revision;
					default: throw new ArgumentOutOfRangeException(nameof(index));
				}
			}
			set
			{
				switch (index)
				{
					case 0: major = value; break;
					case 1: minor = value; break;
					case 2: build = value; break;
					case 3: revision = value; break;
					default: throw new ArgumentOutOfRangeException(nameof(index));
				}
			}
		}

		/// <summary>
		/// One to four dot-separated numbers; missing parts become -1.
		/// </summary>
		public static bool TryParse(string text, out Version version)
		{
			version = new Version(-1, -1, -1, -1);
			string[] parts = text?.Trim().Split('.');
			if (parts == null || parts.Length == 0 || parts.Length > 4)
			{
				return false;
			}
			for (int i = 0; i < parts.Length; i++)
			{
				if (!int.TryParse(parts[i], out int part) || part < 0)
				{
					return false;
				}
				version[i] = part;
			}
			return true;
		}

		/// <summary>
		/// Part by part; an open part (-1) sorts before every number.
		/// </summary>
		public int CompareTo(Version other)
		{
			for (int i = 0; i < 4; i++)
			{
				int compared = this[i].CompareTo(other[i]);
				if (compared != 0)
				{
					return compared;
				}
			}
			return 0;
		}

		public bool IsNewerThan(Version other) => CompareTo(other) > 0;

		/// <summary>
		/// Equal in every part up to the first part open in either version: 0.10.3.2 is a sub version of 0.10.3.-1.
		/// </summary>
		public bool IsSubVersionOf(Version other)
		{
			for (int i = 0; i < 4 && this[i] >= 0 && other[i] >= 0; i++)
			{
				if (this[i] != other[i])
				{
					return false;
				}
			}
			return true;
		}

		public override string ToString()
		{
			string text = major.ToString();
			for (int i = 1; i < 4 && this[i] >= 0; i++)
			{
				text += "." + this[i];
			}
			return text;
		}
	}

	static readonly SortedList<Version, Action> updaters = new SortedList<Version, Action>();

	public static void RegisterUpdater(Version version, Action updater) => updaters[version] = updater;

	/// <summary>
	/// Runs, oldest first, the updaters newer than the version stored at path (all of them when none is stored)
	/// and not newer than current, then stores current there as {"version": "a.b.c.d"}.
	/// </summary>
	public static void CheckVersion(string path, Version current)
	{
		Version stored = new Version(-1, -1, -1, -1);
		if (File.Exists(path))
		{
			if (!Version.TryParse(JSONHelper.DeserializeToToken(path)?.Value<string>("version"), out stored))
			{
				Log.WriteWarning($"Unreadable client version in {path}");
			}
		}
		Log.Write($"Client version {current}, last run {(stored[0] < 0 ? "none" : stored.ToString())}");
		foreach (KeyValuePair<Version, Action> updater in updaters)
		{
			if (updater.Key.IsNewerThan(stored) && !updater.Key.IsNewerThan(current))
			{
				updater.Value();
			}
		}
		Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
		JSONHelper.SerializeToken(path, new JObject { ["version"] = current.ToString() });
	}
}
