/*
 * Declares the grader's control surface: signed normalized commands for each hydraulic function
 * and for the wheels, read-only hydraulic-lock and activity flags, and position read-outs.
 */
namespace VehicleDynamics.AGX
{
    public interface IGraderAGX
    {
        /// <summary>
        /// The tests drive these commands with values between -1 and 1.
        /// </summary>
        float NormalizedMoldboardTipSpeedCmd { get; set; }
        float NormalizedMoldboardSideShiftSpeedCmd { get; set; }
        float NormalizedCircleRotationSpeedCmd { get; set; }
        float NormalizedRipperSpeedCmd { get; set; }
        float NormalizedArticulationCmd { get; set; }
        float NormalizedLeftWheelSteerCmd { get; set; }
        float NormalizedRightWheelSteerCmd { get; set; }
        float NormalizedFrontWheelsLeanCmd { get; set; }
        float NormalizedLeftLiftCylinderCmd { get; set; }
        float NormalizedRightLiftCylinderCmd { get; set; }

        bool HydraulicLock { get; }
        bool IsMoldboardTipActive { get; }
        bool IsMoldboardSideShiftActive { get; }
        bool IsCircleRotationActive { get; }
        bool IsRipperActive { get; }
        bool IsArticulationAutoCenterActive { get; }

        /// <summary>
        /// In the tests, each read-out equals the current position of the joint it mirrors.
        /// </summary>
        float MoldboardTipValue { get; }
        float MoldboardSideShiftValue { get; }
        float CircleRotationValue { get; }
        float ArticulationValue { get; }
        float LeanValue { get; }
        float LeftLiftCylinderValue { get; }
        float RightLiftCylinderValue { get; }
    }
}
