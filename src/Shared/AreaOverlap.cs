/*
 * Decides whether an area of type target may overlap one that allows allowedType: Any admits every
 * target, Job and Construction admit only their own type, and any other value admits nothing.
 */
namespace Shared
{
    public static class AreaOverlap
    {
        public static bool IsAllowed(EAreaOverlapType allowedType, EAreaOverlapType target) 
        {
            switch (allowedType)
            {
                case EAreaOverlapType.Any:
                    return true;
                case EAreaOverlapType.Job:
                    return target == EAreaOverlapType.Job;
                case EAreaOverlapType.Construction:
                    return target == EAreaOverlapType.Construction;
                default:
                    return false;
            }
        }
    }
}
