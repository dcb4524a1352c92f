/*
 * Keeps the client's table of server-announced files, keyed by file ID and identified by a pair of
 * 64-bit hashes, and backs their contents with a local SQLite cache. Initialize reads the server's
 * compressed list of entries, queues a load for every file whose hash pair is already cached, and
 * sends back a request for the rest. ReceiveFilePart then rebuilds each requested file from
 * numbered packets of up to 32768 bytes, stores the finished blob in the cache and decodes it into
 * textures, meshes or audio clips on its entry. Initialize must run before the lookup methods,
 * because it creates the dictionary they read. Dispose releases loaded objects, any half-received
 * file and the database.
 */
using Welremex;
using Welremex.Collections;
using Scenes.ConnectionScreen;
using Shared;
using Shared.Networking;
using SQLitePCL;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;
using static Welremex.Helpers.IOHelper;

public class FileTable : IDisposable
{
    public const string TempFileFolderName = "pip_cs_cache";

    /// <summary>
    /// Single connection to the cache file, opened in the constructor and released and nulled in
    /// Dispose.
    /// </summary>
    private sqliteDB CacheDB;
    /// <summary>
    /// A struct field, so its dictionary is reached in place; EntriesByFileID stays null until
    /// Initialize assigns it.
    /// </summary>
    private FileDatabase Files;
    /// <summary>
    /// File currently being rebuilt from packets; null between files, after a rejected first part
    /// and after the last part is stored.
    /// </summary>
    private LastCachePart lastCacheEntry = null;
    /// <summary>
    /// Bytes carried per file packet; part n starts at byte n * 32768 of the file.
    /// </summary>
    private const int MaxPacketSize = 32768;

    public FileTable()
    {
        // Relative to the working directory; the folder is created before SQLite opens or creates
        // the file.
        string path = "gamedata/cache/client.sqlite3";
        CreateDirectoryFromFile(path);
        CacheDB = new sqliteDB(path);
    }

    /// <summary>
    /// False when the ID is not in the table, otherwise whether any of the entry's declared types
    /// equals type.
    /// </summary>
    public bool IsFileType(FileID id, ECachedFileType type)
    {
        return Files.EntriesByFileID.TryGetValue(id.value, out var file) && file.IsType(type);
    }
    public bool TryGetData<T>(FileID id, out T obj)
    {
        // A null type makes the entry return the first loaded object that is already a T.
        return TryGetData(id, null, out obj);
    }
    /// <summary>
    /// Looks the entry up by the raw ID value and lets Entry.TryGetType choose the object; an
    /// unknown ID gives default and false.
    /// </summary>
    public bool TryGetData<T>(FileID id, ECachedFileType? type, out T obj)
    {
        if (Files.EntriesByFileID.TryGetValue(id.value, out var file))
        {
            return file.TryGetType<T>(type, out obj);
        }
        obj = default;
        return false;
    }

