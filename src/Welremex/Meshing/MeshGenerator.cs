/*
 * MeshGenerator builds two frame meshes for the area renderer: Frame2D, a flat rectangular ring
 * one block layer high, and Frame3D, the edge bars of a box. Each Make fills its class's one
 * static vertex array from the given bounds and pairs it with a fixed triangle table. It then
 * recalculates normals and calls UploadMeshData(true), which marks the mesh no longer readable
 * from scripts.
 */
using UnityEngine;

namespace Welremex.Meshing
{
	public static class MeshGenerator
	{
        public static class Frame2D
        {
            /// <summary>
            /// Indices refer to the 16 vertices filled in Make: 0 to 7 form the outer corners, and
            /// 8 to 15 the same corners moved inward by the width.
            /// </summary>
            private static readonly int[] triangles = new int[] { 0, 1, 2,  3, 2, 1,  2, 4, 0,  4, 2, 6,  6, 5, 4,  5, 6, 7,  1, 5, 3, 7, 3, 5,
                                                                  10, 9, 8,  9, 10, 11,  8, 12, 10,  14, 10, 12,  12, 13, 14,  15, 14, 13,  11, 13, 9,  13, 11, 15,
                                                                  3, 10, 2,  10, 3, 11,  2, 10, 6,  14, 6, 10,  6, 15, 7,  15, 6, 14,  7, 15, 3,  11, 3, 15,
                                                                  0, 8, 1,  9, 1, 8,  4, 8, 0,  8, 4, 12,  5, 13, 4,  12, 4, 13,  9, 13, 1,  5, 1, 13
            };

            private static readonly Vector3[] ver = new Vector3[16];

            /// <summary>
            /// With the renderer's call (default Bounds, width 0.1, margin -0.03): left and front
            /// are -0.53, right and back 0.53, bot -0.5 and top -0.401. The inner corners then sit
            /// at ±0.43 with top -0.4, so the ring is 0.1 wide and lies half a block below
            /// boxMax.y.
            /// </summary>
            public static Mesh Make(Bounds box, float width, float margin)
            {
                Vector3 boxMin = box.min;
                Vector3 boxMax = box.max;

                float left  = boxMin.x - 0.5f +  margin;
                float right = boxMax.x + 0.5f -  margin;
                float bot   = boxMax.y - 0.5f;
                float top   = boxMax.y - 0.5f + width - 0.001f;
                float front = boxMin.z - 0.5f +  margin;
                float back  = boxMax.z + 0.5f -  margin;

                ver[0]  = new Vector3(left,  bot, front);
                ver[1]  = new Vector3(left,  bot, back);
                ver[2]  = new Vector3(left,  top, front);
                ver[3]  = new Vector3(left,  top, back);
                ver[4]  = new Vector3(right, bot, front);
                ver[5]  = new Vector3(right, bot, back);
                ver[6]  = new Vector3(right, top, front);
                ver[7]  = new Vector3(right, top, back);

                left  +=  width;
                right -=  width;
                front +=  width;
                back  -=  width;
                // The inner top is raised by the 0.001 taken off the outer top, so inner corners
                // end exactly width above bot and the outer ones slightly lower.
                top   +=  0.001f;
                ver[8]  = new Vector3(left,  bot, front);
                ver[9]  = new Vector3(left,  bot, back);
                ver[10] = new Vector3(left,  top, front);
                ver[11] = new Vector3(left,  top, back);
                ver[12] = new Vector3(right, bot, front);
                ver[13] = new Vector3(right, bot, back);
                ver[14] = new Vector3(right, top, front);
                ver[15] = new Vector3(right, top, back);

                Mesh result = new Mesh
                              {
                    vertices  = ver,
                    triangles = triangles
                };

                result.RecalculateNormals();

                result.UploadMeshData(true);

                return result;
            }
        }

        public static class Frame3D
        {
            /// <summary>
            /// The table below is written with values from 1 to 48; the static constructor
            /// subtracts one from each so they index the 48-entry vertex array from zero.
            /// </summary>
            private static readonly int[] triangles;

