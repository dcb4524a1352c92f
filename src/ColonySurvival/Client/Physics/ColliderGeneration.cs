/*
 * Keeps temporary box colliders alive around tracked transforms, keyed by voxel in a map of pooled
 * blocks. Update is throttled to at most about 20 runs per second. Each run queries a cube of
 * voxels around every source that moved to another voxel, creates or refreshes blocks for solid
 * voxels, then evicts blocks whose reasons have lapsed. Block-change callbacks keep existing
 * colliders in step with the world, and origin shifts move live colliders. Physics.SyncTransforms
 * follows each batch so the physics engine sees the moved colliders.
 */
using ModLoader;
using Welremex;
using Welremex.Collections;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Mathematics;
using UnityEngine;
using static World;
using Vector3Int = Welremex.Vector3Int;
using BoundsInt = Welremex.BoundsInt;
using Time = Welremex.Time;

namespace ColonySurvival.Client.Physics
{
  [ModManagerAttribute]
  public static class ColliderGeneration
  {

    /// <summary>
    /// The range is a half-extent in voxels; range 2 queries 5×5×5 = 125 voxels. The source's last
    /// voxel starts invalid, so the first update always spawns colliders.
    /// </summary>
    public static void StartTracking(Transform transform, int range)
    {
      trackedColliders.Add(new ColliderSource(transform, range));
    }

    private static List<ColliderSource> trackedColliders = new List<ColliderSource>(10);
    private static readonly Hashmap<Vector3Int, ColliderBlock> madeBlocks = new Hashmap<Vector3Int, ColliderBlock>(128);
    static ObjectPool<ColliderBlock> colliderPool = new ObjectPool<ColliderBlock>(() => new ColliderBlock(), 100, block => block.Reset(), block => block.Dispose());
    /// <summary>
    /// Keys to drop after eviction are collected here, so madeBlocks is not changed while its
    /// enumerator runs.
    /// </summary>
    static Welremex.Collections.StructList<Vector3Int> ClearCache = new Welremex.Collections.StructList<Vector3Int>(10);


    [BurstCompile]
    static class Burst
    {
      [BurstCompile]
      public static void QueryWorld(
          ref World.WorldNativeReadCopy world,
          ref MultiQueryWorld<Welremex.Collections.Native.UnsafePersistentAllocator> query,
          int range,
          ref int3 voxel)
      {
        QueryWorldForCollidersBurst(ref world, ref query, range, ref voxel);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      [BurstCompile]
      static void QueryWorldForCollidersBurst(
          ref World.WorldNativeReadCopy world,
          ref MultiQueryWorld<Welremex.Collections.Native.UnsafePersistentAllocator> query,
          int range,
          ref int3 voxel)
      {
        // Queues every offset in the cube, so range 1 gives 3×3×3 = 27 queries. ProcessQuery then
        // fills the per-chunk results.
        for (int x = -range; x <= range; x++)
        {
          for (int y = -range; y <= range; y++)
          {
            for (int z = -range; z <= range; z++)
            {
              query.AddQuery(voxel + math.int3(x, y, z));
            }
          }
        }

        world.ProcessQuery(ref query);
      }
    }


    /// <summary>
    /// Both bounds are inclusive: min (0,0,0) and max (1,1,1) visit 8 voxels, read directly from
    /// the world.
    /// </summary>
    public static void SpawnAround(World world, BoundsInt bounds, EBlockSpawnReason reason)
    {
      for (int x = bounds.min.x; x <= bounds.max.x; x++)
      {
        for (int y = bounds.min.y; y <= bounds.max.y; y++)
        {
          for (int z = bounds.min.z; z <= bounds.max.z; z++)
          {
            Vector3Int voxel = new Vector3Int(x, y, z);
            if (world.TryGetTypeAt(voxel, out ushort blockType) && ItemTypes.TryGetType(blockType, out var type))
            {
              if (type.IsSolid || type.CollidersAnyPhysics)
              {
                CreateOrMarkBlock(voxel, type, reason);
              }
            }
          }
        }
      }
      UnityEngine.Physics.SyncTransforms();
    }

