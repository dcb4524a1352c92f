/*
 * Holds the light settings for a block type whose light is merged: one color, radius, volume and
 * offset, plus a native list of injection points. The values come either from explicit constructor
 * arguments or from the "merged" object inside a torch JSON object, where any missing key falls
 * back to a default. The injection-point list uses a persistent allocator, so Dispose is what
 * releases it.
 */
using Newtonsoft.Json.Linq;
using Welremex;
using Welremex.Collections.Native;
using UnityEngine;

namespace Lighting
{
    public class BlockTypeLightSettingsMerged : IBlockTypeLightSettings
    {
        private UnsafeNativeList<InjectionPoint, UnsafePersistentAllocator> injectionPoints;

        public float Volume { get; }
        public int Radius { get; }
        public Vector3 Offset { get; }
        public Color Color { get; }
        public UnsafeNativeList<InjectionPoint, UnsafePersistentAllocator> InjectionPoints => injectionPoints;

        public BlockTypeLightSettingsMerged(Vector3 offset, Color color, float intensity, int radius, float volume, InjectionPoint[] injections)
        {
            Volume = volume;
            Radius = radius;
            // The color is converted to linear space and then scaled by intensity across all four
            // channels. For example, white with intensity 5 becomes (5, 5, 5, 5).
            Color = color.linear * intensity;
            Offset = offset;
            // Capacity is reserved for every given injection, and then each one is copied in
            // order.
            injectionPoints = new UnsafeNativeList<InjectionPoint, UnsafePersistentAllocator>(injections.Length);
            for (int i = 0; i < injections.Length; i++)
            {
                injectionPoints.Add(injections[i]);
            }
        }

        public BlockTypeLightSettingsMerged(JObject torch)
        {
            // If there is no "merged" key, construction stops here. The properties keep their
            // defaults and no injection list is allocated.
            if (!torch.TryGetValue("merged", out torch))
            {
                return;
            }

            float intensity = torch.GetAsOrDefault("intensity", 5.0f);
            this.Volume = torch.GetAsOrDefault("volume", 0.5f);
            this.Radius = torch.GetAsOrDefault("range", 16);
            ColorUtility.TryParseHtmlString(torch.GetAsOrDefault("color", "#ffffff"), out Color color);
            this.Offset = new Vector3(torch.GetAsOrDefault("offsetx", 0.0f), torch.GetAsOrDefault("offsety", 0.0f), torch.GetAsOrDefault("offsetz", 0.0f));
            this.Color = color.linear * intensity;
            // Each element of the array becomes one injection point. Its startValue defaults to
            // Radius, which is 16 unless "range" is set.
            if (torch.TryGetValue("injectionPoints", out JArray points))
            {
                injectionPoints = new UnsafeNativeList<InjectionPoint, UnsafePersistentAllocator>(points.Count);
                for (int i = 0; i < points.Count; i++)
                {
                    JObject point = points[i] as JObject;
                    injectionPoints.PrepareAdd() = new InjectionPoint
                    {
                        InjectEvenIfOpaque = point.GetAsOrDefault("injectEvenIfOpaque", false),
                        OffsetX = point.GetAsOrDefault("offsetX", 0),
                        OffsetY = point.GetAsOrDefault("offsetY", 0),
                        OffsetZ = point.GetAsOrDefault("offsetZ", 0),
                        StartValue = point.GetAsOrDefault("startValue", this.Radius),
                        PreventSpread = point.GetAsOrDefault("preventSpread", false)
                    };
                }
                return;
            }

            // Without an array, a single point is created at offset zero that starts at Radius.
            // Here injectEvenIfOpaque defaults to true, whereas the per-point default above is
            // false.
            injectionPoints = new UnsafeNativeList<InjectionPoint, UnsafePersistentAllocator>(1);
            injectionPoints.PrepareAdd() = new InjectionPoint
            {
                InjectEvenIfOpaque = torch.GetAsOrDefault("injectEvenIfOpaque", true),
                OffsetX = 0,
                OffsetY = 0,
                OffsetZ = 0,
                StartValue = this.Radius,
                PreventSpread = false
            };
        }

        public void Dispose()
        {
            injectionPoints.Dispose();
        }

        public LightInstance Spawn(Welremex.Vector3Int position)
        {
            return new LightInstance(position, this, false);
        }

        /// <summary>
        /// The same offset is returned for every voxel, and the voxel argument is ignored.
        /// </summary>
        public Vector3 GetOffset(Welremex.Vector3Int voxel)
        {
            return Offset;
        }
    }
}
