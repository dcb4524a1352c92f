/*
 * Holds the audio mapping data: named clip collections, each with a range and a file list, plus a
 * name-to-ID map and day/night ambient pairs.
 */
using System.Collections.Generic;
using System.ComponentModel;
using NetworkUI;
using UnityEngine;
using UnityEngine.SceneManagement;
using NetworkUI.Items;

namespace Shared
{
	public static class Packets
	{
		public class AudioMapping
		{
			public Dictionary<string, ClipCollection> Entries;
			public Dictionary<string, uint> AudioNameMapping;
			public List<AmbientEntry> AmbientEntries;

			public enum EGroupType : byte
			{
				None = 0,
				Master,
				Ingame,
				Effects,
				Menu,
				AmbientLoop,
				BlockEditing,
				Combat,
				BlockLoop,
				WaterEffects,
			}

			public struct FileEntry
			{
				/// <summary>
				/// Serializers that follow the ShouldSerialize naming convention never write path.
				/// DefaultValue only describes defaults: a new FileEntry still has audioGroup None,
				/// isThreeD false and volume 0.
				/// </summary>
				public bool ShouldSerializepath() { return false; }

				[DefaultValue(EGroupType.Master)]
				public EGroupType audioGroup;

				[DefaultValue(true)]
				public bool isThreeD;

				[DefaultValue(1f)]
				public float volume;

				[DefaultValue(ECachedFileType.OggRaw)]
				public ECachedFileType fileType;

				public string path;

				public int fileID;
			}

			public struct AmbientEntry
			{
				public string dayAudioType;
				public string nightAudioType;
			}

			public struct ClipCollection
			{
				public List<FileEntry> Files;
				public float Range;
			}
		}
	}
}
