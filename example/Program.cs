/*
 * Drives the example scene through six physics steps and prints every joint's motor and lock state
 * after each one. Commands set through the grader's IGraderAGX and ISteer views stay in force
 * between steps. The scene's hydraulic lock, engine-speed scale and engineOn field are then
 * changed in turn to show their effect on the same joints.
 */
using System;
using AGXUnity;
using VehicleDynamics.AGX;
using VehicleDynamics.AGX.Example;

var scene = new GraderScene();
IGraderAGX grader = scene.Grader;
ISteer steer = scene.Grader;

// Motor and lock controllers are never null here, since Constraint.Create gives every joint one of
// each; names are padded to 28 columns and speeds to six characters with three decimals.
void Print(int step, string what)
{
    Console.WriteLine($"step {step}: {what}");
    foreach (var (name, joint) in scene.Joints)
    {
        var motor = joint.GetController<TargetSpeedController>();
        var lockController = joint.GetController<LockController>();
        Console.WriteLine($"  {name,-28} motor {(motor.Enable ? "on " : "off")} speed {motor.Speed,6:0.000}  lock {(lockController.Enable ? "on " : "off")}");
    }

    Console.WriteLine($"  active: tip {grader.IsMoldboardTipActive} sideShift {grader.IsMoldboardSideShiftActive} circle {grader.IsCircleRotationActive} ripper {grader.IsRipperActive} articulation {grader.IsArticulationAutoCenterActive}  hydraulic lock {grader.HydraulicLock}");
    Console.WriteLine($"  values: tip {grader.MoldboardTipValue:0.000} sideShift {grader.MoldboardSideShiftValue:0.000} circle {grader.CircleRotationValue:0.000} articulation {grader.ArticulationValue:0.000} lean {grader.LeanValue:0.000} lift {grader.LeftLiftCylinderValue:0.000}/{grader.RightLiftCylinderValue:0.000} steer {steer.CurrentSteer:0.000}");
}

grader.NormalizedMoldboardTipSpeedCmd = 1f;
grader.NormalizedMoldboardSideShiftSpeedCmd = -1f;
grader.NormalizedCircleRotationSpeedCmd = 0.5f;
grader.NormalizedRipperSpeedCmd = 1f;
grader.NormalizedArticulationCmd = 0.5f;
grader.NormalizedFrontWheelsLeanCmd = 0.5f;
grader.NormalizedLeftLiftCylinderCmd = 1f;
steer.NormalizedSteer = -0.5f;
// The commands are set once and stay in force, so both steps drive with the same values.
for (var step = 1; step <= 2; step++)
{
    scene.Step();
    Print(step, "driven; side shift from rest to negative waits one step; right lift cylinder left at zero");
}

grader.NormalizedCircleRotationSpeedCmd = -0.5f;
grader.NormalizedRipperSpeedCmd = 0f;
scene.Step();
Print(3, "circle rotation reversed (held one step), ripper to zero (locked)");

scene.Grader.RPMmod = 0.5f;
scene.Step();
Print(4, "engine at half speed (RPMmod 0.5)");

scene.HydraulicLock.IsLocked = true;
grader.NormalizedMoldboardTipSpeedCmd = -1f;
scene.Step();
Print(5, "hydraulic lock on: the tip command reversed changes nothing");

scene.HydraulicLock.IsLocked = false;
// engineOn is a protected serialized field, so it is set by reflection, as the inspector would set
// it.
scene.SetField("engineOn", false);
scene.Step();
Print(6, "engine off: every joint locks");