    /// <summary>
    /// Results come back grouped by chunk, and each chunk-local index is turned into a world voxel.
    /// The caller must clear queryCache afterwards, as UpdateInternal does.
    /// </summary>
    public static void SpawnAround(Vector3Int voxel, int range, EBlockSpawnReason reason, ref MultiQueryWorld<Welremex.Collections.Native.UnsafePersistentAllocator> queryCache)
    {
      var world = GameManager.WorldContext.World.GetNativeReadData();
      int3 origin = (int3)voxel;
      Burst.QueryWorld(ref world, ref queryCache, range, ref origin);

      var enumerator = queryCache.ChunkQueries.GetEnumeratorRaw();
      while (enumerator.MoveNext())
      {
        int3 chunkPos = enumerator.GetCurrentKey();
        ref Welremex.Collections.Native.UnsafeNativeList<World.QueryEntry, Welremex.Collections.Native.UnsafePersistentAllocator> results = ref enumerator.GetCurrentValue().ChunkQueries;

        for (int i = 0; i < results.Count; i++)
        {
          QueryEntry entry = results[i];
          if (entry.ResultType == 2 && ItemTypes.TryGetType(entry.ResultItemType, out var type))
          {
            if (type.IsSolid || type.CollidersAnyPhysics)
            {
              var localVoxel = new Vector3Byte((int)entry.ChunkLocalIndex);
              Vector3Int worldVoxel = (Vector3Int)localVoxel.ToWorld(chunkPos);
              CreateOrMarkBlock(worldVoxel, type, reason);
            }
          }
        }
      }

      UnityEngine.Physics.SyncTransforms();
    }

    [Flags]
    public enum EBlockSpawnReason
    {
      None = 0,
      Player = 1,
      Ragdoll = 2,
    }

    private static double lastUpdate = 0;
    private static double currentUpdate;
    private const double updateInterval = 0.05;//20 times per second
    private static MultiQueryWorld<Welremex.Collections.Native.UnsafePersistentAllocator> QueryCache;

    /// <summary>
    /// Per frame update loop, updates the tracked objects and updates the map
    /// </summary>
    public static void Update()
    {
      if (GameManager.WorldContext.World == null) return;

      var currentTime = Time.SecondsSinceStartDoubleThisFrame;
      // The comparison uses elapsed wall time, so the rate does not depend on frame rate.
      if (currentTime - lastUpdate > updateInterval)
      {
        lastUpdate = currentTime;
        UpdateInternal();
        UnityEngine.Physics.SyncTransforms();
      }
    }

    [ModCallbackAttribute(EModCallbackType.OnMainMenuLoaded, "collidergen.reset")]
    static void Reset()
    {
      colliderPool.Clear();
      trackedColliders.Clear();
    }

    [ModCallbackAttribute(EModCallbackType.OnOriginShift, "welremex.client.collidergenerationmove")]
    static void OnShift(Vector3Int shift)
    {
      // Colliders sit in shifted Unity space while map keys are real voxels, so only positions
      // move. Inactive objects are skipped because Set repositions them when they are reused.
      var localShift = shift.Vector;
      var enumerator = madeBlocks.GetValueEnumerator();
      while (enumerator.MoveNext())
      {
        var value = enumerator.Current;
        for (int i = 0; i < value.gameObjects.Count; i++)
        {
          var go = value.gameObjects[i];
          if (go != null && go.activeSelf)
          {
            go.transform.position -= localShift;
          }
        }
      }

      UnityEngine.Physics.SyncTransforms();
    }