    /// <summary>
    /// Parses the server's file list and starts loading. Each record holds a variable-length ID,
    /// two 64-bit hash halves, a type count and that many type codes, each read as a variable int
    /// and narrowed to a byte. A repeated ID makes Dictionary.Add throw.
    /// </summary>
    public void Initialize(ByteReader rawReader)
    {
        // Replaces any previous table, so only IDs from this message are known afterwards.
        Files.EntriesByFileID = new Dictionary<int, FileDatabase.Entry>();

        var unknownFileIDs = new List<FileID>();
        int totalEntries = 0;
        using (var reader = rawReader.ReadCompressed())
        {
            totalEntries = reader.ReadVariableInt();
            // Registers one connection-screen job per file; Entry.LoadFile marks one job complete
            // each time it runs, whether the data came from the cache or from the network.
            ConnectionScreenManager.AddJobsToDo(totalEntries);
            Log.Write("Received {0} hashes...", totalEntries);
            for (int i = 0; i < totalEntries; i++)
            {
                var fileID = new FileID(reader.ReadVariableInt());
                ulong hash0 = reader.ReadU64();
                ulong hash1 = reader.ReadU64();
                int count = reader.ReadVariableInt();
                var types = new StructList<ECachedFileType>(count);
                for (int j = 0; j < count; j++)
                    types.Add((ECachedFileType)(byte)reader.ReadVariableInt());
                Files.AddEntry(fileID, hash0, hash1, types);
            }
        }

        // All cache lookups share one transaction, committed in the finally block even if a lookup
        // throws.
        CacheDB.BeginTransaction();
        try
        {
            foreach (var file in Files.EntriesByFileID.Values)
            {
                if (CacheDB.TryGetEntry(file.Hash0, file.Hash1, out var data))
                {
                    // A cache hit is not decoded here: the action is queued on the connection
                    // screen, and it disposes the cached buffer after the entry has loaded from
                    // it.
                    ConnectionScreenManager.AddFileTableAction(() =>
                    {
                        file.LoadFile(data);
                        data.Dispose();
                    });
                }
                else
                {
                    // Misses are collected so the server is asked only for files whose hash pair
                    // is absent from the cache.
                    unknownFileIDs.Add(file.FileID);
                }
            }
        }
        finally
        {
            CacheDB.CommitTransaction();
        }

        using (var writer = ByteBuilder.Get())
        {
            writer.Write(ServerMessageType.FileTableRequestIDs);
            // The request is sent even when nothing is missing; it then carries only the count 0
            // and no compressed ID block.
            writer.WriteVariable(unknownFileIDs.Count);
            if (unknownFileIDs.Count > 0)
            {
                using (var innerData = ByteBuilder.Get())
                {
                    for (int i = 0; i < unknownFileIDs.Count; i++)
                    {
                        innerData.WriteVariable(unknownFileIDs[i].value);
                    }
                    writer.WriteCompressed(innerData);
                }
                Log.Write(string.Format("Sent request for {0} unknown file IDs", unknownFileIDs.Count));
            }
            ClientWrapper.Send(writer);
        }
    }

    /// <summary>
    /// Handles one packet of a file requested by Initialize. Every packet repeats the total packet
    /// count; part 0 also carries size, hash pair and file ID and starts a new file. Later parts
    /// must belong to the current file and lie within its announced size. Example: a 70000-byte
    /// file comes as parts 0, 1 and 2, the last holding 70000 - 65536 = 4464 bytes.
    /// </summary>
    public void ReceiveFilePart(ByteReader reader)
    {
        // Each packet resets the connection-screen timeout and advances its progress counters.
        ConnectionScreenManager.RestartTimeout();
        var totalParts = (int)reader.ReadVariableUInt();
        ConnectionScreenManager.TotalPackets = totalParts;
        ConnectionScreenManager.ReceivedPackets++;
        var part = reader.ReadVariableUInt();
        if (part == 0)
        {
            var size = (int)reader.ReadVariableUInt();
            var hash0 = reader.ReadU64();
            var hash1 = reader.ReadU64();
            var fileID = reader.ReadVariableInt();
            // A new first part abandons whatever file was still incomplete.
            lastCacheEntry?.Dispose();
            lastCacheEntry = null;
            // A negative size leaves no current file, so the parts that follow are rejected by the
            // null check below.
            if (size < 0)
            {
                Log.WriteError(string.Format("Received file part with invalid size {0}", size));
                return;
            }
            lastCacheEntry = new LastCachePart(hash0, hash1, size, fileID);
        }

        if (lastCacheEntry == null)
        {
            Log.WriteError(string.Format("Received file part {0} without a preceding first part", part));
            return;
        }

        // For the 70000-byte example, part 3 gives 98304 >= 70000 and is dropped, while part 2
        // gives 65536 and passes; the product is computed as long so large part numbers cannot
        // wrap.
        if (part != 0 && (long)part * MaxPacketSize >= lastCacheEntry.size)
        {
            Log.WriteError(string.Format("Received file part {0} outside of announced size {1}", part, lastCacheEntry.size));
            return;
        }

        // Bytes are copied straight into the preallocated buffer at the part's offset.
        var startOffset = (int)part * MaxPacketSize;
        var packetSize = Welremex.Math.Min(MaxPacketSize, lastCacheEntry.size - startOffset);
        reader.ReadBytes(lastCacheEntry.data.Array, startOffset, packetSize);

        // For 70000 bytes this holds first at part 2, since 65536 + 32768 >= 70000.
        if (startOffset + MaxPacketSize >= lastCacheEntry.size) //this is the last packet of the block
        {
            // The bytes went into the array directly, so the builder's length is set before the
            // buffer is stored and decoded.
            lastCacheEntry.data.SetLength(lastCacheEntry.size); //mark the length as pure data
            // Stored under its hash pair, replacing any older blob with the same key, so the next
            // Initialize finds it in the cache.
            CacheDB.AddEntry(lastCacheEntry.hash0, lastCacheEntry.hash1, lastCacheEntry.data);

            // The blob is cached even when the ID is unknown or the table has not been created, so
            // later sessions can still use it.
            if (Files.EntriesByFileID != null && Files.EntriesByFileID.TryGetValue(lastCacheEntry.fileID, out var entry))
                entry.LoadFile(lastCacheEntry.data);
            else
                Log.WriteError(string.Format("Received file data for unknown file ID {0}", lastCacheEntry.fileID));

            // After decoding, the buffer is released and the current file cleared, so the next
            // file must start with part 0.
            lastCacheEntry.Dispose();
            lastCacheEntry = null;
        }
    }

