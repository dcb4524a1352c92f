using Welremex.Collections.Native;

namespace Meshing
{
    public static partial class Meshing
    {
        /// <summary>
        /// Turns the six per-side quad lists (index = Rendering.BlockSide, which is also the quad orientation) into
        /// a fresh mesh: four corners and two triangles per quad, each corner carrying the LUT entry of its block
        /// type's side. No quads leave the mesh unallocated.
        /// </summary>
        static unsafe void ResolveQuads(ref BufferDataCollection.NativeData data, ref MeshBuffersNativeStruct<UnsafeTempJobAllocator> mesh,
            ref UnsafeNativeArray<UnsafeNativeList<Quad, UnsafePersistentAllocator>, UnsafePersistentAllocator> quads)
        {
            int quadCount = 0;
            for (int side = 0; side < 6; side++)
            {
                quadCount += quads.GetRef(side).Count;
            }
            mesh = default(MeshBuffersNativeStruct<UnsafeTempJobAllocator>);
            if (quadCount == 0)
            {
                return;
            }
            mesh = new MeshBuffersNativeStruct<UnsafeTempJobAllocator>(quadCount * 4, quadCount * 6);
            for (int side = 0; side < 6; side++)
            {
                ref UnsafeNativeList<Quad, UnsafePersistentAllocator> sideQuads = ref quads.GetRef(side);
                for (int i = 0; i < sideQuads.Count; i++)
                {
                    ref Quad quad = ref sideQuads.GetRef(i);
                    ushort material = 0;
                    if (Rendering.BlockTypeLUTMapping.TryGetValue(quad.Type, out Rendering.UShort6 mapping))
                    {
                        material = mapping.Data[side];
                    }
                    AddCorner(side, ref mesh, material, quad.CornerA, out ushort a);
                    AddCorner(side, ref mesh, material, quad.CornerB, out ushort b);
                    AddCorner(side, ref mesh, material, quad.CornerC, out ushort c);
                    AddCorner(side, ref mesh, material, quad.CornerD, out ushort d);
                    // Corners go round the quad, so A-B-C and A-C-D cover it.
                    mesh.Indices.Add(a);
                    mesh.Indices.Add(b);
                    mesh.Indices.Add(c);
                    mesh.Indices.Add(a);
                    mesh.Indices.Add(c);
                    mesh.Indices.Add(d);
                }
            }
        }
    }
}
