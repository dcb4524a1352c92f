// Stand-in for Unity's ProfilerMarker: markers that record nothing.
namespace Unity.Profiling
{
    public struct ProfilerMarker
    {
        public ProfilerMarker(string name)
        {
        }
    }
}
