/*
 * Turns the raw bytes of an ASCII PLY or OBJ mesh into a Unity Mesh, steered by a MeshSettings
 * value that names the file and carries colour replacements, a uniform tint, a constant second UV
 * and an x-mirror flag. ImportFile parses into the static MeshDataCacheA, where each face corner
 * becomes its own vertex. It then optionally mirrors the data, computes normals and tangents, and
 * has DedupeMesh merge identical corners into MeshDataCacheB before the two caches are swapped.
 * MeshDataTemp keeps parallel per-vertex lists, and VertexKey bundles one vertex's values so a
 * dictionary can find duplicates. Both caches are reused by every call, so the lists they hold are
 * overwritten by the next import.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Welremex;
using UnityEngine;

public static class MeshImporter
{
    /// <summary>
    /// Value-type description of how one mesh is imported, with value equality. Equals compares the
    /// file, UV2, the flip flag, the uniform colour's RGB and each replacement pair in order.
    /// </summary>
    public struct MeshSettings : System.IEquatable<MeshSettings>
    {
        /// <summary>
        /// Picks in ImportFile whether the bytes are parsed as PLY or OBJ, and identifies the mesh
        /// in error logs.
        /// </summary>
        public FileTable.FileID MeshFile;

        /// <summary>
        /// Pairs of (match, replacement) colours, both in linear space. Null means no replacements;
        /// when non-null, ImportPly applies them instead of the uniform tint.
        /// </summary>
        public (Color32, Color32)[] ColorReplacements;
        /// <summary>
        /// Written unchanged into UV channel 1 of every vertex of the built mesh.
        /// </summary>
        public Vector2 UV2;
        /// <summary>
        /// When true, ImportFile mirrors x and reverses the winding before normals are computed.
        /// </summary>
        public bool FlipX;

        /// <summary>
        /// Multiplies or fills PLY vertex colours unless its RGB is 255,255,255; its alpha plays no
        /// part in that test or in Equals.
        /// </summary>
        public Color32 UniformVertexColor;

        /// <summary>
        /// Only used to identify the mesh in log messages.
        /// </summary>
        public string DebugStr;

        /// <summary>
        /// Reads the replacement list from the type's custom data under "colors". If the node is
        /// missing or is not a JSON array, the as-cast yields null and no replacements are made.
        /// </summary>
        public MeshSettings(ItemTypes.ItemType type) : this(type, type.CustomDataNode?["colors"] as Newtonsoft.Json.Linq.JArray)
        {
        }

        /// <summary>
        /// UV2 comes from the UVs of the type's SideXPlus texture, falling back to SideAll and then
        /// to a fixed name, passed through Rendering.CompressUV; the tint is the type's Color.
        /// </summary>
        public MeshSettings(ItemTypes.ItemType type, Newtonsoft.Json.Linq.JArray colors) :
            this(new FileTable.FileID(type.Mesh.MeshFileID), colors, Rendering.CompressUV(TerrainMaterial.GetUVs(type.SideXPlus ?? type.SideAll ?? "error")), type.Mesh.FlipXHandedness, type.Color)
        {
            // Runs after the chained constructor, which set DebugStr to null, so the type's name
            // is what remains.
            DebugStr = type.Name;
        }

        public MeshSettings(FileTable.FileID file, Newtonsoft.Json.Linq.JArray colorReplacementsNode, Vector2 uv2, bool flipX, Color32 uniformVertexColor)
        {
            DebugStr = null;
            MeshFile = file;
            UV2 = uv2;
            FlipX = flipX;
            UniformVertexColor = uniformVertexColor;
            if (colorReplacementsNode != null)
            {
                // Each array entry is one string holding two colours: seven characters starting at
                // index 0 and seven starting at index 9, each parsed by TryParseColor.
                ColorReplacements = colorReplacementsNode.Children().Select(node =>
                {
                    var parts = node.Value<string>();
                    Welremex.Math.TryParseColor(parts.Substring(0, 7), out Color32 col0);
                    Welremex.Math.TryParseColor(parts.Substring(9, 7), out Color32 col1);
                    // Both colours are converted to linear space to match the PLY vertex
                    // colours, which are linearised as they are read.
                    col0 = col0.Linear();
                    col1 = ((Color)col1).linear;
                    return (col0, col1);
                }).ToArray();
            }
            else
            {
                ColorReplacements = null;
            }
        }

        public bool Equals(MeshSettings other)
        {
            if (MeshFile != other.MeshFile) return false;
            if (UV2 != other.UV2) return false;
            if (FlipX != other.FlipX) return false;
            // Only RGB of the uniform colour is compared, so two settings that differ only in its
            // alpha are equal.
            if (UniformVertexColor.r != other.UniformVertexColor.r
                || UniformVertexColor.g != other.UniformVertexColor.g
                || UniformVertexColor.b != other.UniformVertexColor.b)
            {
                return false;
            }

            // A null list matches only another null list; null and an empty array compare unequal.
            if (ColorReplacements == null)
            {
                if (other.ColorReplacements != null) return false;
            }
            else
            {
                if (other.ColorReplacements == null) return false;
                if (ColorReplacements.Length != other.ColorReplacements.Length) return false;
                // Order matters: the same pairs in a different order compare unequal, which
                // matches ImportPly applying them in sequence.
                for (int i = 0; i < ColorReplacements.Length; i++)
                {
                    var left = ColorReplacements[i];
                    var right = other.ColorReplacements[i];
                    if (left.Item1.a != right.Item1.a ||
                        left.Item1.r != right.Item1.r ||
                        left.Item1.g != right.Item1.g ||
                        left.Item1.b != right.Item1.b)
                        return false;
                    if (left.Item2.a != right.Item2.a ||
                        left.Item2.r != right.Item2.r ||
                        left.Item2.g != right.Item2.g ||
                        left.Item2.b != right.Item2.b)
                        return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            var hash = 27;
            // The arithmetic runs unchecked by default, so the running products may wrap around.
            hash += MeshFile.GetHashCode();
            hash = hash * 13 + UV2.x.GetHashCode();
            hash = hash * 13 + UV2.y.GetHashCode();
            hash = hash * 13 + FlipX.GetHashCode();

            // UniformVertexColor is not hashed. Equal settings still produce equal hashes, so the
            // hash stays consistent with Equals.
            var colorHash = 27;
            if (ColorReplacements != null)
            {
                for (int i = 0; i < ColorReplacements.Length; i++)
                {
                    var (c0, c1) = ColorReplacements[i];
                    // Packs the four bytes into one int. For example, a=255, r=255, g=0, b=0 gives
                    // 255 | 65280 = 65535; the b byte shifted by 24 can set the sign bit.
                    colorHash = 13 * colorHash + (c0.a | (c0.r << 8) | (c0.g << 16) | (c0.b << 24));
                    colorHash = 13 * colorHash + (c1.a | (c1.r << 8) | (c1.g << 16) | (c1.b << 24));
                }
            }

            hash = hash * 13 + colorHash;
            return hash;
        }
    }

    /// <summary>
    /// Parallel per-vertex lists: entry i of verts, normals, tangents and any non-empty optional
    /// list describe the same vertex. triangles holds three indices per triangle. An empty uv,
    /// colors or boneWeights list means the mesh has no such channel.
    /// </summary>
    public class MeshDataTemp
    {
        public List<Vector3> verts;
        public List<int> triangles;
        public List<Vector2> uv;
        public List<Color32> colors;
        public List<Vector3> normals;
        public List<Vector4> tangents;
        public List<BoneWeight> boneWeights;

        public MeshDataTemp()
        {
            verts = new List<Vector3>();
            triangles = new List<int>();
            uv = new List<Vector2>();
            colors = new List<Color32>();
            normals = new List<Vector3>();
            tangents = new List<Vector4>();
            boneWeights = new List<BoneWeight>();
        }

        public void Clear()
        {
            verts.Clear();
            triangles.Clear();
            uv.Clear();
            colors.Clear();
            normals.Clear();
            tangents.Clear();
            boneWeights.Clear();
        }

        /// <summary>
        /// Reads normals and tangents unconditionally, so they must already be filled for every
        /// index. Optional channels stay null in the key when their list is empty.
        /// </summary>
        public VertexKey GetVertexKey(int index)
        {
            var key = new VertexKey
            {
                vert = verts[index],
                normals = normals[index],
                tangents = tangents[index],
            };
            if (uv.Count > 0)
            {
                key.uv = uv[index];
            }
            if (colors.Count > 0)
            {
                key.colors = colors[index];
            }
            if (boneWeights.Count > 0)
            {
                key.boneWeight = boneWeights[index];
            }
            return key;
        }

        /// <summary>
        /// Appends at the end and returns the new index. Optional lists grow only when the key
        /// carries that value, so they stay aligned with verts only if every key has it or none
        /// does.
        /// </summary>
        public int AddVertex(VertexKey key)
        {
            int vertIndex = verts.Count;
            verts.Add(key.vert);
            normals.Add(key.normals);
            tangents.Add(key.tangents);
            if (key.uv != null)
            {
                uv.Add(key.uv.Value);
            }

            if (key.colors != null)
            {
                colors.Add(key.colors.Value);
            }

            if (key.boneWeight != null)
            {
                boneWeights.Add(key.boneWeight.Value);
            }
            return vertIndex;
        }
    }

    /// <summary>
    /// Things you would imagine a vertex to have unique values for
    /// </summary>
    public struct VertexKey : System.IEquatable<VertexKey>
    {
        public Vector3 vert;
        public Vector2? uv;
        public Color32? colors;
        public Vector3 normals;
        public Vector4 tangents;
        public BoneWeight? boneWeight;

        public override bool Equals(object obj)
        {
            if (obj is VertexKey key)
            {
                return this.Equals(key);
            }
            return false;
        }

        /// <summary>
        /// A nullable channel absent on both sides counts as equal, and an absent value never
        /// equals a present one.
        /// </summary>
        public bool Equals(VertexKey other)
        {
            return vert.Equals(other.vert) && EqualityComparer<Vector2?>.Default.Equals(uv, other.uv) && EqualityComparer<Color32?>.Default.Equals(colors, other.colors) && EqualityComparer<BoneWeight?>.Default.Equals(boneWeight, other.boneWeight) && normals.Equals(other.normals) && tangents.Equals(other.tangents);
        }

        public override int GetHashCode()
        {
            return System.HashCode.Combine(vert, uv, colors, normals, tangents, boneWeight);
        }

        public static bool operator ==(VertexKey left, VertexKey right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(VertexKey left, VertexKey right)
        {
            return !(left == right);
        }
    }

    /// <summary>
    /// Scratch buffers for ImportFile: A receives parsed data and B the deduplicated copy, and they
    /// trade places after each import.
    /// </summary>
    public static MeshDataTemp MeshDataCacheA = new MeshDataTemp();
    public static MeshDataTemp MeshDataCacheB = new MeshDataTemp();

    /// <summary>
    /// Returns null when the file type is neither PLY nor OBJ, when parsing throws, or when more
    /// than 65000 unique vertices remain. Otherwise the mesh has positions, triangles, normals,
    /// tangents, optional UV0 and colours, and UV1 set to settings.UV2.
    /// </summary>
    public static Mesh ImportFile(MeshSettings settings, byte[] data)
    {
        // Both caches are emptied first because the parsers, the normal and tangent builders and
        // DedupeMesh all append to their lists.
        MeshDataCacheA.Clear();
        MeshDataCacheB.Clear();
        try
        {
            // The file type registered for MeshFile picks the parser; the content of data is not
            // inspected here.
            if (GameManager.WorldContext.Files.IsFileType(settings.MeshFile, Shared.ECachedFileType.MeshPly))
            {
                ImportPly(data, MeshDataCacheA, settings.ColorReplacements, settings.UniformVertexColor);
            }
            else if (GameManager.WorldContext.Files.IsFileType(settings.MeshFile, Shared.ECachedFileType.MeshObj))
            {
                ImportObj(data, MeshDataCacheA);
            }
            else
            {
                Log.WriteWarning("Mesh not ply or obj?");
                return null;
            }
        }
        catch (System.Exception exception)
        {
            // Any exception thrown by either parser, such as from a malformed number, ends here as
            // a logged null result.
            Log.WriteException(string.Format("Exception loading mesh with fileID {0}, debugStr: {1};", settings.MeshFile.value, settings.DebugStr), exception);
            return null;
        }

        // Mirroring happens before normals are computed, so normals and tangents follow the
        // mirrored positions and reversed winding.
        if (settings.FlipX)
        {
            FlipX(MeshDataCacheA.verts, MeshDataCacheA.triangles);
        }

        // Tangents need UVs; without them, the overload that derives normals only is used.
        if (MeshDataCacheA.uv.Count > 0)
        {
            CalculateNormalsAndTangents(MeshDataCacheA.verts, MeshDataCacheA.triangles, MeshDataCacheA.uv, MeshDataCacheA.normals, MeshDataCacheA.tangents);
        }
        else
        {
            CalculateNormalsAndTangents(MeshDataCacheA.verts, MeshDataCacheA.triangles, MeshDataCacheA.normals, MeshDataCacheA.tangents);
        }

        // De-dupe the mesh, so that only unique combos of positions/uvs remain
        DedupeMesh(MeshDataCacheA, MeshDataCacheB);
        // Swap so that the A contains the data but B is reusable (and cleared on next make)
        Welremex.Helpers.Helper.Swap(ref MeshDataCacheA, ref MeshDataCacheB);

        // The limit is checked after deduplication, so corners merged by DedupeMesh count once.
        if (MeshDataCacheA.verts.Count > 65000)
        {
            Log.WriteError(string.Format("Mesh {0} (debugStr: {1}) contains {2} vertices (max 65000 allowed)", settings.MeshFile.value, settings.DebugStr, MeshDataCacheA.verts.Count));
            return null;
        }

        var mesh = new Mesh();
        mesh.SetVertices(MeshDataCacheA.verts);
        // The last argument asks Unity to recalculate the bounds from the vertices.
        mesh.SetTriangles(MeshDataCacheA.triangles, 0, true);
        if (MeshDataCacheA.uv.Count > 0)
        {
            mesh.SetUVs(0, MeshDataCacheA.uv);
        }
        if (MeshDataCacheA.colors.Count > 0)
        {
            mesh.SetColors(MeshDataCacheA.colors);
        }

        mesh.SetNormals(MeshDataCacheA.normals);
        mesh.SetTangents(MeshDataCacheA.tangents);

        // Every vertex gets the same UV1 value, so that channel carries one constant for the whole
        // mesh.
        var uv2 = new List<Vector2>(MeshDataCacheA.verts.Count);
        for (int i = 0; i < MeshDataCacheA.verts.Count; i++)
        {
            uv2.Add(settings.UV2);
        }
        mesh.SetUVs(1, uv2);

        // Passing true releases the CPU-side copy after upload, so the returned mesh is no longer
        // readable from script.
        mesh.UploadMeshData(true);

        return mesh;
    }

    /// <summary>
    /// Walks the index buffer rather than the vertex list, so vertices no triangle uses are
    /// dropped. Each corner's full VertexKey is looked up and appended to output only the first
    /// time it is seen. For example, source triangles 0,1,2,3,4,5, where vertex 3 equals vertex 2
    /// and vertex 4 equals vertex 1, give four output vertices and triangles 0,1,2,2,1,3. output is
    /// appended to, so it should start empty.
    /// </summary>
    public static void DedupeMesh(MeshDataTemp source, MeshDataTemp output)
    {
        Dictionary<VertexKey, int> uniques = new Dictionary<VertexKey, int>();
        for (int i = 0; i < source.triangles.Count; i++)
        {
            var oldIndex = source.triangles[i];
            var key = source.GetVertexKey(oldIndex);
            if (!uniques.TryGetValue(key, out int newIndex))
            {
                uniques[key] = newIndex = output.AddVertex(key);
            }
            output.triangles.Add(newIndex);
        }
    }

    /// <summary>
    /// Negating x mirrors the mesh, which turns each triangle's facing around. Swapping the first
    /// and third corner, so 0,1,2 becomes 2,1,0, restores the winding; triangles must hold whole
    /// triples.
    /// </summary>
    static void FlipX(List<Vector3> verts, List<int> triangles)
    {
        for (int i = 0; i < verts.Count; i++)
        {
            verts[i] = Vector3.Scale(verts[i], new Vector3(-1, 1, 1));
        }
        for (int i = 0; i < triangles.Count; i += 3)
        {
            var firstCorner = triangles[i];
            var thirdCorner = triangles[i + 2];
            triangles[i] = thirdCorner;
            triangles[i + 2] = firstCorner;
        }
    }

    /// <summary>
    /// Reads an ASCII PLY: a header with vertex and face counts and vertex property columns, then
    /// one line per vertex and one per face. Every face corner becomes a fresh vertex appended
    /// after the originals, and the originals are removed at the end. result therefore shares no
    /// vertices, and its triangles are numbered 0, 1, 2 and so on. A wrong first or second header
    /// line, or a zero count, is logged and returns before anything is added.
    /// </summary>
    static void ImportPly(byte[] data, MeshDataTemp result, (Color32, Color32)[] colorMappings, Color32 uniformVertexColor)
    {
        using (var ms = new System.IO.MemoryStream(data))
        {
            using (var reader = new System.IO.StreamReader(ms))
            {
                var line = reader.ReadLine();
                if (line != "ply")
                {
                    Log.WriteError("Ply file format incorrect");
                    return;
                }
                
                line = reader.ReadLine();
                if (!line.StartsWith("format ascii"))
                {
                    Log.WriteError("Currently only supports ascii ply");
                    return;
                }

                int numFaces = 0;
                int numVerts = 0;
                int vertFloatStartIndex = 0;
                int? redIndex = null;
                int? sIndex = null;
                int? alphaIndex = null;

                // Counts property lines seen so far, giving the column each recognised property
                // occupies in a vertex line. For example, properties x, y, z, s, t, red, green,
                // blue give vertFloatStartIndex 0, sIndex 3 and redIndex 5.
                int currentIndex = 0;

                // The match checks run before the increment below, so each recorded index is
                // zero-based.
                while (true)
                {
                    line = reader.ReadLine();
                    if (line.StartsWith("element vertex "))
                    {
                        numVerts = int.Parse(line.Remove(0, "element vertex ".Length));
                    }
                    else if (line.StartsWith("element face "))
                    {
                        numFaces = int.Parse(line.Remove(0, "element face ".Length));
                    }
                    else if (line == "end_header")
                    {
                        break;
                    }
                    else if (line.Contains("float x")) // positions
                    {
                        vertFloatStartIndex = currentIndex;
                    }
                    else if (line.Contains("float s")) // uv coordinates
                    {
                        sIndex = currentIndex;
                    }
                    else if (line.Contains("uchar red")) // vertex colors
                    {
                        redIndex = currentIndex;
                    }
                    else if (line.Contains("uchar alpha")) // vertex colors
                    {
                        alphaIndex = currentIndex;
                    }

                    if (line.StartsWith("property"))
                    {
                        currentIndex++;
                    }
                }

                if (numVerts == 0 || numFaces == 0)
                {
                    Log.WriteError("Unsupported ply format (no verts or tris)");
                    return;
                }

                for (int i = 0; i < numVerts; i++)
                {
                    line = reader.ReadLine();
                    var parts = line.Split(SPLIT_CHARS, System.StringSplitOptions.RemoveEmptyEntries);

                    // y and z are taken from the two columns after x; likewise t follows s, and
                    // green and blue follow red.
                    result.verts.Add(new Vector3(ParseFloat(parts[vertFloatStartIndex]), ParseFloat(parts[vertFloatStartIndex + 1]), ParseFloat(parts[vertFloatStartIndex + 2])));

                    if (sIndex != null)
                    {
                        result.uv.Add(new Vector2(ParseFloat(parts[sIndex.Value]), ParseFloat(parts[sIndex.Value + 1])));
                    }
                    if (redIndex != null)
                    {
                        var r = ParseByte(parts[redIndex.Value]);
                        var g = ParseByte(parts[redIndex.Value + 1]);
                        var b = ParseByte(parts[redIndex.Value + 2]);
                        // Without an alpha column the colour is fully opaque.
                        var a = alphaIndex != null ? ParseByte(parts[alphaIndex.Value]) : (byte)255;
                        result.colors.Add(new Color32(r, g, b, a).Linear());
                    }
                }

                // in-file colors, replacements and stuff
                if (redIndex != null)
                {
                    if(colorMappings != null)
                    {
                        // Mappings run in array order and each sees the output of earlier ones, so
                        // A→B followed by B→C turns A into C. Only RGB is matched, but the
                        // replacement's alpha is written too.
                        for (int i = 0; i < colorMappings.Length; i++)
                        {
                            var (match, replace) = colorMappings[i];

                            for (int j = 0; j < result.colors.Count; j++)
                            {
                                if (result.colors[j].r == match.r && result.colors[j].g == match.g && result.colors[j].b == match.b)
                                {
                                    result.colors[j] = replace;
                                }
                            }
                        }
                    }
                    else if(uniformVertexColor.r != 255 || uniformVertexColor.g != 255 || uniformVertexColor.b != 255)
                    {
                        // it has vertex colors, and a custom uniform vertex color settings, multiply color data by vertex colors
                        for (int i = 0; i < result.colors.Count; i++)
                        {
                            // The tint applies only when no replacements were given and multiplies
                            // per channel in float space; a tint of 128 in a channel roughly
                            // halves that channel.
                            result.colors[i] = (Color32)((Color)result.colors[i] * (Color)uniformVertexColor);
                        }
                    }
                }
                else if(uniformVertexColor.r != 255 || uniformVertexColor.g != 255 || uniformVertexColor.b != 255)
                {
                    // we have a custom uniform vertex color setting but mesh doesn't have vertex colors so we will add 'em in
                    for (int i = 0; i < result.verts.Count; i++)
                    {
                        // One entry per original vertex, so Index can later copy colours[index]
                        // for each face corner.
                        result.colors.Add(uniformVertexColor);
                    }
                    // Any non-null value makes Index copy colours for face corners; the value
                    // itself is never used as a column.
                    redIndex = -1; // some sort of flag i made up
                }

                // Counts of the original per-vertex entries, removed at the end once every face
                // corner has its own copy.
                var startVert = result.verts.Count;
                var startUv = result.uv.Count;
                var startCol = result.colors.Count;

                // Appends a copy of vertex index, with its uv and colour when present, plus a
                // triangle index equal to the number of corners so far. With four original
                // vertices, the first triangle's copies land at 4, 5 and 6 but are numbered 0, 1,
                // 2. Those numbers become correct once the four originals are removed.
                void Index(int index)
                {
                    result.triangles.Add(result.triangles.Count);
                    result.verts.Add(result.verts[index]);
                    if (sIndex != null)
                    {
                        result.uv.Add(result.uv[index]);
                    }
                    if (redIndex != null)
                    {
                        result.colors.Add(result.colors[index]);
                    }
                }

                bool polygonsWarn = false;
                for (int i = 0; i < numFaces; i++)
                {
                    line = reader.ReadLine();
                    var parts = line.Split(SPLIT_CHARS, System.StringSplitOptions.RemoveEmptyEntries);

                    // The first column is the corner count; missing corner columns default to 0.
                    var numPolys = ParseInt(parts[0]);
                    var vertex0 = ((parts.Length > 1) ? ParseInt(parts[1]) : 0);
                    var vertex1 = ((parts.Length > 2) ? ParseInt(parts[2]) : 0);
                    var vertex2 = ((parts.Length > 3) ? ParseInt(parts[3]) : 0);
                    var vertex3 = ((parts.Length > 4) ? ParseInt(parts[4]) : 0);

                    switch (numPolys)
                    {
                        // Triangle
                        case 3:
                            Index(vertex0);
                            Index(vertex1);
                            Index(vertex2);
                            break;
                        // Quadilateral
                        case 4:
                            // Splits the quad along its shorter diagonal. If v0–v2 is longer, the
                            // triangles are v0,v1,v3 and v1,v2,v3; otherwise they are v0,v1,v2 and
                            // v0,v2,v3. For a unit square both squared diagonals are 2, so the
                            // else branch splits along v0–v2.
                            Index(vertex0);
                            Index(vertex1);
                            // result.verts[vertex0] still reads the original vertex, because the
                            // originals stay at the front until the end.
                            float distanceAcross2 = Vector3.SqrMagnitude(result.verts[vertex0] - result.verts[vertex2]);
                            float distanceAcross3 = Vector3.SqrMagnitude(result.verts[vertex1] - result.verts[vertex3]);
                            if (distanceAcross2 > distanceAcross3)
                            {
                                Index(vertex3);
                                Index(vertex1);
                            }
                            else
                            {
                                Index(vertex2);
                                Index(vertex0);
                            }
                            Index(vertex2);
                            Index(vertex3);
                            break;
                        default:
                            // Other corner counts are skipped and produce no triangles; the error
                            // is logged once per import.
                            if (!polygonsWarn)
                            {
                                polygonsWarn = true;
                                Log.WriteError($"Unsupported polygon size, {numPolys} vertices in 1 face (must be triangles or quads)");
                            }
                            break;
                    }
                }

                // Drops the original block, leaving only per-corner copies whose positions match
                // the triangle indices.
                result.verts.RemoveRange(0, startVert);
                result.uv.RemoveRange(0, startUv);
                result.colors.RemoveRange(0, startCol);
            }
        }
    }

    /// <summary>
    /// Reads only v, vt and f lines, so any normals in the file are ignored and computed later, and
    /// no colours are produced. Each face is read as three corners in v/vt form. OBJ indices start
    /// at 1, hence the subtraction of 1 below. As in ImportPly, every corner becomes its own vertex
    /// and UV, and the original entries are removed at the end.
    /// </summary>
    static void ImportObj(byte[] data, MeshDataTemp results)
    {
        List<Welremex.Vector2Int> facesByVertAndUV = new List<Welremex.Vector2Int>();
        using (var ms = new System.IO.MemoryStream(data))
        {
            using (var reader = new System.IO.StreamReader(ms))
            {
                var line = reader.ReadLine();
                char[] splitChars = { ' ' };
                while (line != null)
                {
                    if (line.StartsWith("f ") || line.StartsWith("v ") || line.StartsWith("vt "))
                    {
                        line = line.Trim();
                        // always reset this string array, in case we read 2 lines and it only fills 2 entries in the array on the
                        // second round, leaving the first entry from the first line in the array.
                        var entries = line.Split(splitChars, 4);
                        switch (entries[0])
                        {
                            case "v":
                                results.verts.Add(new Vector3(ParseFloat(entries[1]), ParseFloat(entries[2]), ParseFloat(entries[3])));
                                break;
                            case "vt":
                                results.uv.Add(new Vector2(ParseFloat(entries[1]), ParseFloat(entries[2])));
                                break;
                            case "f":
                                var subEntries = entries[1].Split('/');
                                // x holds the corner's position index and y its UV index, both
                                // still one-based.
                                facesByVertAndUV.Add(new Welremex.Vector2Int(ParseInt(subEntries[0]), ParseInt(subEntries[1])));
                                subEntries = entries[2].Split('/');
                                facesByVertAndUV.Add(new Welremex.Vector2Int(ParseInt(subEntries[0]), ParseInt(subEntries[1])));
                                subEntries = entries[3].Split('/');
                                facesByVertAndUV.Add(new Welremex.Vector2Int(ParseInt(subEntries[0]), ParseInt(subEntries[1])));
                                break;
                        }
                    }

                    line = reader.ReadLine();
                }
            }
        }

        // convert vertices and UV's to vert/uv pairs per triangle
        int startVertex = results.verts.Count;
        int startUV = results.uv.Count;

        // Each corner gets the next index. For one face f 1/1 2/2 3/3 over three vertices, the
        // copies land at 3, 4 and 5 and are numbered 0, 1, 2, matching their positions after the
        // first three are removed.
        int triangleCount = 0;
        foreach (var vertexAndUV in facesByVertAndUV)
        {
            results.verts.Add(results.verts[vertexAndUV.x - 1]);
            results.uv.Add(results.uv[vertexAndUV.y - 1]);
            results.triangles.Add(triangleCount++);
        }
        results.verts.RemoveRange(0, startVertex);
        results.uv.RemoveRange(0, startUV);
    }

    /// <summary>
    /// Used with RemoveEmptyEntries in ImportPly, so runs of spaces do not create empty columns.
    /// </summary>
    private static char[] SPLIT_CHARS = new char[] { ' ' };

    /// <summary>
    /// All three helpers throw on malformed text, and ImportFile's catch turns that into a logged
    /// null result.
    /// </summary>
    private static byte ParseByte(string str)
    {
        return byte.Parse(str, System.Globalization.CultureInfo.InvariantCulture);
    }
    private static int ParseInt(string str)
    {
        return int.Parse(str, System.Globalization.CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Invariant culture keeps "." as the decimal separator whatever the machine's locale, so "1.5"
    /// parses the same everywhere.
    /// </summary>
    private static float ParseFloat(string str)
    {
        return float.Parse(str, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Builds per-vertex normals by summing each triangle's unnormalised face normal into its three
    /// corners, then normalising each sum. Tangents are appended with Add, so the tangents list
    /// should start empty to stay aligned with verts. normals is sized by FillWithDefault before
    /// the accumulation, which indexes it by vertex.
    /// </summary>
    public static void CalculateNormalsAndTangents(List<Vector3> verts, List<int> triangles, List<Vector3> normals, List<Vector4> tangents)
    {
        normals.FillWithDefault(verts.Count);

        for (int i = 0, len = triangles.Count; i < len; i += 3)
        {
            var index0 = triangles[i + 0];
            var index1 = triangles[i + 1];
            var index2 = triangles[i + 2];

            var point0 = verts[index0];
            var point1 = verts[index1];
            var point2 = verts[index2];

            // The three components expand to the cross product (p1 − p0) × (p2 − p0), whose length
            // is twice the triangle's area. For p0 (0,0,0), p1 (1,0,0) and p2 (0,1,0) it gives
            // (0,0,1).
            var normal = new Vector3()
            {
                x = point0.y * (point1.z - point2.z) - point1.y * (point0.z - point2.z) + point2.y * (point0.z - point1.z),
                y = point0.x * (point2.z - point1.z) + point1.x * (point0.z - point2.z) + point2.x * (point1.z - point0.z),
                z = point0.x * (point1.y - point2.y) - point1.x * (point0.y - point2.y) + point2.x * (point0.y - point1.y),
            };

            var n0 = normals[index0];
            normals[index0] = new Vector3()
            {
                x = n0.x + normal.x,
                y = n0.y + normal.y,
                z = n0.z + normal.z
            };

            var n1 = normals[index1];
            normals[index1] = new Vector3()
            {
                x = n1.x + normal.x,
                y = n1.y + normal.y,
                z = n1.z + normal.z
            };

            var n2 = normals[index2];
            normals[index2] = new Vector3()
            {
                x = n2.x + normal.x,
                y = n2.y + normal.y,
                z = n2.z + normal.z
            };
        }

        // we don't normalize the normals
        // the idea is that triangles will be smaller as the "steepness increases",
        // so we can weigh the normal by the size of the triangle
        // the result is much better shading

        for (int i = 0, len = normals.Count; i < len; i++)
        {
            var normal = normals[i];
            var tangent = Vector3.zero;
            // OrthoNormalize normalises the summed normal and adjusts the tangent relative to it.
            // Converting the Vector3 tangent to a Vector4 leaves w at 0.
            Vector3.OrthoNormalize(ref normal, ref tangent);
            normals[i] = normal;
            tangents.Add(tangent);
        }
    }

    /// <summary>
    /// Uses the same normal accumulation as the overload without UVs. It adds per-triangle s and t
    /// directions, derived from how the UVs change across each triangle, summed per vertex in tan1
    /// and tan2. uv needs an entry for every vertex index the triangles use.
    /// </summary>
    public static void CalculateNormalsAndTangents(List<Vector3> verts, List<int> triangles, List<Vector2> uv, List<Vector3> normals, List<Vector4> tangents)
    {
        normals.FillWithDefault(verts.Count);

        Vector3[] tan1 = new Vector3[verts.Count];
        Vector3[] tan2 = new Vector3[verts.Count];

        for (int i = 0, len = triangles.Count; i < len; i += 3)
        {
            var index0 = triangles[i + 0];
            var index1 = triangles[i + 1];
            var index2 = triangles[i + 2];

            var point0 = verts[index0];
            var point1 = verts[index1];
            var point2 = verts[index2];

            var uv0 = uv[index0];
            var uv1 = uv[index1];
            var uv2 = uv[index2];

            var normal = new Vector3()
            {
                x = point0.y * (point1.z - point2.z) - point1.y * (point0.z - point2.z) + point2.y * (point0.z - point1.z),
                y = point0.x * (point2.z - point1.z) + point1.x * (point0.z - point2.z) + point2.x * (point1.z - point0.z),
                z = point0.x * (point1.y - point2.y) - point1.x * (point0.y - point2.y) + point2.x * (point0.y - point1.y),
            };

            var n0 = normals[index0];
            normals[index0] = new Vector3()
            {
                x = n0.x + normal.x,
                y = n0.y + normal.y,
                z = n0.z + normal.z
            };

            var n1 = normals[index1];
            normals[index1] = new Vector3()
            {
                x = n1.x + normal.x,
                y = n1.y + normal.y,
                z = n1.z + normal.z
            };

            var n2 = normals[index2];
            normals[index2] = new Vector3()
            {
                x = n2.x + normal.x,
                y = n2.y + normal.y,
                z = n2.z + normal.z
            };

            // For p0 (0,0,0), p1 (1,0,0), p2 (0,1,0) with UVs (0,0), (1,0), (0,1): s1 = 1, s2 = 0,
            // t1 = 0, t2 = 1 and r = 1. The s-direction is then (1,0,0) and the t-direction
            // (0,1,0).
            float x1 = point1.x - point0.x;
            float y1 = point1.y - point0.y;
            float z1 = point1.z - point0.z;
            float x2 = point2.x - point0.x;
            float y2 = point2.y - point0.y;
            float z2 = point2.z - point0.z;

            float s1 = uv1.x - uv0.x;
            float s2 = uv2.x - uv0.x;
            float t1 = uv1.y - uv0.y;
            float t2 = uv2.y - uv0.y;

            // r is the determinant of the UV edge matrix. It is 0 when the triangle's UVs are
            // collinear or coincide, and then a large finite factor replaces the division result.
            float r = (s1 * t2 - s2 * t1);

            float recip = 1 / r;
            if (r == 0) recip = 1e10f;

            // normal is reused here to hold the s-direction, which goes into tan1.
            normal = new Vector3() { x = (t2 * x1 - t1 * x2) * recip, y = (t2 * y1 - t1 * y2) * recip, z = (t2 * z1 - t1 * z2) * recip };

            var tan = tan1[index0];
            tan1[index0] = new Vector3()
            {
                x = tan.x + normal.x,
                y = tan.y + normal.y,
                z = tan.z + normal.z
            };

            tan = tan1[index1];
            tan1[index1] = new Vector3()
            {
                x = tan.x + normal.x,
                y = tan.y + normal.y,
                z = tan.z + normal.z
            };

            tan = tan1[index2];
            tan1[index2] = new Vector3()
            {
                x = tan.x + normal.x,
                y = tan.y + normal.y,
                z = tan.z + normal.z
            };

            // normal now holds the t-direction, which goes into tan2.
            normal = new Vector3() { x = (s1 * x2 - s2 * x1) * recip, y = (s1 * y2 - s2 * y1) * recip, z = (s1 * z2 - s2 * z1) * recip };

            tan = tan2[index0];
            tan2[index0] = new Vector3()
            {
                x = tan.x + normal.x,
                y = tan.y + normal.y,
                z = tan.z + normal.z
            };

            tan = tan2[index1];
            tan2[index1] = new Vector3()
            {
                x = tan.x + normal.x,
                y = tan.y + normal.y,
                z = tan.z + normal.z
            };

            tan = tan2[index2];
            tan2[index2] = new Vector3()
            {
                x = tan.x + normal.x,
                y = tan.y + normal.y,
                z = tan.z + normal.z
            };
        }

        // we don't normalize the normals
        // the idea is that triangles will be smaller as the "steepness increases",
        // so we can weigh the normal by the size of the triangle
        // the result is much better shading

        for (int i = 0, len = normals.Count; i < len; i++)
        {
            var normal = normals[i];
            var tan = tan1[i];
            var bitangent = tan2[i];

            // The normal is normalised, and the summed s-direction is made unit length and
            // adjusted against it.
            Vector3.OrthoNormalize(ref normal, ref tan);
            normals[i] = normal;
            // t is normal × tangent, and its dot product with the summed t-direction gives the
            // handedness stored in w. In the example above, (0,0,1) × (1,0,0) = (0,1,0) and the
            // dot with (0,1,0) is 1, so w is 1; a mirrored UV layout gives -1.
            var t = new Vector3()
            {
                x = normal.y * tan.z - normal.z * tan.y,
                y = normal.z * tan.x - normal.x * tan.z,
                z = normal.x * tan.y - normal.y * tan.x
            };

            tangents.Add(new Vector4
            {
                x = tan.x,
                y = tan.y,
                z = tan.z,
                w = (t.x * bitangent.x + t.y * bitangent.y + t.z * bitangent.z) < 0.0f ? -1.0f : 1.0f
            });
        }
    }
}
