using System;

namespace ModLoader
{
	/// <summary>
	/// Marks a class whose static [ModCallback] methods and static handler fields the loader takes up.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
	public class ModManagerAttribute : Attribute
	{
	}

	/// <summary>
	/// Names a callback and sets its order (lower runs earlier). On a static method of a [ModManager] class the
	/// type says which handler it joins; on a method implementing an IOn*/IAfter* interface the interface does.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public class ModCallbackAttribute : Attribute
	{
		public EModCallbackType? Type;
		public string Name;
		public float Priority;

		public ModCallbackAttribute(string name, float priority = 0f)
		{
			Name = name;
			Priority = priority;
		}

		public ModCallbackAttribute(EModCallbackType type, string name, float priority = 0f)
		{
			Type = type;
			Name = name;
			Priority = priority;
		}
	}

	/// <summary>
	/// The callback runs after the named callback of the same handler.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	public class ModCallbackDependsOnAttribute : Attribute
	{
		public string Name;

		public ModCallbackDependsOnAttribute(string name)
		{
			Name = name;
		}
	}

	/// <summary>
	/// The callback runs before the named callback of the same handler.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	public class ModCallbackProvidesForAttribute : Attribute
	{
		public string Name;

		public ModCallbackProvidesForAttribute(string name)
		{
			Name = name;
		}
	}

	/// <summary>
	/// Describes a member for mod authors; Callbacks.GenerateDocumentation lists these.
	/// </summary>
	[AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
	public class ModDocumentationAttribute : Attribute
	{
		public string Text;

		public ModDocumentationAttribute(string text)
		{
			Text = text;
		}
	}

	/// <summary>
	/// Handler a static [ModCallback] method joins; each name is the name of a handler field.
	/// </summary>
	public enum EModCallbackType
	{
		OnUpdate,
		OnLateUpdate,
		OnQuit,
		OnMainMenuLoaded,
		OnOriginShift,
		AfterItemTypesDefined,
	}
}