            static Frame3D()
            {
                triangles = new int[]
                {
                    3, 2, 1,  7, 6, 5,  4, 8, 2,  1, 5, 3,  23, 11, 24,  14, 20, 13,  12, 18, 14,  11, 22, 21,  1, 21, 7,  19, 16, 8,  17, 10, 2,  24, 9, 1,  14, 5, 6,  13, 3, 5,  11, 4, 3,  4, 14, 6,
                    27, 26, 25,  31, 30, 29,  28, 32, 26,  25, 29, 27,  47, 35, 48,  38, 44, 37,  36, 42, 38,  35, 46, 45,  25, 45, 46,  43, 40, 32,  41, 34, 26,  48, 33, 25,  38, 29, 30,  37, 27, 29,  35, 28, 27,  28, 38, 30,
                    39, 21, 9,  24, 39, 9,  10, 43, 23,  17, 40, 10,  16, 41, 18,  19, 34, 16,  15, 48, 20,  45, 15, 22,  43, 12, 23,  12, 42, 17,  46, 11, 21,  11, 44, 24,  13, 45, 22,  48, 13, 20,  41, 14, 18,  14, 47, 19,
                    3, 4, 2,  7, 8, 6,  4, 6, 8,  1, 7, 5,  23, 12, 11,  14, 19, 20,  12, 17, 18,  11, 13, 22,  15, 7, 22,  1, 9, 21,  21, 22, 7,  8, 7, 20,  20, 19, 8,  7, 15, 20,  2, 8, 18,  18, 17, 2,  8, 16, 18,  1, 2, 23,
                    23, 24, 1,  2, 10, 23,  14, 13, 5,  13, 11, 3,  11, 12, 4,  4, 12, 14,  27, 28, 26,  31, 32, 30,  28, 30, 32,  25, 31, 29,  47, 36, 35,  38, 43, 44,  36, 41, 42,  35, 37, 46,  39, 31, 46,  25, 33, 45,
                    46, 31, 25,  32, 31, 44,  44, 43, 32,  31, 39, 44,  26, 32, 42,  42, 41, 26,  32, 40, 42,  25, 26, 47,  47, 48, 25,  26, 34, 47,  38, 37, 29,  37, 35, 27,  35, 36, 28,  28, 36, 38,  39, 46, 21,  24, 44, 39,
                    10, 40, 43,  17, 42, 40,  16, 34, 41,  19, 47, 34,  15, 33, 48,  45, 33, 15,  43, 38, 12,  12, 38, 42,  46, 37, 11,  11, 37, 44,  13, 35, 45,  48, 35, 13,  41, 36, 14,  14, 36, 47
                };

                for (int i = 0; i < triangles.Length; i++)
                {
                    triangles[i]--;
                }
            }

            private static readonly Vector3[] ver = new Vector3[48];

