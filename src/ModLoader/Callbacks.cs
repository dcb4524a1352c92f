/*
 * Declares the game's built-in callback handlers as static fields and can dump the whole callback
 * setup to a text file. Each handler is named after its field through nameof, so the name follows
 * the field when it is renamed; the generic handlers carry the argument types their callbacks
 * receive. GenerateDocumentation walks the mod loader's registered handlers and loaded assemblies
 * and writes one plain listing for reading by hand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Welremex;

namespace ModLoader
{
	/// <summary>
	/// The game's own callback handlers. Each field's name is the name of the interface method (IOnUpdate.OnUpdate,
	/// ...) and of the EModCallbackType member that join it.
	/// </summary>
	[ModManager]
	public static class Callbacks
	{
		/// <summary>
		/// These are built in the static initializer, so all handlers exist before any code first
		/// reads a field of Callbacks.
		/// </summary>
		public static ModCallbackHandler OnUpdateStart = new ModCallbackHandler(nameof(OnUpdateStart));
		public static ModCallbackHandler OnUpdate = new ModCallbackHandler(nameof(OnUpdate));
		public static ModCallbackHandler OnUpdateEnd = new ModCallbackHandler(nameof(OnUpdateEnd));
		public static ModCallbackHandler OnLateUpdate = new ModCallbackHandler(nameof(OnLateUpdate));
		public static ModCallbackHandler OnQuit = new ModCallbackHandler(nameof(OnQuit));
		public static ModCallbackHandler OnMainMenuLoaded = new ModCallbackHandler(nameof(OnMainMenuLoaded));
		public static ModCallbackHandler AfterItemTypesDefined = new ModCallbackHandler(nameof(AfterItemTypesDefined));
		public static ModCallbackHandler OnPlayerActivated = new ModCallbackHandler(nameof(OnPlayerActivated));
		public static ModCallbackHandler OnConnectionScreenDone = new ModCallbackHandler(nameof(OnConnectionScreenDone));
		/// <summary>
		/// The type arguments are the parameter types passed to each callback; for example
		/// OnPlayerMoved hands over two Vector3 values.
		/// </summary>
		public static ModCallbackHandler<Vector3> OnPlayerPositionReceived = new ModCallbackHandler<Vector3>(nameof(OnPlayerPositionReceived));
		public static ModCallbackHandler<Vector3, Vector3> OnPlayerMoved = new ModCallbackHandler<Vector3, Vector3>(nameof(OnPlayerMoved));
		public static ModCallbackHandler<Welremex.Vector3Int> OnOriginShift = new ModCallbackHandler<Welremex.Vector3Int>(nameof(OnOriginShift));
		public static ModCallbackHandler<FileTable.FileDatabase.Entry, ByteBuilder> OnFileLoaded = new ModCallbackHandler<FileTable.FileDatabase.Entry, ByteBuilder>(nameof(OnFileLoaded));
		public static ModCallbackHandler<string, JToken> OnNetworkButtonPress = new ModCallbackHandler<string, JToken>(nameof(OnNetworkButtonPress));
		public static ModCallbackHandler<ItemTypes.ItemType> OnItemTypeRegistered = new ModCallbackHandler<ItemTypes.ItemType>(nameof(OnItemTypeRegistered));
		public static ModCallbackHandler<List<ModDescription>> AfterModsLoaded = new ModCallbackHandler<List<ModDescription>>(nameof(AfterModsLoaded));

		/// <summary>
		/// Writes debug/callbacks.txt: every handler with its callbacks in run order, then every member carrying
		/// a [ModDocumentation] text.
		/// </summary>
		public static void GenerateDocumentation()
		{
			var text = new StringBuilder();
			// Handlers are sorted by name with ordinal comparison, so the listing order does not
			// depend on culture.
			foreach (var handler in ModLoader.Handlers.Values.OrderBy(h => h.Name, StringComparer.Ordinal))
			{
				text.AppendLine(handler.Name);
				foreach (var (_, description) in handler.Callbacks)
				{
					text.Append("\t").Append(description.Priority).Append("\t").AppendLine(description.Name);
				}
			}
			text.AppendLine();
			foreach (Assembly assembly in ModLoader.Assemblies)
			{
				foreach (Type type in ModLoader.GetLoadableTypes(assembly))
				{
					// DeclaredOnly keeps inherited members from being listed again under every
					// derived type, and NonPublic with Instance brings in private and instance
					// members as well.
					const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly;
					foreach (MemberInfo member in type.GetMembers(all))
					{
						// A member with several ModDocumentation attributes gives one line per
						// text.
						foreach (var doc in member.GetCustomAttributes<ModDocumentationAttribute>())
						{
							text.Append(type.FullName).Append('.').Append(member.Name).Append(": ").AppendLine(doc.Text);
						}
					}
				}
			}
			// Paths are relative to the working directory; CreateDirectory does nothing if debug
			// already exists, and WriteAllText replaces any earlier file.
			Directory.CreateDirectory("debug");
			File.WriteAllText("debug/callbacks.txt", text.ToString());
			Log.Write("Wrote debug/callbacks.txt");
		}
	}
}
