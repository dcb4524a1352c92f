using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using ModLoaderInterfaces;
using Shared;
using static Shared.WorldConfigFile;
using Welremex;

namespace ModLoader
{
	/// <summary>
	/// Finds the callbacks of the game's assembly and of the client mods, registers them with their handlers in
	/// order, and reads the installed mods for the world menus.
	/// </summary>
	public static class ModLoader
	{
		/// <summary>
		/// Every handler by its field name.
		/// </summary>
		public static readonly Dictionary<string, ModCallbackHandlerBase> Handlers = new Dictionary<string, ModCallbackHandlerBase>();
		public static readonly List<Assembly> Assemblies = new List<Assembly>();
		public static readonly List<ModDescription> LoadedMods = new List<ModDescription>();
		static bool initialized;

		public static void Initialize()
		{
			if (initialized)
			{
				return;
			}
			initialized = true;
			Assembly game = typeof(ModLoader).Assembly;
			LoadAssembly(game, string.IsNullOrEmpty(game.Location) ? AppContext.BaseDirectory : game.Location);

			foreach (var (file, mod) in IO.ModInfoFiles.ReadAll(null))
			{
				if (mod.clientassemblies == null || mod.clientassemblies.Length == 0)
				{
					continue;
				}
				if (!mod.IsCompatible())
				{
					Log.WriteWarning($"Skipping mod {mod.name}: not compatible with this version");
					continue;
				}
				var loaded = new ModDescription { Info = mod, Folder = file.Folder };
				foreach (string relative in mod.clientassemblies)
				{
					string path = Path.GetFullPath(Path.Combine(file.Folder, relative));
					try
					{
						Assembly assembly = Assembly.LoadFrom(path);
						loaded.Assemblies.Add(assembly);
						LoadAssembly(assembly, path);
					}
					catch (Exception e)
					{
						Log.WriteException($"Failed loading {path} of mod {mod.name}", e);
					}
				}
				LoadedMods.Add(loaded);
			}
			Callbacks.AfterModsLoaded.Invoke(LoadedMods);
		}

		/// <summary>
		/// Registers one assembly: first its handler fields (consumers may add to them while being created), then
		/// its static callbacks and consumers; sorts every handler and runs the assembly's own OnAssemblyLoaded.
		/// </summary>
		static void LoadAssembly(Assembly assembly, string path)
		{
			Assemblies.Add(assembly);
			Type[] types = GetLoadableTypes(assembly);
			const BindingFlags statics = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly;
			var managers = types.Where(type => !type.ContainsGenericParameters && type.IsDefined(typeof(ModManagerAttribute), false)).ToList();
			foreach (Type type in managers)
			{
				foreach (FieldInfo field in type.GetFields(statics))
				{
					if (!typeof(ModCallbackHandlerBase).IsAssignableFrom(field.FieldType) || field.FieldType.IsAbstract)
					{
						continue;
					}
					var handler = (ModCallbackHandlerBase)field.GetValue(null);
					if (handler == null)
					{
						handler = (ModCallbackHandlerBase)Activator.CreateInstance(field.FieldType, field.Name);
						field.SetValue(null, handler);
					}
					if (!Handlers.TryAdd(field.Name, handler))
					{
						Log.WriteWarning($"Handler {type.FullName}.{field.Name} has the name of another handler; only the first takes callbacks");
					}
				}
			}

			var assemblyLoaded = new ModCallbackHandler<string>(nameof(IOnAssemblyLoaded.OnAssemblyLoaded));
			foreach (Type type in managers)
			{
				foreach (MethodInfo method in type.GetMethods(statics))
				{
					var attribute = method.GetCustomAttribute<ModCallbackAttribute>();
					if (attribute?.Type == null)
					{
						continue;
					}
					Register(Handlers.GetValueOrDefault(attribute.Type.Value.ToString()), null, method, method, type);
				}
			}
			foreach (Type type in types)
			{
				if (type.IsAbstract || type.IsInterface || type.ContainsGenericParameters || !typeof(IModCallbackConsumer).IsAssignableFrom(type))
				{
					continue;
				}
				if (typeof(UnityEngine.Object).IsAssignableFrom(type))
				{
					Log.WriteWarning($"Not creating {type.FullName}: engine objects can't be callback consumers");
					continue;
				}
				object consumer;
				try
				{
					consumer = Activator.CreateInstance(type, true);
				}
				catch (Exception e)
				{
					Log.WriteException($"Failed creating callback consumer {type.FullName}", e);
					continue;
				}
				foreach (Type contract in type.GetInterfaces())
				{
					if (contract.Namespace != nameof(ModLoaderInterfaces) || contract == typeof(IModCallbackConsumer))
					{
						continue;
					}
					InterfaceMapping map = type.GetInterfaceMap(contract);
					for (int i = 0; i < map.InterfaceMethods.Length; i++)
					{
						string name = map.InterfaceMethods[i].Name;
						ModCallbackHandlerBase handler = contract == typeof(IOnAssemblyLoaded) ? assemblyLoaded : Handlers.GetValueOrDefault(name);
						Register(handler, consumer, map.InterfaceMethods[i], map.TargetMethods[i], type);
					}
				}
			}
			foreach (var handler in Handlers.Values)
			{
				handler.Sort();
			}
			assemblyLoaded.Sort();
			assemblyLoaded.Invoke(path);
			Log.Write($"Loaded callbacks of {assembly.GetName().Name}: {Handlers.Values.Sum(handler => handler.Callbacks.Count)} in {Handlers.Count} handlers");
		}