    /// <summary>
    /// Destroys every entry's loaded objects, drops an unfinished file and closes the database;
    /// CacheDB is null afterwards, so the table cannot be used again.
    /// </summary>
    public void Dispose()
    {
        if (Files.EntriesByFileID != null)
            foreach (var file in Files.EntriesByFileID.Values)
                file.Dispose();

        lastCacheEntry?.Dispose();
        lastCacheEntry = null;

        CacheDB.Dispose();
        CacheDB = null;
    }

    /// <summary>
    /// Wraps the server's integer file ID; equality and hashing use only value, and 0 counts as
    /// invalid.
    /// </summary>
    public struct FileID : IEquatable<FileID>
    {
        public int value;

        public bool IsValid => value != 0;
        public FileID(int val) { value = val; }

        public static FileID ReadFrom(ByteReader reader) { return new FileID(reader.ReadVariableInt()); }

        public override bool Equals(object obj)
        {
            if(obj is FileID) {
                FileID casted = (FileID)obj;

                return value == casted.value;
            }

            return false;
        }

        public bool Equals(FileID obj) => value == obj.value;
        public override int GetHashCode() => -1584136870 + value.GetHashCode();
        
        public static bool operator ==(FileID a, FileID b) => a.value == b.value;
        public static bool operator !=(FileID a, FileID b) => a.value != b.value;
    }
    /// <summary>
    /// Wrapper over a SQLite file with one files table keyed by the two hash halves. Every
    /// statement is prepared once and reused; each use binds, steps and resets, so the statement is
    /// ready for the next call.
    /// </summary>
    class sqliteDB : IDisposable
    {
        private readonly sqlite3 DataBase;
        private readonly sqlite3_stmt begin_transaction;
        private readonly sqlite3_stmt commit_transaction;
        private readonly sqlite3_stmt insert_or_update_file;
        private readonly sqlite3_stmt try_extract_file;

