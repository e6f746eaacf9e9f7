/*
 * Settable normalized steer and effectiveness, plus a read-only current steer.
 */
namespace VehicleDynamics.AGX
{
    public interface ISteer
    {
        float NormalizedSteer { get; set; }
        float Effectiveness { get; set; }
        float CurrentSteer { get; }
    }
}