		/// <summary>
		/// The attributes are read from the implementing method; the delegate calls through the interface method.
		/// </summary>
		static void Register(ModCallbackHandlerBase handler, object target, MethodInfo called, MethodInfo declared, Type type)
		{
			if (handler == null)
			{
				Log.WriteWarning($"No callback handler named for {type.FullName}.{declared.Name}");
				return;
			}
			Delegate callback = target == null
				? Delegate.CreateDelegate(handler.DelegateType, called, false)
				: Delegate.CreateDelegate(handler.DelegateType, target, called, false);
			if (callback == null)
			{
				Log.WriteError($"{type.FullName}.{declared.Name} doesn't match the parameters of handler {handler.Name}");
				return;
			}
			var attribute = declared.GetCustomAttribute<ModCallbackAttribute>();
			var description = new ModCallbackDescription(attribute?.Name ?? type.FullName + "." + declared.Name, attribute?.Priority ?? 0f);
			description.DependsOn.AddRange(declared.GetCustomAttributes<ModCallbackDependsOnAttribute>().Select(a => a.Name));
			description.ProvidesFor.AddRange(declared.GetCustomAttributes<ModCallbackProvidesForAttribute>().Select(a => a.Name));
			handler.AddDelegate(callback, description);
		}

		public static Type[] GetLoadableTypes(Assembly assembly)
		{
			try
			{
				return assembly.GetTypes();
			}
			catch (ReflectionTypeLoadException e)
			{
				return e.Types.Where(type => type != null).ToArray();
			}
		}

		/// <summary>
		/// Reads every installed mod description (gamedata/mods and the workshop folders) and the world's
		/// worldconfig.json; a null path, or a world without a config, gives a new config.
		/// </summary>
		public static Task<ModLoadingState> GetModSettings(string worldPath, List<(ulong id, string path)> workshopFolders)
		{
			return Task.Run(() =>
			{
				var state = new ModLoadingState();
				state.ModDescriptions.AddRange(IO.ModInfoFiles.ReadAll(workshopFolders));
				state.WorldConfigFile = (worldPath == null ? null : WorldConfigFile.Deserialize(worldPath)) ?? new WorldConfigFile();
				return state;
			});
		}
	}

	/// <summary>
	/// The installed mods and a world's mod configuration, as the world menus show and change them.
	/// </summary>
	public class ModLoadingState
	{
		public List<(ModInfoFile, ModInfoJSONContent.ModDescription)> ModDescriptions = new List<(ModInfoFile, ModInfoJSONContent.ModDescription)>();
		public WorldConfigFile WorldConfigFile;

		public bool TryGetModByName(string name, out ModInfoJSONContent.ModDescription mod)
		{
			foreach (var (_, description) in ModDescriptions)
			{
				if (description.name == name)
				{
					mod = description;
					return true;
				}
			}
			mod = null;
			return false;
		}

		/// <summary>
		/// Where a description was read from; WorkshopID is 0 outside the workshop.
		/// </summary>
		public class ModInfoFile
		{
			public string Path;
			public string Folder;
			public ulong WorkshopID;
		}
	}

	/// <summary>
	/// A client mod whose assemblies were loaded.
	/// </summary>
	public class ModDescription
	{
		public ModInfoJSONContent.ModDescription Info;
		public string Folder;
		public List<Assembly> Assemblies = new List<Assembly>();
	}

	/// <summary>
	/// Particle kinds the server sends as a byte.
	/// </summary>
	public enum EParticleType : byte
	{
		TrailDefault,
		TrailToNPC,
	}
}
