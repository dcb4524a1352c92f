/*
 * AreaTracker keeps the client's list of areas and its item types on the client. Each server
 * update, through ProcessUpdate, replaces both. Create and remove requests are written as
 * AreaRequest messages with sub-codes 1 to 3. AreasRenderer draws every active area each late
 * update: it batches opaque ones into instanced draws of up to 100 and draws transparent ones one
 * by one. FilledAreaRenderer passes up to 32 nearby visible construction boxes to a highlight
 * shader, but only while the held type is listed. The queries and highlight methods scan the list
 * in order, and the highlight methods change entries in place through ref access.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using Welremex.Collections;
using Welremex.Collections.Native;
using Unity.Mathematics;
using Welremex.Meshing;
using Shared;
using Shared.Networking;
using UnityEngine;
using UnityEngine.Rendering;
using ModLoader;

namespace Welremex.AI.Areas
{
    /// <summary>
    /// Client-only static class that keeps track and renders the current active list for areas.
    /// </summary>
    public static class AreaTracker
    {
        /// <summary>
        /// Entries are reached by ref through GetAt, so edits made by SetActive and the highlight
        /// methods stay in the stored areas until the next ProcessUpdate.
        /// </summary>
        private static StructList<Area> collection = new StructList<Area>(5);
        /// <summary>
        /// Filled by ProcessUpdate and read by ShouldShowWhileHolding and RenderFilledAreas.
        /// </summary>
        private static List<ushort> showWhileHoldingTypes = new List<ushort>();
        /// <summary>
        /// New areas read this through IsActive when parsed, and ResetHighlightArea restores it.
        /// </summary>
        private static bool isActive;
        /// <summary>
        /// Each Render clears ExtraAreas and runs every callback on it. Areas they add are drawn
        /// for that frame only and are never seen by the query methods.
        /// </summary>
        public static readonly List<GatherExtraAreas> OnGatherExtraAreas = new List<GatherExtraAreas>();

        public delegate void GatherExtraAreas(ref StructList<Area> list);

        public static bool IsActive
        {
            get { return isActive; }
        }

        /// <summary>
        /// ProcessUpdate calls this first, so each server message fully replaces the earlier areas
        /// and types.
        /// </summary>
        public static void Release()
        {
            collection.ClearBlittables();
            showWhileHoldingTypes.Clear();
        }

        /// <summary>
        /// Sub-code 2 layout: message type, 2, area type string, min, max, a colony flag, then the
        /// colony id only when the flag is true.
        /// </summary>
        public static void MakeArea(string areaType, Vector3Int min, Vector3Int max, ColonyID? id)
        {
            using (ByteBuilder builder = ByteBuilder.Get())
            {
                builder.Write(ServerMessageType.AreaRequest);
                builder.Write((ushort) 2);
                builder.Write(areaType);
                builder.Write(min);
                builder.Write(max);
                builder.Write(id.HasValue);
                if (id.HasValue)
                    builder.WriteVariable(id.Value.Value);
                ClientWrapper.Send(builder);
            }
        }

        /// <summary>
        /// Sub-code 3 is the sub-code 2 layout with the JSON args written right after the area type
        /// string.
        /// </summary>
        public static void MakeArea(
            string areaType,
            JObject args,
            Vector3Int min,
            Vector3Int max,
            ColonyID? id)
        {
            using (ByteBuilder builder = ByteBuilder.Get())
            {
                builder.Write(ServerMessageType.AreaRequest);
                builder.Write((ushort) 3);
                builder.Write(areaType);
                JSONHelper.SerializeTokenToMemory(builder, args);
                builder.Write(min);
                builder.Write(max);
                builder.Write(id.HasValue);
                if (id.HasValue)
                    builder.WriteVariable(id.Value.Value);
                ClientWrapper.Send(builder);
            }
        }

        /// <summary>
        /// Sub-code 1 carries only the job index of the area to remove.
        /// </summary>
        public static void RemoveArea(int areaJobIndex)
        {
            using (ByteBuilder builder = ByteBuilder.Get())
            {
                builder.Write(ServerMessageType.AreaRequest);
                builder.Write((ushort) 1);
                builder.WriteVariable(areaJobIndex);
                ClientWrapper.Send(builder);
            }
        }

        public static bool ShouldShowWhileHolding(ushort type)
        {
            return showWhileHoldingTypes.Contains(type);
        }

        /// <summary>
        /// Writes happen only on a real change, and then go to every tracked area, which also
        /// clears any highlight's forced activity. ExtraAreas are not touched.
        /// </summary>
        public static void SetActive(bool state)
        {
            if (isActive != state)
            {
                isActive = state;
                for (int i = 0; i < collection.Count; i++)
                    collection.GetAt(i).isActive = state;
            }
        }

        /// <summary>
        /// Layout: a count and that many ushort item types, then a count and that many areas, each
        /// read by the Area(ByteReader) constructor.
        /// </summary>
        public static void ProcessUpdate(ByteReader data)
        {
            Release();
            int count = (int) data.ReadVariableUInt();
            while (count-- > 0)
                showWhileHoldingTypes.Add(data.ReadVariableUShort());

            count = (int) data.ReadVariableUInt();
            while (count-- > 0)
                collection.Add(new Area(data));
        }

        [ModManager]
        public static class AreasRenderer
        {
            /// <summary>
            /// Per frame: gather the extra areas, stop if nothing exists, create resources once,
            /// queue or draw each active area, then flush the partly filled batches.
            /// </summary>
            [ModCallback(EModCallbackType.OnLateUpdate, "render_areas")]
            private static void Render()
            {
                ExtraAreas.ClearBlittables();
                for (int i = 0; i < OnGatherExtraAreas.Count; i++)
                    OnGatherExtraAreas[i](ref ExtraAreas);

                // This check comes before the resource setup, so materials and meshes are first
                // created on a frame that has something to draw.
                if (collection.Count == 0 && ExtraAreas.Count == 0)
                    return;

                // Both meshes are built around a zero-size Bounds at the origin, which gives
                // roughly unit-cell frames that calculateTranslationMatrixFor then scales per
                // area.
                if (Base3DMesh == null)
                {
                    PropertyBlockArrays = new MaterialPropertyBlock();
                    PropertyBlockSolo = new MaterialPropertyBlock();
                    BaseMaterial = GameManager.Instance.AreaRenderingStandard;
                    BaseMaterialTransparent = GameManager.Instance.AreaRenderingTransparent;
                    Base3DMesh = MeshGenerator.Frame3D.Make(new Bounds(), 0.01f);
                    Base2DMesh = MeshGenerator.Frame2D.Make(new Bounds(), 0.1f, -0.03f);
                }

                for (int i = 0; i < collection.Count; i++)
                {
                    ref Area testArea = ref collection.GetAt(i);
                    // Inactive areas and mesh types outside the four listed cases are skipped.
                    if (testArea.isActive)
                        switch (testArea.areaMeshType)
                        {
                            case EAreaMeshType.ThreeD:
                            case EAreaMeshType.ThreeDActive:
                                add3DArea(ref testArea);
                                break;
                            case EAreaMeshType.TwoD:
                            case EAreaMeshType.TwoDActive:
                                add2DArea(ref testArea);
                                break;
                        }
                }

                for (int i = 0; i < ExtraAreas.Count; i++)
                {
                    ref Area testArea = ref ExtraAreas.GetAt(i);
                    if (testArea.isActive)
                        switch (testArea.areaMeshType)
                        {
                            case EAreaMeshType.ThreeD:
                            case EAreaMeshType.ThreeDActive:
                                add3DArea(ref testArea);
                                break;
                            case EAreaMeshType.TwoD:
                            case EAreaMeshType.TwoDActive:
                                add2DArea(ref testArea);
                                break;
                        }
                }

                // Instances left below the batch size would otherwise never be drawn this frame.
                if (Base3DQueued > 0)
                    draw3DAreasQueued(); // submit last couple of instances

                if (Base2DQueued > 0)
                    draw2DAreasQueued(); // submit last couple of instances
            }

            /// <summary>
            /// Transparent areas are drawn at once with the shared solo property block, cleared
            /// before each use. Opaque ones take the next batch slot. When the slots reach
            /// MAX_INSTANCE_COUNT the batch is drawn and the count goes back to zero, so the index
            /// stays inside the arrays.
            /// </summary>
            internal static void add2DArea(ref Area testArea)
            {
                if (testArea.isTransparent)
                {
                    Matrix4x4 matrix = new Matrix4x4();
                    calculateTranslationMatrixFor(ref testArea, ref matrix);
                    PropertyBlockSolo.Clear();
                    PropertyBlockSolo.SetColor("_PipInstance_AreaColor", testArea.color);
                    Graphics.DrawMesh(Base2DMesh, matrix, BaseMaterialTransparent, 0, null, 0, PropertyBlockSolo);
                }
                else
                {
                    calculateTranslationMatrixFor(ref testArea, ref Base2DMatrices[Base2DQueued]);
                    Base2DColors[Base2DQueued] = testArea.color;
                    Base2DQueued++;
                    if (Base2DQueued == MAX_INSTANCE_COUNT)
                        draw2DAreasQueued();
                }
            }

            /// <summary>
            /// Same as add2DArea but for the 3D frame mesh and its own batch arrays and count.
            /// </summary>
            internal static void add3DArea(ref Area testArea)
            {
                if (testArea.isTransparent)
                {
                    Matrix4x4 matrix = new Matrix4x4();
                    calculateTranslationMatrixFor(ref testArea, ref matrix);
                    PropertyBlockSolo.Clear();
                    PropertyBlockSolo.SetColor("_PipInstance_AreaColor", testArea.color);
                    Graphics.DrawMesh(Base3DMesh, matrix, BaseMaterialTransparent, 0, null, 0, PropertyBlockSolo);
                }
                else
                {
                    calculateTranslationMatrixFor(ref testArea, ref Base3DMatrices[Base3DQueued]);
                    Base3DColors[Base3DQueued] = testArea.color;
                    Base3DQueued++;
                    if (Base3DQueued == MAX_INSTANCE_COUNT)
                        draw3DAreasQueued();
                }
            }

            /// <summary>
            /// The matrix scales the unit mesh to the box and centers it. For min (2,0,4) and max
            /// (5,3,4): size (3,3,0), center (3.5,1.5,4), scale (4,4,1). The added one makes the
            /// frame reach about half a block past both corners. The center goes through
            /// FloatingOrigin.RealToFake first.
            /// </summary>
            internal static void calculateTranslationMatrixFor(ref Area testArea, ref Matrix4x4 matrix)
            {
                Vector3 squareSize = (testArea.box.max - testArea.box.min).Vector;
                Vector3 squarePosition = testArea.box.min.Vector + (squareSize * 0.5f);
                squarePosition = FloatingOrigin.RealToFake(squarePosition);
                matrix = Matrix4x4.TRS(squarePosition, Quaternion.identity, squareSize + Vector3.one);
            }

            /// <summary>
            /// The whole color array is set, but only Base3DQueued instances are drawn, so stale
            /// entries past the count go unused. Resetting the count starts the next batch at slot
            /// zero.
            /// </summary>
            internal static void draw3DAreasQueued()
            {
                PropertyBlockArrays.Clear();
                PropertyBlockArrays.SetVectorArray("_PipInstance_AreaColor", Base3DColors);
                Graphics.DrawMeshInstanced(Base3DMesh, 0, BaseMaterial, Base3DMatrices, Base3DQueued,
                    PropertyBlockArrays);
                Base3DQueued = 0;
            }

            internal static void draw2DAreasQueued()
            {
                PropertyBlockArrays.Clear();
                PropertyBlockArrays.SetVectorArray("_PipInstance_AreaColor", Base2DColors);
                Graphics.DrawMeshInstanced(Base2DMesh, 0, BaseMaterial, Base2DMatrices, Base2DQueued,
                    PropertyBlockArrays);
                Base2DQueued = 0;
            }

            /// <summary>
            /// Size of each instanced batch and of the matrix and color arrays.
            /// </summary>
            private const int MAX_INSTANCE_COUNT = 100;

            private static Material BaseMaterial;
            private static Material BaseMaterialTransparent;
            private static MaterialPropertyBlock PropertyBlockArrays;
            private static MaterialPropertyBlock PropertyBlockSolo;

            // 3D boxes
            private static Mesh Base3DMesh;
            /// <summary>
            /// Default area color, used by Area(ByteReader) and restored by ResetHighlightArea.
            /// </summary>
            public static Color AreaColor = new Color(0.09019608f, 0.09019608f, 0.5647059f);
            private static StructList<Area> ExtraAreas = new StructList<Area>(5);
            private static Matrix4x4[] Base3DMatrices = new Matrix4x4[MAX_INSTANCE_COUNT];
            private static Vector4[] Base3DColors = new Vector4[MAX_INSTANCE_COUNT];
            private static int Base3DQueued;

            // 2D flats
            private static Mesh Base2DMesh;
            private static Matrix4x4[] Base2DMatrices = new Matrix4x4[MAX_INSTANCE_COUNT];
            private static Vector4[] Base2DColors = new Vector4[MAX_INSTANCE_COUNT];
            private static int Base2DQueued;
        }

        [ModManager]
        public static class FilledAreaRenderer
        {
            private static MaterialPropertyBlock propertyBlock;

            private const int CLOSEPASS_MAX = 32;
            private static Vector4[] areaPositionsMin = new Vector4[CLOSEPASS_MAX];
            private static Vector4[] areaPositionsMax = new Vector4[CLOSEPASS_MAX];
            private static int prop_AreaHighlightCount;
            private static int prop_AreaHighlightPositionsMin;
            private static int prop_AreaHighlightPositionsMax;

            private static List<Bounds> builderDiggerAreas = new List<Bounds>();

            public static void RenderFilledAreas(UnsafeNativeArray<Plane, UnsafePersistentAllocator> frustrum, CommandBuffer buffer,
                Vector3 playerPos)
            {
                // Nothing is drawn unless the selected inventory type is one of the server-sent
                // types.
                if (!showWhileHoldingTypes.Contains(Inventory.GetSelectedType()))
                    return;
                if (propertyBlock == null)
                    propertyBlock = new MaterialPropertyBlock();
                else
                    propertyBlock.Clear();

                builderDiggerAreas.Clear();
                for (int i = 0; i < AreaTracker.collection.Count; i++)
                {
                    ref Area localArea = ref AreaTracker.collection.GetAt(i);
                    // Only construction areas are highlighted. Bounds.Expand grows the size by
                    // 1.12, which is 0.56 on each side.
                    if (localArea.areaType == EServerAreaType.ConstructionArea)
                    {
                        Bounds bounds = localArea.box.ToUnityBounds;
                        bounds.Expand(1.12f);
                        builderDiggerAreas.Add(bounds);
                    }
                }

                // The selection now being drawn with the construction tool is included once its
                // min corner is valid.
                if (Welremex.Tools.ToolJobs.CurrentAreaDescription is Welremex.Tools.ConstructionAreaTool)
                {
                    BoundsInt curBounds = Welremex.Tools.ToolJobs.SelectionBounds;
                    if(curBounds.min.IsValid)
                    {
                        Bounds bounds = curBounds.ToUnityBounds;
                        bounds.Expand(1.12f);
                        builderDiggerAreas.Add(bounds);
                    }
                }

                if (builderDiggerAreas.Count == 0)
                    return;

                Vector3 playerReal = FloatingOrigin.FakeToReal(playerPos);

                //sort if we have too many areas rendered
                if (builderDiggerAreas.Count > CLOSEPASS_MAX)
                    builderDiggerAreas.Sort((a, b) =>
                    {
                        float aMag = (playerReal - a.ClosestPoint(playerReal)).sqrMagnitude;
                        float bMag = (playerReal - b.ClosestPoint(playerReal)).sqrMagnitude;
                        return aMag.CompareTo(bMag);
                    });

                int count = 0;
                for (int i = 0; i < builderDiggerAreas.Count; i++)
                {
                    Bounds bounds = builderDiggerAreas[i];
                    // Each center moves to render space before the frustum test, since the player
                    // position was converted the other way and the frustum planes are in render
                    // space.
                    bounds.center = FloatingOrigin.RealToFake(bounds.center);
                    if (Math.TestPlanesAABB(frustrum, bounds.min, bounds.max))
                    {
                        areaPositionsMin[count] = bounds.min;
                        areaPositionsMax[count] = bounds.max;
                        // The loop stops once 32 boxes pass. Array slots at or past count keep
                        // older values, and the count sent to the shader limits what is read.
                        if (++count == CLOSEPASS_MAX)
                            break;
                    }
                }

                if (count == 0)
                    return;
                propertyBlock.SetFloat(prop_AreaHighlightCount, count);
                propertyBlock.SetVectorArray(prop_AreaHighlightPositionsMin, areaPositionsMin);
                propertyBlock.SetVectorArray(prop_AreaHighlightPositionsMax, areaPositionsMax);
                // A cube of scale 10 at the player position is drawn with the highlight material.
                // The boxes reach the shader only through the count and the min and max arrays.
                buffer.DrawMesh(GameManager.Instance.UnityCube, Matrix4x4.TRS(playerPos, Quaternion.identity, Vector3.one * 10),
                    GameManager.Instance.AreaHighlightMaterial, 0, 0, propertyBlock);
            }

            /// <summary>
            /// Caches the shader property IDs on main menu load; RenderFilledAreas uses them.
            /// </summary>
            [ModCallback(EModCallbackType.OnMainMenuLoaded, "welremex.client.resetareatracker")]
            private static void Reset()
            {
                prop_AreaHighlightCount = Shader.PropertyToID("_AreaHighLightCount");
                prop_AreaHighlightPositionsMin = Shader.PropertyToID("_AreaHighlightPositionsMin");
                prop_AreaHighlightPositionsMax = Shader.PropertyToID("_AreaHighlightPositionsMax");
            }
        }

        /// <summary>
        /// Casts a ray from the eye and picks the nearest area with AreaJobIndex above zero whose
        /// half-block-padded box is hit within maxDistance. The stored entry is made active, green
        /// and transparent, and a copy is returned. ResetHighlightArea with the same job index
        /// restores it.
        /// </summary>
        public static bool TryHighlightArea(
            Vector3 playerEye,
            Vector3 playerDir,
            float maxDistance,
            out Area area)
        {
            Ray ray = new Ray(playerEye, playerDir);
            Bounds bounds = default;
            float minDistance = float.MaxValue;
            int foundIndex = -1;
            for (int i = 0; i < collection.Count; i++)
            {
                ref Area testArea = ref collection.GetAt(i);
                if (testArea.AreaJobIndex <= 0) continue;
                // Pads by half a block on each side, so min (0,0,0) and max (2,1,2) give
                // (-0.5,-0.5,-0.5) to (2.5,1.5,2.5).
                Vector3 min = testArea.box.min.Vector - new Vector3(0.5f,0.5f,0.5f);
                Vector3 max = testArea.box.max.Vector + new Vector3(0.5f, 0.5f, 0.5f);
                bounds.SetMinMax(min, max);
                if (bounds.IntersectRay(ray, out float distance) && distance < maxDistance &&
                    distance < minDistance)
                {
                    minDistance = distance;
                    foundIndex = i;
                }
            }

            // minDistance drops below MaxValue only when a hit is recorded, so foundIndex is valid
            // here.
            if (minDistance != float.MaxValue)
            {
                ref Area match = ref collection.GetAt(foundIndex);
                match.isActive = true;
                match.color = Color.green;
                match.isTransparent = true;
                area = match;
                return true;
            }

            area = default;
            return false;
        }

        /// <summary>
        /// Only the first entry with a matching job index is restored, to the tracker's active
        /// flag, the default color and opaque; if none matches, nothing changes.
        /// </summary>
        public static void ResetHighlightArea(int area)
        {
            for (int i = 0; i < collection.Count; i++)
            {
                ref Area testArea = ref collection.GetAt(i);
                if (testArea.AreaJobIndex != area) continue;
                testArea.isActive = isActive;
                testArea.color = AreasRenderer.AreaColor;
                testArea.isTransparent = false;
                return;
            }
        }

        public static bool IsArea(Vector3Int location)
        {
            return IsArea(location, out _);
        }

        /// <summary>
        /// Returns the first containing area in list order; extra areas from callbacks are not
        /// checked.
        /// </summary>
        public static bool IsArea(Vector3Int location, out Area area)
        {
            for (int i = 0; i < collection.Count; i++)
            {
                ref Area testArea = ref collection.GetAt(i);
                if (testArea.Contains(location))
                {
                    area = testArea;
                    return true;
                }
            }

            area = default;
            return false;
        }

        /// <summary>
        /// anyArea becomes true once any area contains the location, even if the filter rejects it.
        /// The scan stops at the first area the filter accepts.
        /// </summary>
        public static bool IsAreaWhere(Vector3Int location, System.Func<Area, bool> filter, out bool anyArea, out Area area)
        {
            anyArea = false;
            for (int i = 0; i < collection.Count; i++)
            {
                ref Area testArea = ref collection.GetAt(i);
                if (testArea.Contains(location))
                {
                    anyArea = true;
                    if (filter(testArea))
                    {
                        area = testArea;
                        return true;
                    }
                }
            }

            area = default;
            return false;
        }
        
        public static bool Intersects(BoundsInt box)
        {
            for (int i = 0; i < collection.Count; i++)
            {
                if (collection.GetAt(i).Intersects(box))
                    return true;
            }

            return false;
        }
        
        /// <summary>
        /// An overlapping area conflicts if either direction is not permitted: the given allowed
        /// type against its source type, or its allowed type against the given source type.
        /// </summary>
        public static bool Intersects(BoundsInt box, EAreaOverlapType overlapSource, EAreaOverlapType overlapAllowed)
        {
            for (int i = 0; i < collection.Count; i++)
            {
                ref Area testArea = ref collection.GetAt(i);
                if (testArea.Intersects(box)
                    && (!AreaOverlap.IsAllowed(overlapAllowed, testArea.OverlapTypeSource) 
                        || !AreaOverlap.IsAllowed(testArea.OverlapTypeAllowed, overlapSource)))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// foundAreas stays null when nothing intersects. Otherwise it is a list taken from
        /// AreaListPool on the first hit and holds copies of every intersecting area.
        /// </summary>
        public static bool Intersects(BoundsInt box, out List<Area> foundAreas)
        {
            foundAreas = null;
            for (int i = 0; i < collection.Count; i++)
            {
                ref Area testArea = ref collection.GetAt(i);
                if (testArea.Intersects(box))
                {
                    foundAreas ??= AreaListPool.Get();
                    
                    foundAreas.Add(testArea);
                }
            }

            return foundAreas != null;
        }

        public static ObjectPool<List<Area>> AreaListPool = new ObjectPool<List<Area>>(null,10, list => list.Clear());
    }
}