    private static void UpdateInternal()
    {
      currentUpdate = Time.SecondsSinceStartDoubleThisFrame;

      // Iterates backwards so RemoveAt does not skip the next source. ColliderSource is a struct,
      // so the updated copy must be written back.
      for (int i = trackedColliders.Count - 1; i >= 0; i--)
      {
        var collider = trackedColliders[i];
        if (collider.transform == null)
        {
          trackedColliders.RemoveAt(i);
          continue;
        }

        Vector3Int voxel = new Vector3Int(FloatingOrigin.FakeToReal(collider.transform.position));
        if (collider.lastVoxel != voxel)
        {
          collider.lastVoxel = voxel;
          trackedColliders[i] = collider;
          SpawnAround(voxel, collider.range, EBlockSpawnReason.Ragdoll, ref QueryCache);
          QueryCache.ClearForReuse();
        }
      }

      // A block survives in two cases. It may carry Ragdoll and have been refreshed within
      // MAX_TIME seconds, or it may carry Player with its first box closer to the player than √27
      // ≈ 5.2 units. For example, 5 units gives 25 < 27 and the block is kept, while 6 units gives
      // 36 and the block is evicted.
      float MAX_TIME = (float)RagdollTracker.settingMaxTime;
      Vector3 playerPos = PlayerBody.PositionFake;

      var enumerator = madeBlocks.GetPairEnumerator();
      while (enumerator.MoveNext())
      {
        var pair = enumerator.Current;
        Vector3Int voxel = pair.Item1;
        ColliderBlock block = pair.Item2;
        bool remove = true;

        double timePassed = currentUpdate - block.lastUpdate;
        if ((block.reason & EBlockSpawnReason.Ragdoll) != 0 && timePassed <= MAX_TIME)
        {
          remove = false;
        }

        if (remove && (block.reason & EBlockSpawnReason.Player) != 0 && block.gameObjects.Count > 0 && block.gameObjects[0] != null)
        {
          if (Vector3.SqrMagnitude(playerPos - block.gameObjects[0].transform.position) < 27f)
          {
            remove = false;
          }
        }
        if (remove)
        {
          colliderPool.Return(block);
          ClearCache.Add(voxel);
        }
      }

      if (ClearCache.Count > 0)
      {
        for (int i = 0; i < ClearCache.Count; i++)
        {
          madeBlocks.Remove(ClearCache[i]);
        }
        ClearCache.ClearBlittables();
      }
    }

    private static void CreateOrMarkBlock(Vector3Int position, ItemTypes.ItemType type, EBlockSpawnReason reason)
    {
      // A changed type rebuilds the boxes and replaces the reason. The same type adds the reason
      // and refreshes the timestamp that eviction reads.
      if (madeBlocks.TryGetValue(position, out var block))
      {
        if (block.type != type)
        {
          block.Set(position, type, reason);
          return;
        }

        block.reason |= reason;
        block.lastUpdate = currentUpdate;
        return;
      }

      block = colliderPool.Get();
      block.Set(position, type, reason);
      madeBlocks.Insert(position, block);
    }

    private class Callbacks : ModLoaderInterfaces.IOnBlockChange, ModLoaderInterfaces.IModCallbackConsumer, ModLoaderInterfaces.IOnQuit, ModLoaderInterfaces.IOnMainMenuLoaded
    {
      public void OnBlockChange(World.Callbacks.BlockChangeData data)
      {
        var type = ItemTypes.GetType(data.TypeNew);
        bool solid = type.IsSolid || type.CollidersAnyPhysics;

        // A known voxel is rebuilt for its new type with its reasons kept, or it is pooled and
        // dropped once it stops colliding.
        if (madeBlocks.TryGetValue(data.Position, out var block))
        {
          //was part of the tracking system
          if (solid)
          {
            //update positions
            block.Set(data.Position, type, block.reason);
          }
          else
          {
            colliderPool.Return(block);
            madeBlocks.Remove(data.Position);
          }
        }
        else if (solid)
        {
          bool shouldMake = false;
          for (int i = 0; i < trackedColliders.Count; i++)
          {
            ColliderSource source = trackedColliders[i];
            int range = source.range;
            // Uses the largest absolute axis difference: a source at (10,0,0) with range 2 covers
            // (12,1,-2), since 2 ≤ 2.
            if ((data.Position - source.lastVoxel).MaxPartAbs <= range)
            {
              shouldMake = true;
              break;
            }
          }

          //should be inside tracking range
          if (shouldMake)
          {
            CreateOrMarkBlock(data.Position, type, EBlockSpawnReason.Player);
          }
        }
      }

