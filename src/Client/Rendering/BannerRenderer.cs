/*
 * Collects the banners of every colony whose group has a banner safe radius, keeps up to 16 of
 * them whose safe-radius box lies inside the camera frustum, and records one draw that hands them
 * to the banner material through a command buffer. RenderPass does all the work on each call, and
 * only while the held item is the banner tool or has the banner behaviour. Reset must have run
 * first so the shader property IDs are set. The banner list, the property block and the two
 * 16-slot vector arrays are static and reused across calls.
 */
using Welremex.Collections.Native;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using StructList = Welremex.Collections.StructList<Client.Rendering.BannerRenderer.BannerPosition>;

namespace Client.Rendering
{
	[ModLoader.ModManager]
	public static class BannerRenderer
	{
		/// <summary>
		/// One candidate banner per call: its block position, its colony group's safe radius, its
		/// squared distance to the player in floating-origin space, and whether its colony has any
		/// NPCs.
		/// </summary>
		public struct BannerPosition
		{
			public Welremex.Vector3Int Position;
			public int               SafeRadius;
			public float             PlayerDistanceSqrd;
			public bool              IsActive;
		}

		/// <summary>
		/// Upper bound on the number of banners uploaded, and the length of the two per-banner
		/// arrays at the end of the class.
		/// </summary>
		private const int CLOSEPASS_MAX = 16;

		private static MaterialPropertyBlock propertyBlock;
		private static int                   prop_BannerPassCount;
		private static int                   prop_BannerPassPositions;
		private static int                   prop_BannerPassData;
		private static int                   prop_BannerTypeColors;

		private static          StructList banners;
		public static bool ShouldRender => Inventory.GetSelectedType() == BlockTypes.BuiltinBlocks.Indices.bannertool || ItemTypes.GetType(Inventory.GetSelectedType()).HasBehaviour("banner");

		public static void RenderPass
		(
			UnsafeNativeArray<Plane, Welremex.Collections.Native.UnsafePersistentAllocator> frustrum, CommandBuffer buffer,
			Vector3 playerPos
		)
		{
			if (ShouldRender == false)
				return;

			// Reused between calls and cleared so no values from the previous draw carry over.
			if (propertyBlock == null)
				propertyBlock = new MaterialPropertyBlock();
			else propertyBlock.Clear();

			// The static list keeps its allocation across calls and is only emptied; 10 is just
			// its first capacity.
			if (banners.IsAllocated)
				banners.ClearBlittables();
			else banners = new StructList(10);

			Welremex.Collections.StructList<Colony> colonies = GameManager.WorldContext.Colonies;
			for (int i = 0; i < colonies.Count; i++)
			{
				ref Colony colony   = ref colonies.GetAt(i);
				// Colonies without a group give null here and are skipped, as are colonies with no
				// banner array.
				int?       safeRadius = colony.ColonyGroup?.BannerSafeRadius;
				if (safeRadius == null)
					continue;
				// This local hides the static list inside the loop, so the Add below names the
				// static field explicitly.
				var banners = colony.Banners;
				if (banners == null)
					continue;

				bool isActive = colony.NPCCount > 0;
				for (int j = 0; j < banners.Length; j++)
				{
					Colony.Banner banner = banners[j];
					BannerRenderer.banners.Add
					(
						new BannerPosition()
						{
							Position           = banner.Position,
							SafeRadius         = safeRadius.Value,
							PlayerDistanceSqrd = (FloatingOrigin.RealToFake(banner.Position).Vector - playerPos).sqrMagnitude,
							IsActive           = isActive
						}
					);
				}
			}

			if (banners.Count == 0)
				return;

			// Sorting nearest-first is only needed above 16 banners; with 16 or fewer, every
			// visible banner fits in the arrays and order does not matter.
			if (banners.Count > CLOSEPASS_MAX)
			{
				banners.Sort
				(
					(a,
					 b) =>
					{
						return a.PlayerDistanceSqrd.CompareTo(b.PlayerDistanceSqrd);
					}
				);
			}

			int numClose = 0;
			for (int i = 0; i < banners.Count; i++)
			{
				Vector3 worldPos = FloatingOrigin.RealToFake(banners[i].Position).Vector;
				int     safeRadius = banners[i].SafeRadius;
				
				// The box is centred on the banner and its side is twice the safe radius, so a
				// radius of 20 gives a 40-unit cube. Banners whose box fails the frustum test are
				// skipped and take no slot.
				UnityEngine.Bounds newBounds = new UnityEngine.Bounds(worldPos, ((float)(safeRadius * 2)) * UnityEngine.Vector3.one);
				if (!Welremex.Math.TestPlanesAABB(frustrum, newBounds.min, newBounds.max))
					continue;

				bannerPassPositions[numClose] = new Vector4(worldPos.x, worldPos.y, worldPos.z, 0);
				// x holds the safe radius plus 0.55, y is 2.1 for a colony with NPCs and 1.1 for
				// one without, and z and w are zero. Slots past numClose keep the values written
				// on earlier calls.
				bannerPassData[numClose++] = new Vector4(safeRadius + 0.55f, banners[i].IsActive ? 2.1f : 1.1f, 0f, 0f);
				// Stops at 16 slots; because a longer list was sorted, those slots hold the
				// nearest visible banners.
				if (numClose == CLOSEPASS_MAX)
					break;
			}

			// The count is uploaded together with both full 16-slot arrays. The cube mesh is then
			// drawn at the player position, scaled by 10, with submesh 0 and shader pass 0.
			propertyBlock.SetFloat(prop_BannerPassCount, numClose);
			propertyBlock.SetVectorArray(prop_BannerPassPositions, bannerPassPositions);
			propertyBlock.SetVectorArray(prop_BannerPassData, bannerPassData);
			propertyBlock.SetVectorArray(prop_BannerTypeColors, bannerTypeColors);
			buffer.DrawMesh
			(
				GameManager.Instance.UnityCube, 
				Matrix4x4.TRS(playerPos, Quaternion.identity, Vector3.one * 10f),
				GameManager.Instance.BannerRenderingMaterial, 
				0, 
				0, 
				propertyBlock
			);
		}

		/// <summary>
		/// Runs when the main menu loads and caches the shader property IDs that RenderPass uses;
		/// until it has run, those IDs are zero.
		/// </summary>
		[ModLoader.ModCallback(ModLoader.EModCallbackType.OnMainMenuLoaded, "welremex.client.resetbanners")]
		private static void Reset()
		{
			prop_BannerPassCount     = Shader.PropertyToID("_BannerPassCount");
			prop_BannerPassPositions = Shader.PropertyToID("_BannerPassPositions");
			prop_BannerPassData      = Shader.PropertyToID("_BannerPassData");
			prop_BannerTypeColors    = Shader.PropertyToID("_BannerTypeColors");
		}

		private static Vector4[] bannerTypeColors = new Vector4[]
		{
			new Color(0.1f, 0.1f, 0.1f, 1f), //dark
			new Color(1, 0.5f, 0.5f, 1),     //red
			new Color(1f, 1f, 1f, 1f),       //white
		};

		/// <summary>
		/// Staging arrays that are filled in place on each call and uploaded whole.
		/// </summary>
		private static Vector4[] bannerPassPositions = new Vector4[CLOSEPASS_MAX];
		private static Vector4[] bannerPassData      = new Vector4[CLOSEPASS_MAX];
	}
}
