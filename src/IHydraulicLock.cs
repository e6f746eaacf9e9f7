/*
 * A read-only view of a lock flag, which HydraulicLock implements.
 */
namespace VehicleDynamics.AGX
{
    public interface IHydraulicLock
    {
        bool IsLocked { get; }
    }
}