      public void OnMainMenuLoaded()
      {
        // Allocated once, and UpdateInternal relies on it. OnQuit releases it.
        if (!QueryCache.ChunkQueries.IsAllocated)
        {
          QueryCache = MultiQueryWorld<Welremex.Collections.Native.UnsafePersistentAllocator>.New(10);
        }
      }

      public void OnQuit()
      {
        QueryCache.Dispose();
      }
    }

    private struct ColliderSource
    {
      public Transform transform;
      public int range;
      public Vector3Int lastVoxel;

      public ColliderSource(Transform transf, int r)
      {
        transform = transf;
        range = r;
        lastVoxel = Vector3Int.invalidPos;
      }
    }

    /// <summary>
    /// One voxel's colliders. Box 0 is the one eviction measures against the player, and lastUpdate
    /// drives Ragdoll expiry.
    /// </summary>
    private class ColliderBlock
    {
      public double lastUpdate;
      public StructList<GameObject> gameObjects;
      public ItemTypes.ItemType type;

      public EBlockSpawnReason reason;

      public void Set(Vector3Int position, ItemTypes.ItemType type, EBlockSpawnReason reason)
      {
        this.reason = reason;
        this.type = type;
        if (!gameObjects.IsAllocated)
        {
          gameObjects = new StructList<GameObject>(3);
        }

        // Block positions are real voxels, but GameObjects live in the origin-shifted space.
        var realPos = FloatingOrigin.RealToFake(position);
        UnityEngine.Vector3 fakePos = realPos.Vector;

        // A type with neither flag uses zero boxes, so the loop below deactivates them all.
        int used = 0;
        if (type.CollidersAnyPhysics)
        {
          // Multi-collider types get one box per collider, offset from the block position. Boxes
          // at higher indices left over from an earlier type are deactivated below.
          for (int i = 0; i < type.Colliders.Count; i++)
          {
            var bounds = type.Colliders[i].Box;
            SetBox(i, new Bounds(bounds.Center + fakePos, bounds.Size));
          }
          used = type.Colliders.Count;
        }
        else if (type.IsSolid)
        {
          SetBox(0, new Bounds(fakePos, Vector3.one));
          used = 1;
        }

        for (int i = used; i < gameObjects.Count; i++)
        {
          if (gameObjects[i] != null)
          {
            gameObjects[i].SetActive(false);
          }
        }

        lastUpdate = currentUpdate;
      }

      static Transform colliderParent;

      public void SetBox(int index, Bounds bounds)
      {
        if (colliderParent == null)
        {
          colliderParent = new GameObject("ColliderParent").transform;
        }

        // Destroyed objects are pruned first so that indexes only ever point at live objects. The
        // list then grows with inactive collider objects on layer 11, under one shared parent,
        // until the index exists.
        for (int i = gameObjects.Count - 1; i >= 0; i--)
        {
          if (gameObjects[i] == null)
          {
            gameObjects.RemoveAt(i);
          }
        }

        while (index >= gameObjects.Count)
        {
          GameObject go = new GameObject();
          gameObjects.Add(go);
          go.AddComponent<BoxCollider>();
          go.transform.parent = colliderParent;
          go.layer = 11;
          go.SetActive(false);
        }

        GameObject obj = gameObjects[index];
        obj.transform.position = bounds.center;
        obj.GetComponent<BoxCollider>().size = bounds.size;
        obj.SetActive(true);
      }

      /// <summary>
      /// If any object was destroyed, the whole list is dropped, including references to earlier
      /// objects already deactivated.
      /// </summary>
      public void Reset()
      {
        for (int i = 0; i < gameObjects.Count; i++)
        {
          if (gameObjects[i] == null)
          {
            gameObjects.Clear();
            break;
          }

          gameObjects[i].SetActive(false);
        }

        type = null;
      }

      public void Dispose()
      {
        for (int i = 0; i < gameObjects.Count; i++)
        {
          GameObject.Destroy(gameObjects[i]);
        }
        // The default list reads as unallocated, so the next Set allocates a fresh one.
        gameObjects = default;
        type = null;
      }
    }
  }
}
