/*
 * Area is a value type for one axis-aligned integer box with drawing and overlap settings. The
 * reader constructor passes its decoded fields to the explicit constructor. That constructor
 * resolves the two AutoSelect mesh kinds from the box height and turns negative NPC type values
 * into null. Contains and Intersects hand the test to BoundsInt on the stored box.
 */
using System;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using Welremex.Collections;
using Welremex.Meshing;
using Welremex.Collections.Native;
using Shared;
using Shared.Networking;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using float3 = Unity.Mathematics.float3;
using Object = UnityEngine.Object;
using Ray = UnityEngine.Ray;

namespace Welremex.AI.Areas
{
    public struct Area
    {
        public int AreaJobIndex;
        public BoundsInt box;
        public EAreaMeshType areaMeshType;
        public EServerAreaType areaType;
        public bool isTransparent;
        public bool isActive;
        public bool TriggerLimitsUI;
        public Color color;
        public ushort? AssociatedNPCType;
        public EAreaOverlapType OverlapTypeSource;
        public EAreaOverlapType OverlapTypeAllowed;

        /// <summary>
        /// Arguments are evaluated left to right, so this list fixes the wire order: job index, the
        /// box's position and size vectors, mesh type byte, area type byte, limits flag, NPC type,
        /// overlap source byte and allowed byte. Transparency, activity and color are not read from
        /// the message; they come from the tracker's current flag and the renderer's default color.
        /// </summary>
        public Area(ByteReader data) : this(data.ReadVariableInt 
            (), 
            new BoundsInt(data.ReadVariableVector3Int(), data.ReadVariableVector3Int()), 
            (EAreaMeshType) data.ReadU8(),
            (EServerAreaType) data.ReadU8(), false, AreaTracker.IsActive, AreaTracker.AreasRenderer.AreaColor, data.ReadBool(),
            data.ReadVariableInt(), (EAreaOverlapType)data.ReadU8(), (EAreaOverlapType)data.ReadU8())
        {
            
        }

        public Area(
            int areaJobIndex,
            BoundsInt box,
            EAreaMeshType areaMeshType,
            EServerAreaType areaType,
            bool isTransparent,
            bool isActive,
            Color color,
            bool triggersLimitsUI = false,
            int associatedNPCType = -1,
            EAreaOverlapType overlapTypeSource = EAreaOverlapType.Job,
            EAreaOverlapType overlapTypeAllowed = EAreaOverlapType.Construction)
        {
            TriggerLimitsUI = triggersLimitsUI;
            AreaJobIndex = areaJobIndex;
            // Values below zero mean no NPC type.
            AssociatedNPCType = associatedNPCType >= 0 ? (ushort)associatedNPCType : null;
            OverlapTypeSource = overlapTypeSource;
            OverlapTypeAllowed = overlapTypeAllowed;
            
            // AutoSelect kinds depend on the box height. A box of size (4,0,4) becomes TwoD and
            // one of size (4,3,4) becomes ThreeD. An unknown value is logged and kept, and the
            // renderer's switch then skips such an area.
            switch (areaMeshType)
            {
                case EAreaMeshType.AutoSelect:
                    areaMeshType = box.Size.y > 0 ? EAreaMeshType.ThreeD : EAreaMeshType.TwoD;
                    break;
                case EAreaMeshType.AutoSelectActive:
                    areaMeshType = box.Size.y > 0 ? EAreaMeshType.ThreeDActive : EAreaMeshType.TwoDActive;
                    break;
                case EAreaMeshType.ThreeD:
                case EAreaMeshType.ThreeDActive:
                case EAreaMeshType.TwoD:
                case EAreaMeshType.TwoDActive: break;
                default:
                    Log.WriteWarning("Unexpected selection type: {0}", areaMeshType);
                    break;
            }

            this.areaMeshType = areaMeshType;
            this.areaType = areaType;
            this.box = box;
            this.isTransparent = isTransparent;
            this.isActive = isActive;
            this.color = color;
        }

        public bool Contains(Vector3Int position)
        {
            // BoundsInt.Contains treats the max side as exclusive. A box at position (0,0,0) with
            // size (2,1,2) holds x = 0 and 1 but not 2.
            return box.Contains(position);
        }

        public bool Intersects(BoundsInt bounds)
        {
            return BoundsInt.Intersects(box, bounds);
        }
    }
}