        public sqliteDB(string path)
        {
            // CheckResult only logs failures, so construction carries on even if opening fails.
            CheckResult(raw.sqlite3_open(path, out DataBase));
            // Write-ahead journaling with synchronous level 1 (NORMAL) and a negative cache_size,
            // which SQLite reads as a size in KiB, here about 20000 KiB, rather than a page count.
            CheckResult(raw.sqlite3_exec(DataBase, "PRAGMA journal_mode=WAL"));
            CheckResult(raw.sqlite3_exec(DataBase, "PRAGMA synchronous=1"));
            CheckResult(raw.sqlite3_exec(DataBase, "PRAGMA cache_size=-20000"));
            CheckResult(raw.sqlite3_exec(DataBase, "CREATE TABLE IF NOT EXISTS \"files\" (\"hash0\" INTEGER NOT NULL,\"hash1\" INTEGER NOT NULL,\"data\" BLOB NOT NULL,PRIMARY KEY(\"hash0\", \"hash1\"))"));

            // Upsert: a second blob for the same hash pair overwrites data instead of failing on
            // the primary key.
            CheckResult(raw.sqlite3_prepare_v2(DataBase, "INSERT INTO files (hash0, hash1, data) VALUES (?, ?, ?) ON CONFLICT (hash0, hash1) DO UPDATE SET data=excluded.data", out insert_or_update_file));
            CheckResult(raw.sqlite3_prepare_v2(DataBase, "SELECT data FROM files WHERE hash0=? AND hash1=?", out try_extract_file));

            // BEGIN and COMMIT are prepared too, so transactions follow the same step and reset
            // pattern.
            CheckResult(raw.sqlite3_prepare_v2(DataBase, "BEGIN", out begin_transaction));
            CheckResult(raw.sqlite3_prepare_v2(DataBase, "COMMIT", out commit_transaction));
        }
        public void BeginTransaction()
        {
            CheckResult(raw.sqlite3_step(begin_transaction));
            CheckResult(raw.sqlite3_reset(begin_transaction));
        }
        public void CommitTransaction()
        {
            CheckResult(raw.sqlite3_step(commit_transaction));
            CheckResult(raw.sqlite3_reset(commit_transaction));
        }

        /// <summary>
        /// ROW and DONE are normal outcomes of stepping a statement, so only other codes are
        /// logged; nothing is thrown.
        /// </summary>
        static void CheckResult(int resultCode)
        {
            if (resultCode == raw.SQLITE_OK || resultCode == raw.SQLITE_ROW || resultCode == raw.SQLITE_DONE)
                return;
            Log.WriteError(string.Format("SQLiteChunksDB unexpected result type: {0}", resultCode));
        }

        public void Dispose()
        {
            // Finds every private sqlite3_stmt field by reflection and disposes it before the
            // connection is closed, so a statement field added to this class is finalized without
            // changing this method.
            foreach (var statement in GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Where(field => field.FieldType == typeof(sqlite3_stmt)).Select(field => field.GetValue(this) as sqlite3_stmt))
                statement.Dispose();
            DataBase.Dispose();
        }

        /// <summary>
        /// Binds the hashes as signed 64-bit values, the same reinterpretation AddEntry uses, so
        /// keys above long.MaxValue still match. The blob is read before the reset, because
        /// resetting ends access to the current row. Any other step result is logged and treated as
        /// a miss.
        /// </summary>
        public bool TryGetEntry(ulong hash0, ulong hash1, out ByteBuilder data)
        {
            CheckResult(raw.sqlite3_bind_int64(try_extract_file, 1, (long)hash0));
            CheckResult(raw.sqlite3_bind_int64(try_extract_file, 2, (long)hash1));
            int result = raw.sqlite3_step(try_extract_file);
            switch (result)
            {
                case raw.SQLITE_ROW:
                    data = SQLiteHelper.ReadColumnBlob(try_extract_file, 0);
                    CheckResult(raw.sqlite3_reset(try_extract_file));
                    return true;
                case raw.SQLITE_DONE:
                    data = null;
                    CheckResult(raw.sqlite3_reset(try_extract_file));
                    return false;
                default:
                    Log.WriteError(String.Format("FileTable unexpected result type: {0}", result));
                    goto case raw.SQLITE_DONE;
            }
        }
        public void AddEntry(ulong hash0, ulong hash1, ByteBuilder data)
        {
            CheckResult(raw.sqlite3_bind_int64(insert_or_update_file, 1, (long)hash0));
            CheckResult(raw.sqlite3_bind_int64(insert_or_update_file, 2, (long)hash1));
            // Binds only the written part of the builder, so its length must already equal the
            // real data size.
            CheckResult(raw.sqlite3_bind_blob(insert_or_update_file, 3, data.WrittenBufferAsReadonlySpan()));
            CheckResult(raw.sqlite3_step(insert_or_update_file));
            CheckResult(raw.sqlite3_reset(insert_or_update_file));
        }
    }

