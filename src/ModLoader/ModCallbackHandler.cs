using System;
using System.Collections.Generic;
using Welremex;

namespace ModLoader
{
	/// <summary>
	/// Name, order and ordering constraints of one registered callback.
	/// </summary>
	public class ModCallbackDescription
	{
		public string Name;
		public float Priority;
		public List<string> DependsOn = new List<string>();
		public List<string> ProvidesFor = new List<string>();

		public ModCallbackDescription(string name, float priority = 0f)
		{
			Name = name;
			Priority = priority;
		}
	}

	/// <summary>
	/// One callback list. AddCallback appends; Sort puts the list in priority order, with each callback after what
	/// it depends on and before what it provides for.
	/// </summary>
	public abstract class ModCallbackHandlerBase
	{
		public string Name;
		readonly List<(Delegate callback, ModCallbackDescription description)> Entries = new List<(Delegate, ModCallbackDescription)>();
		volatile Delegate[] ordered = System.Array.Empty<Delegate>();

		protected ModCallbackHandlerBase(string name)
		{
			Name = name;
		}

		/// <summary>
		/// Delegate type the loader builds for a method that joins this handler.
		/// </summary>
		public abstract Type DelegateType { get; }

		public IReadOnlyList<(Delegate callback, ModCallbackDescription description)> Callbacks => Entries;

		public void AddDelegate(Delegate callback, ModCallbackDescription description)
		{
			lock (Entries)
			{
				Entries.Add((callback, description));
				ordered = ToArray();
			}
		}

		public void Sort()
		{
			lock (Entries)
			{
				var byPriority = new List<(Delegate callback, ModCallbackDescription description)>(Entries);
				// List.Sort is not stable, so equal priorities keep their registration order through the index.
				var index = new Dictionary<ModCallbackDescription, int>();
				for (int i = 0; i < byPriority.Count; i++)
				{
					index[byPriority[i].description] = i;
				}
				byPriority.Sort((a, b) =>
				{
					int comparison = a.description.Priority.CompareTo(b.description.Priority);
					return comparison != 0 ? comparison : index[a.description].CompareTo(index[b.description]);
				});

				// For each entry the entries that must run before it; unknown names are ignored.
				int count = byPriority.Count;
				var byName = new Dictionary<string, List<int>>();
				var before = new List<int>[count];
				for (int i = 0; i < count; i++)
				{
					before[i] = new List<int>();
					string name = byPriority[i].description.Name;
					if (name == null)
					{
						continue;
					}
					if (!byName.TryGetValue(name, out var indices))
					{
						byName[name] = indices = new List<int>();
					}
					indices.Add(i);
				}
				for (int i = 0; i < count; i++)
				{
					var description = byPriority[i].description;
					foreach (string name in description.DependsOn)
					{
						if (byName.TryGetValue(name, out var indices))
						{
							before[i].AddRange(indices);
						}
					}
					foreach (string name in description.ProvidesFor)
					{
						if (byName.TryGetValue(name, out var indices))
						{
							foreach (int j in indices)
							{
								before[j].Add(i);
							}
						}
					}
				}

				// Entries go in priority order; each first pulls in, in their own priority order, the entries it
				// has to wait for, so a dependency moves up to its dependant rather than the dependant down.
				var state = new byte[count];
				Entries.Clear();
				void Place(int i)
				{
					if (state[i] == 2)
					{
						return;
					}
					if (state[i] == 1)
					{
						Log.WriteWarning($"Callback ordering cycle in {Name} at {byPriority[i].description.Name}");
						return;
					}
					state[i] = 1;
					before[i].Sort();
					foreach (int j in before[i])
					{
						Place(j);
					}
					state[i] = 2;
					Entries.Add(byPriority[i]);
				}
				for (int i = 0; i < count; i++)
				{
					Place(i);
				}
				ordered = ToArray();
			}
		}

		Delegate[] ToArray()
		{
			var callbacks = new Delegate[Entries.Count];
			for (int i = 0; i < callbacks.Length; i++)
			{
				callbacks[i] = Entries[i].callback;
			}
			return callbacks;
		}

		/// <summary>
		/// The callbacks in run order; a new array after each change, so a callback may add callbacks while it runs.
		/// </summary>
		protected Delegate[] Ordered => ordered;

		/// <summary>
		/// Each callback runs in its own try, so one failing callback doesn't stop the others.
		/// </summary>
		protected void Report(Exception e, int index)
		{
			string name;
			lock (Entries)
			{
				name = index < Entries.Count ? Entries[index].description.Name : index.ToString();
			}
			Log.WriteException($"Exception in callback {name} of {Name}", e);
		}
	}

	public class ModCallbackHandler : ModCallbackHandlerBase
	{
		public ModCallbackHandler(string name) : base(name)
		{
		}

		public override Type DelegateType => typeof(Action);

		public void AddCallback(Action callback, ModCallbackDescription description) => AddDelegate(callback, description);

		public void Invoke()
		{
			Delegate[] callbacks = Ordered;
			for (int i = 0; i < callbacks.Length; i++)
			{
				try
				{
					((Action)callbacks[i])();
				}
				catch (Exception e)
				{
					Report(e, i);
				}
			}
		}
	}

	public class ModCallbackHandler<T> : ModCallbackHandlerBase
	{
		public ModCallbackHandler(string name) : base(name)
		{
		}

		public override Type DelegateType => typeof(Action<T>);

		public void AddCallback(Action<T> callback, ModCallbackDescription description) => AddDelegate(callback, description);

		public void Invoke(T value)
		{
			Delegate[] callbacks = Ordered;
			for (int i = 0; i < callbacks.Length; i++)
			{
				try
				{
					((Action<T>)callbacks[i])(value);
				}
				catch (Exception e)
				{
					Report(e, i);
				}
			}
		}
	}

	public class ModCallbackHandler<T1, T2> : ModCallbackHandlerBase
	{
		public ModCallbackHandler(string name) : base(name)
		{
		}

		public override Type DelegateType => typeof(Action<T1, T2>);

		public void AddCallback(Action<T1, T2> callback, ModCallbackDescription description) => AddDelegate(callback, description);

		public void Invoke(T1 first, T2 second)
		{
			Delegate[] callbacks = Ordered;
			for (int i = 0; i < callbacks.Length; i++)
			{
				try
				{
					((Action<T1, T2>)callbacks[i])(first, second);
				}
				catch (Exception e)
				{
					Report(e, i);
				}
			}
		}
	}
}
