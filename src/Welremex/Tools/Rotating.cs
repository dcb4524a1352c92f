/*
 * Holds one static placement rotation, one of four horizontal sides, that every caller shares.
 * Rotate and CounterRotate step it. TryGetRotatedType maps an item type to its variant for that
 * side, GetRotation reports it as a VoxelSide, and OnHoverRotatable draws a coloured arrow mesh
 * facing that side.
 */
using Shared;
using UnityEngine;

namespace Welremex.Tools
{
    public static class Rotating
    {
        private enum RotationSide
        {
            XPositive,
            ZPositive,
            XNegative,
            ZNegative
        }

        private static RotationSide rotationSide = RotationSide.XPositive;

        private static Mesh markerMesh;

        private static Material markerMaterial;

        private static MaterialPropertyBlock markerProperties;

        public static void Rotate()
        {
            // Steps through XPositive, ZPositive, XNegative, ZNegative and back to XPositive.
            rotationSide = (RotationSide)(((int)rotationSide + 1) % 4);
        }

        public static void CounterRotate()
        {
            // Adding 4 before subtracting keeps the value non-negative. From XPositive (0),
            // (4+0-1)%4 = 3, which is ZNegative.
            rotationSide = (RotationSide)((4 + (int)rotationSide - 1) % 4);
        }
        
        /// <summary>
        /// Types without rotatable data return false and output the type unchanged.
        /// </summary>
        public static bool TryGetRotatedType(ushort type, out ushort rotated)
        {
            if (ItemTypesClient.RotatableData.TryGetValue(type, out var value))
            {
                switch (rotationSide)
                {
                    case RotationSide.XNegative:
                        rotated = value.typeXMinus;
                        break;
                    case RotationSide.XPositive:
                        rotated = value.typeXPlus;
                        break;
                    case RotationSide.ZNegative:
                        rotated = value.typeZMinus;
                        break;
                    case RotationSide.ZPositive:
                        rotated = value.typeZPlus;
                        break;
                    default:
                        rotated = type;
                        break;
                }
                return true;
            }
            rotated = type;
            return false;
        }

        public static VoxelSide GetRotation()
        {
            return rotationSide switch
            {
                RotationSide.XNegative => VoxelSide.xMin,
                RotationSide.XPositive => VoxelSide.xPlus,
                RotationSide.ZNegative => VoxelSide.zMin,
                RotationSide.ZPositive => VoxelSide.zPlus,
                _ => VoxelSide.None,
            };
        }

        public static void OnHoverRotatable(Vector3Int voxel, Color color)
        {
            // Mesh, property block and material are created together on the first call, with
            // markerMesh null acting as the not-yet-created flag.
            if (markerMesh == null)
            {
                markerMesh = GameManager.Instance.RotationMesh;
                markerProperties = new MaterialPropertyBlock();
                markerMaterial = new Material(Shader.Find("Custom/PBSSimple"));
            }
            markerProperties.Clear();
            // The colour is converted to gamma space before it is stored in the selection albedo
            // property.
            markerProperties.SetColor("_SelectionAlbedo", color.gamma);
            Quaternion rotation;
            switch (rotationSide)
            {
                case RotationSide.XPositive:
                    rotation = Quaternion.LookRotation(Vector3.right, Vector3.up);
                    break;
                case RotationSide.XNegative:
                    rotation = Quaternion.LookRotation(Vector3.left, Vector3.up);
                    break;
                case RotationSide.ZPositive:
                    rotation = Quaternion.LookRotation(Vector3.forward, Vector3.up);
                    break;
                // This branch covers ZNegative.
                default:
                    rotation = Quaternion.LookRotation(Vector3.back, Vector3.up);
                    break;
            }
            // Graphics.DrawMesh draws for the current frame only, so the marker appears only while
            // this is called each frame. It draws at the floating-origin position of the voxel on
            // layer 9.
            Graphics.DrawMesh(markerMesh, FloatingOrigin.RealToFake(voxel.Vector), rotation, markerMaterial, 9, null, 0, markerProperties);
        }
    }
}