    /// <summary>
    /// Buffer for the file being received, preallocated to the announced size so parts can be
    /// copied by offset into data.Array.
    /// </summary>
    class LastCachePart : IDisposable
    {
        public ulong hash0, hash1;
        public int size;
        public ByteBuilder data;
        public int fileID;
        public LastCachePart(ulong hash0, ulong hash1, int size, int fileID)
        {
            this.hash0 = hash0;
            this.hash1 = hash1;
            this.size = size;
            this.data = ByteBuilder.Get();
            data.EnsureCapacity(size);
            this.fileID = fileID;
        }

        public void Dispose()
        {
            data.Dispose();
            data = null;
        }
    }

    /// <summary>
    /// Struct holding the per-ID entry table; AddEntry throws on a repeated ID because it uses
    /// Dictionary.Add.
    /// </summary>
    public struct FileDatabase
    {
        public Dictionary<int, Entry> EntriesByFileID;

        public void AddEntry(FileID fileID, ulong hash0, ulong hash1, StructList<ECachedFileType> types)
        {
            EntriesByFileID.Add(fileID.value, new Entry(fileID, hash0, hash1, types));
        }
        
        /// <summary>
        /// One announced file: its ID, hash pair, and a list of declared types with a parallel list
        /// of loaded objects, which stay null until LoadFile fills them.
        /// </summary>
        public class Entry
        {
            private FileID fileID;
            private ulong hash0, hash1;
            private StructList<ECachedFileType> types;
            private StructList<object> objects;
            public Hash128 Hash => new Hash128(hash0, hash1);

            public FileID FileID => fileID;
            public ulong Hash0 => hash0;
            public ulong Hash1 => hash1;

            public Entry(FileID fileID, ulong hash0, ulong hash1, StructList<ECachedFileType> types)
            {
                this.fileID = fileID;
                this.hash0 = hash0;
                this.hash1 = hash1;
                this.types = types;
                // objects is filled with nulls so index i lines up with types[i] before anything
                // is loaded.
                this.objects = new StructList<object>(types.Count);
                for (int i = 0; i < types.Count; i++)
                    objects.Add(null);
            }


            private static byte[] OGG_HEADER = new byte[] { (byte)'O', (byte)'g', (byte)'g', (byte)'S' };