            /// <summary>
            /// The outer shell sits margin plus half a block beyond boxMin and boxMax on each axis.
            /// The inner mid planes are inset from the half-block edge by Math.Clamp of one
            /// hundredth of the extent, with limits 0.12 and 0.2.
            /// </summary>
            public static Mesh Make(Bounds box, float margin = -0.01f)
            {
                Vector3 boxMin = box.min;
                Vector3 boxMax = box.max;

                // With the renderer's 0.01 this becomes 0.51, so for a zero-size box the outer
                // faces sit at ±0.51. The default -0.01 gives 0.49.
                margin += 0.5f;

                float left      = boxMin.x - margin;
                float leftMid   = boxMin.x - 0.5f +  Math.Clamp(0.01f * (boxMax.x - boxMin.x), 0.12f, 0.2f);
                float rightMid  = boxMax.x + 0.5f -  Math.Clamp(0.01f * (boxMax.x - boxMin.x), 0.12f, 0.2f);
                float right     = boxMax.x + margin;

                float bot       = boxMin.y - margin;
                float botLowEnd = boxMin.y - 0.5f +  Math.Clamp(0.01f * (boxMax.y - boxMin.y), 0.12f, 0.2f);
                float topLowEnd = boxMax.y + 0.5f -  Math.Clamp(0.01f * (boxMax.y - boxMin.y), 0.12f, 0.2f);
                float top       = boxMax.y + margin;

                float front     = boxMin.z - margin;
                float frontMid  = boxMin.z - 0.5f +  Math.Clamp(0.01f * (boxMax.z - boxMin.z), 0.12f, 0.2f);
                float backMid   = boxMax.z + 0.5f -  Math.Clamp(0.01f * (boxMax.z - boxMin.z), 0.12f, 0.2f);
                float back      = boxMax.z + margin;

                // Vertices 0 to 7 lie on the bottom plane, 8 to 23 on the botLowEnd plane, 24 to
                // 31 on the top plane and 32 to 47 on the topLowEnd plane; the trailing numbers
                // are each vertex's index.
                ver[0]  = new Vector3(left,     bot, back);    //0
                ver[1]  = new Vector3(right,    bot, back);    //1
                ver[2]  = new Vector3(leftMid,  bot, backMid);  //2
                ver[3]  = new Vector3(rightMid, bot, backMid);  //3
                ver[4]  = new Vector3(leftMid,  bot, frontMid); //4
                ver[5]  = new Vector3(rightMid, bot, frontMid); //5
                ver[6]  = new Vector3(left,     bot, front);    //6
                ver[7]  = new Vector3(right,    bot, front);    //7

                ver[8]  = new Vector3(left,     botLowEnd, back); //8
                ver[9]  = new Vector3(right,    botLowEnd, back); //9
                ver[10] = new Vector3(leftMid,  botLowEnd, backMid); //10
                ver[11] = new Vector3(rightMid, botLowEnd, backMid); //11
                ver[12] = new Vector3(leftMid,  botLowEnd, frontMid); //12
                ver[13] = new Vector3(rightMid, botLowEnd, frontMid); //13
                ver[14] = new Vector3(left,     botLowEnd, front); //14
                ver[15] = new Vector3(right,    botLowEnd, front); //15

                ver[16] = new Vector3(right,    botLowEnd, backMid); //16
                ver[17] = new Vector3(right,    botLowEnd, frontMid); //17
                ver[18] = new Vector3(rightMid, botLowEnd, front); //18
                ver[19] = new Vector3(leftMid,  botLowEnd, front); //19
                ver[20] = new Vector3(left,     botLowEnd, backMid); //20
                ver[21] = new Vector3(left,     botLowEnd, frontMid); //21
                ver[22] = new Vector3(rightMid, botLowEnd, back); //22
                ver[23] = new Vector3(leftMid,  botLowEnd, back); //23

                ver[24] = new Vector3(left,     top, front);    //24
                ver[25] = new Vector3(right,    top, front);    //25
                ver[26] = new Vector3(leftMid,  top, frontMid);  //26
                ver[27] = new Vector3(rightMid, top, frontMid);  //27
                ver[28] = new Vector3(leftMid,  top, backMid); //28
                ver[29] = new Vector3(rightMid, top, backMid); //29
                ver[30] = new Vector3(left,     top, back);    //30
                ver[31] = new Vector3(right,    top, back);    //31

                ver[32] = new Vector3(left,     topLowEnd, front);    //32
                ver[33] = new Vector3(right,    topLowEnd, front);    //33
                ver[34] = new Vector3(leftMid,  topLowEnd, frontMid);  //34
                ver[35] = new Vector3(rightMid, topLowEnd, frontMid);  //35
                ver[36] = new Vector3(leftMid,  topLowEnd, backMid); //36
                ver[37] = new Vector3(rightMid, topLowEnd, backMid); //37
                ver[38] = new Vector3(left,     topLowEnd, back);    //38
                ver[39] = new Vector3(right,    topLowEnd, back);    //39

                ver[40] = new Vector3(right,    topLowEnd, frontMid);  //40
                ver[41] = new Vector3(right,    topLowEnd, backMid); //41
                ver[42] = new Vector3(rightMid, topLowEnd, back); //42
                ver[43] = new Vector3(leftMid,  topLowEnd, back); //43
                ver[44] = new Vector3(left,     topLowEnd, frontMid);  //44
                ver[45] = new Vector3(left,     topLowEnd, backMid); //45
                ver[46] = new Vector3(rightMid, topLowEnd, front); //46
                ver[47] = new Vector3(leftMid,  topLowEnd, front); //47

                Mesh result = new Mesh
                              {
                    vertices    = ver,
                    triangles   = triangles
                };

                // Normals come from the triangle winding, since no normals are set by hand.
                result.RecalculateNormals();

                result.UploadMeshData(true);

                return result;
            }
        }
    } //class    
} //namespace
