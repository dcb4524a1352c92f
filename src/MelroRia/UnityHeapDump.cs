using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Welremex;
using UnityEngine.Profiling;

namespace MelroRia
{
	/// <summary>
	/// Writes a memory report to debug/: the heap totals, then every static field of the game's own
	/// types that holds a collection, largest first, to show what keeps memory alive.
	/// </summary>
	public static class UnityHeapDump
	{
		public static void Create()
		{
			var roots = new List<(string name, long count, string type)>();
			foreach (Type type in typeof(UnityHeapDump).Assembly.GetTypes())
			{
				if (type.ContainsGenericParameters)
					continue;
				foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (field.IsLiteral)
						continue;
					object value;
					try
					{
						value = field.GetValue(null);
					}
					catch (Exception)
					{
						// A type whose static constructor fails is left out of the report.
						continue;
					}
					long count = value is Array array ? array.LongLength : value is ICollection collection ? collection.Count : -1;
					if (count >= 0)
						roots.Add(($"{type.FullName}.{field.Name}", count, value.GetType().Name));
				}
			}
			roots.Sort((a, b) => b.count.CompareTo(a.count));

			var text = new StringBuilder();
			text.AppendLine($"Heap dump {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
			text.AppendLine($"GC used/heap bytes: {Profiler.GetMonoUsedSizeLong()} / {Profiler.GetMonoHeapSizeLong()}");
			text.AppendLine($"Allocated/reserved bytes: {Profiler.GetTotalAllocatedMemoryLong()} / {Profiler.GetTotalReservedMemoryLong()}");
			text.AppendLine($"GC collections (gen0, gen1, gen2): {GC.CollectionCount(0)}, {GC.CollectionCount(1)}, {GC.CollectionCount(2)}");
			text.AppendLine();
			text.AppendLine("Static collections (elements, field, type):");
			foreach (var root in roots)
				text.AppendLine($"{root.count}\t{root.name}\t{root.type}");

			Directory.CreateDirectory("debug");
			string path = $"debug/heapdump_{DateTime.Now:yyyyMMdd_HHmmss}.txt";
			File.WriteAllText(path, text.ToString());
			Log.Write($"Wrote heap dump to {path}");
		}
	}
}