            /// <summary>
            /// With a type, returns true at the first slot declared as that type, with its object
            /// converted by GetAsT. Without one, returns the first loaded object that is already a
            /// T; null slots never match.
            /// </summary>
            public bool TryGetType<T>(ECachedFileType? testType, out T obj)
            {
                for (int i = 0; i < types.Count; i++)
                {
                    if (testType != null)
                    {
                        if (testType.Value == types[i])
                        {
                            obj = GetAsT<T>(testType.Value, objects[i]);
                            return true;
                        }
                    }
                    else
                    {
                        if (objects[i] is T tresult)
                        {
                            obj = tresult;
                            return true;
                        }
                    }
                }
                obj = default;
                return false;
            }
            /// <summary>
            /// Audio slots hold a one-element AudioClip array that the async load fills later, so
            /// callers asking for an Ogg type get element 0, which is null until that load has
            /// finished.
            /// </summary>
            private T GetAsT<T>(ECachedFileType type, object fileObject)
            {
                switch (type)
                {
                    case ECachedFileType.OggRaw:
                    case ECachedFileType.OggStreamed:
                    case ECachedFileType.OggCompressed:
                        return (T)(object)((AudioClip[])fileObject)[0];
                    default:
                        return (T)fileObject;
                }
            }
            public bool IsType(ECachedFileType type)
            {
                for (int i = 0; i < types.Count; i++)
                    if (types[i] == type)
                        return true;
                return false;
            }
            /// <summary>
            /// Does nothing while the application is quitting. Otherwise destroys each loaded Unity
            /// object or clip and clears every slot, so the entry can be loaded again.
            /// </summary>
            public void Dispose() 
            {
                if(Welremex.Application.IsQuiting)
                    return;
                for (int i = 0; i < objects.Count; i++)
                {
                    if(objects[i] is UnityEngine.Object u)
                        UnityEngine.Object.Destroy(u);
                    else if(objects[i] is AudioClip[] clips)
                    {
                        AudioClip ac = clips[0];
                        if(ac != null)
                        {
                            if(ac.loadType == AudioClipLoadType.Streaming)
                            {
                                //streamed audio is destroyed with a delay of 10-15 seconds
                                UnityEngine.Object.Destroy(ac, Welremex.Random.NextFloat(10.0f,15.0f));
                            }
                            else
                            {
                                UnityEngine.Object.Destroy(ac);
                            }
                        }
                    }
                    objects[i] = null; 
                }
                
            }
            /// <summary>
            /// Decodes the same bytes once for every declared type and stores each result in the
            /// matching slot. A type that throws is logged, its slot keeps its previous value, and
            /// the other types still load. Afterwards the mod callback receives the entry and raw
            /// data, and one connection-screen job is marked complete.
            /// </summary>
            public void LoadFile(ByteBuilder data)
            {
                object LoadFile(ECachedFileType fileType) {
                    switch (fileType) {
                        case ECachedFileType.BlockTextureAlbedo: 
                        case ECachedFileType.BlockTextureNormal: 
                        case ECachedFileType.BlockTextureSpecial1: 
                        case ECachedFileType.BlockTextureSpecial2: 
                            return LoadAsBlockTexture(data, true);
                        case ECachedFileType.Icon: return LoadAsIcon(data);
                        case ECachedFileType.Image: return LoadAsImage(data);
                        case ECachedFileType.NPCTextureLinear: return LoadAsNPCTexture(data, true);
                        case ECachedFileType.NPCTextureGamma: return LoadAsNPCTexture(data, false);
                        case ECachedFileType.MeshPly:
                        case ECachedFileType.MeshObj:
                            {
                                return data.ToArray();
                            }
                        case ECachedFileType.MeshGLB: 
                            {
                                var model = Meshing.NPCModelImporter.ImportModel(data);
                                return model.Value;
                            }
                        case ECachedFileType.OggRaw: 
                        case ECachedFileType.OggCompressed: 
                        case ECachedFileType.OggStreamed:
                            return LoadAudioBytes(data, fileType);
                        // Unknown types are logged and leave a null object in their slot.
                        default: Log.WriteError(string.Format("Unexpected filetype: {0}", fileType)); return null;
                    }
                }

                for (int i = 0; i < types.Count; i++)
                {
                    try
                    {
                        objects[i] = LoadFile(types[i]);
                    }
                    catch (Exception e)
                    {
                        Log.WriteException(string.Format("Exception parsing/loading a file! type {0}", types[i]), e);
                    }
                }

                ModLoader.Callbacks.OnFileLoaded.Invoke(this, data);
                ConnectionScreenManager.AddJobsCompleted(1);
            }
        
            /// <summary>
            /// Returns a one-element array at once; element 0 is set only when the asynchronous
            /// request completes. Data without the OggS magic bytes yields an array whose element
            /// stays null.
            /// </summary>
            private object LoadAudioBytes(ByteBuilder data, ECachedFileType type) 
            {
                //check ogg magic values
                for (int i = 0; i < OGG_HEADER.Length; i++)
                {
                    if (data.Array[i] != OGG_HEADER[i])
                    {
                        Log.WriteWarning("Trying to load ogg file but file didn't start with OggS magic value");
                        return new AudioClip[1];
                    }
                }

                // The file name comes from the hash pair, so an existing file with that name is
                // reused and not rewritten.
                string path = string.Format("gamedata/cache/{0}.ogg", Hash);
                if (!System.IO.File.Exists(path)) {
                    //write to disk the first time we get it
                    //but unity can't load directly from byte array, so we convert to uri and let it do that
                    //so we need to write to a file.
                    int bufferSize = Mathf.Min(data.Length, 65535);
                    // The write buffer is capped at 65535 bytes.
                    using (FileStream fs = new FileStream(path, System.IO.FileMode.Create, System.IO.FileAccess.Write, FileShare.None, bufferSize)) {
                        fs.Write(data.Array, 0, data.Length);
                    }
                }

                Uri uri = new Uri(Path.GetFullPath(path));
                // The compressed and streamed flags follow the requested Ogg type; OggRaw leaves
                // both false.
                DownloadHandlerAudioClip dHA = new DownloadHandlerAudioClip(uri, AudioType.OGGVORBIS) 
                {
                    compressed = type == ECachedFileType.OggCompressed,
                    streamAudio = type == ECachedFileType.OggStreamed
                };
                UnityWebRequest request = new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, dHA, null);
                var result = new AudioClip[1];
                // A separate job covers the async load. It is completed in the finally block even
                // if GetContent throws, and the request is disposed there too.
                ConnectionScreenManager.AddJobsToDo(1);
                ConnectionScreenManager.AddAsyncOp(
                    request.SendWebRequest(),
                    () =>
                    {
                        try
                        {
                            result[0] = DownloadHandlerAudioClip.GetContent(request);
                        }
                        finally
                        {
                            request.Dispose();
                            ConnectionScreenManager.AddJobsCompleted(1);
                        }
                    }
                );
                return result;
            }
            #region textureconversion

            /// <summary>
            /// Block textures use mipmaps, repeat wrapping and trilinear filtering with anisotropy
            /// 16. LoadImage resizes the 1x1 placeholder and, with markNonReadable false, keeps the
            /// pixels readable.
            /// </summary>
            private object LoadAsBlockTexture(ByteBuilder data, bool linear)
            {
                var newTexture = new Texture2D(1, 1, TextureFormat.ARGB32, true, linear);
                newTexture.wrapMode = TextureWrapMode.Repeat;
                newTexture.filterMode = FilterMode.Trilinear;
                newTexture.anisoLevel = 16;

                ImageConversion.LoadImage(newTexture, data.Array, false);
                return newTexture;
            }
            private object LoadAsIcon(ByteBuilder data)
            {
                // Icons and images have no mipmaps, are marked non-readable after loading and
                // clamp at the edges.
                var newTexture = new Texture2D(1, 1, TextureFormat.ARGB32, false, false);
                ImageConversion.LoadImage(newTexture, data.Array, true);
                newTexture.wrapMode = TextureWrapMode.Clamp;
                return newTexture;
            }

            private object LoadAsImage(ByteBuilder data)
            {
                var newTexture = new Texture2D(1, 1, TextureFormat.ARGB32, false, false);
                ImageConversion.LoadImage(newTexture, data.Array, true);
                newTexture.wrapMode = TextureWrapMode.Clamp;
                return newTexture;
            }

            /// <summary>
            /// Loads like a block texture, then returns the result of WaterMaterial.ScaleCopy,
            /// sized by the saved texture quality setting.
            /// </summary>
            private object LoadAsNPCTexture(ByteBuilder data, bool linear)
            {
                Texture2D newTexture = new Texture2D(1, 1, TextureFormat.ARGB32, true, linear);
                newTexture.wrapMode = TextureWrapMode.Repeat;
                newTexture.filterMode = FilterMode.Trilinear;
                newTexture.anisoLevel = 16;

                ImageConversion.LoadImage(newTexture, data.Array, false);
                Color32[] tempArray = null;
                return WaterMaterial.ScaleCopy(newTexture, SavedVariables.Get.GetTextureQuality().GetCombo(TextureQualitySetting.Count), ref tempArray);
            }

            #endregion
        }
    }

}
