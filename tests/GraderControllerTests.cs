/*
 * Tests the grader controller against a fresh GraderScene, since xUnit creates a new test-class
 * instance for each test. A test sets commands or serialized fields, calls Step one or more times,
 * then checks each joint's motor and lock controllers and the position the stub engine moved it
 * to. Expected speeds are command × per-joint factor × RPMmod, and the numbers in each test pin
 * those factors down. AssertDriven and AssertLocked name the two states a joint is left in.
 */
using System.Reflection;
using AGXUnity;
using VehicleDynamics.AGX.Example;
using Xunit;

namespace VehicleDynamics.AGX.Tests
{
    public class GraderControllerTests
    {
        /// <summary>
        /// Not readonly: some tests swap in a test scene or a scene missing a joint partway
        /// through, and the helpers always read the current one.
        /// </summary>
        private GraderScene _scene = new GraderScene();

        private GraderController Grader => _scene.Grader;

        private TargetSpeedController Motor(string joint) => _scene.Joints[joint].GetController<TargetSpeedController>();

        private LockController Lock(string joint) => _scene.Joints[joint].GetController<LockController>();

        private float Position(string joint) => _scene.Joints[joint].GetCurrentAngle();

        /// <summary>
        /// Speeds are compared to five decimals, because float products need not equal the literal
        /// exactly.
        /// </summary>
        private void AssertDriven(string joint, float speed)
        {
            Assert.True(Motor(joint).Enable, joint);
            Assert.False(Lock(joint).Enable, joint);
            Assert.Equal(speed, Motor(joint).Speed, 5);
        }

        /// <summary>
        /// Exact equality holds because the stub's Step copies the lock position into the joint.
        /// </summary>
        private void AssertLocked(string joint)
        {
            Assert.False(Motor(joint).Enable, joint);
            Assert.True(Lock(joint).Enable, joint);
            Assert.Equal(Position(joint), Lock(joint).Position);
        }

        [Fact]
        public void StartFindsTheHydraulicLockAndEveryJointsControllersAndNativeJoint()
        {
            object Field(string name) => typeof(GraderController).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Grader);

            Assert.Same(_scene.HydraulicLock, Field("_hydraulicLock"));
            foreach (var (name, joint) in _scene.Joints)
            {
                var kind = name.EndsWith("Prismatic") ? "Prismatic" : "Hinge";
                // Drops the first letter and the kind suffix, then prefixes an underscore and the
                // lower-cased first letter. MoldboardTipPrismatic is 21 characters, and
                // Substring(1, 21 - 9 - 1) gives oldboardTip, so the expected fields are
                // _moldboardTipSpeedController, _moldboardTipLockController,
                // _moldboardTipNativePrismatic and _moldboardTipRangeController.
                var stem = "_" + char.ToLower(name[0]) + name.Substring(1, name.Length - kind.Length - 1);
                Assert.Same(Motor(name), Field(stem + "SpeedController"));
                Assert.Same(Lock(name), Field(stem + "LockController"));
                Assert.Same(joint.Native, Field(stem + "Native" + kind));
                if (kind == "Prismatic")
                    Assert.Same(joint.GetController<RangeController>(), Field(stem + "RangeController"));
            }
        }

        [Fact]
        public void MoldboardTipFollowsItsCommandAndLocksWhereItStandsAtZero()
        {
            Grader.NormalizedMoldboardTipSpeedCmd = 0.5f;
            _scene.Step();
            // A command of 0.5 gives 0.1, so the factor is 0.2; one 0.02 s step then moves the
            // joint 0.1 × 0.02 = 0.002.
            AssertDriven("MoldboardTipPrismatic", 0.1f);
            Assert.Equal(0.1f * GraderScene.FixedDeltaTime, Position("MoldboardTipPrismatic"), 5);

            Grader.NormalizedMoldboardTipSpeedCmd = 0f;
            _scene.Step();
            AssertLocked("MoldboardTipPrismatic");
            // The lock holds 0.002, where the joint stood, not zero.
            Assert.NotEqual(0f, Lock("MoldboardTipPrismatic").Position);
        }

        [Theory]
        [InlineData("MoldboardSideShiftPrismatic", 4f)]
        [InlineData("CircleRotationHinge", 6f)]
        public void AReversalIsHeldLockedForExactlyOneStep(string joint, float mod)
        {
            void Command(float value)
            {
                if (joint == "CircleRotationHinge")
                    Grader.NormalizedCircleRotationSpeedCmd = value;
                else
                    Grader.NormalizedMoldboardSideShiftSpeedCmd = value;
            }

            Command(-0.5f);
            _scene.Step();
            AssertLocked(joint);
            _scene.Step();
            AssertDriven(joint, -0.5f * mod);

            Command(0.5f);
            _scene.Step();
            AssertLocked(joint);
            _scene.Step();
            AssertDriven(joint, 0.5f * mod);
        }

        [Fact]
        public void RipperFollowsItsCommandHoldsAReversalAndLocksAtZero()
        {
            Grader.NormalizedRipperSpeedCmd = 0.5f;
            _scene.Step();
            // A positive command from rest drives at once: 0.5 × 0.8 = 0.4.
            AssertDriven("RipperPrismatic", 0.4f);
            Assert.True(Grader.IsRipperActive);

            // On reversal the ripper is locked and reported inactive for one step, then driven at
            // -0.4.
            Grader.NormalizedRipperSpeedCmd = -0.5f;
            _scene.Step();
            AssertLocked("RipperPrismatic");
            Assert.False(Grader.IsRipperActive);
            _scene.Step();
            AssertDriven("RipperPrismatic", -0.4f);

            Grader.NormalizedRipperSpeedCmd = 0f;
            _scene.Step();
            AssertLocked("RipperPrismatic");

            // Without a ripper joint, commanding the ripper and then zeroing it must leave the
            // other joints working; articulation is still driven at 1 × 0.8.
            _scene = new GraderScene(missingJoint: "RipperPrismatic");
            Grader.NormalizedRipperSpeedCmd = 1f;
            Grader.NormalizedArticulationCmd = 1f;
            _scene.Step();
            Grader.NormalizedRipperSpeedCmd = 0f;
            _scene.Step();
            AssertDriven("ArticulationHinge", 0.8f);
        }

        [Fact]
        public void LiftCylindersFollowTheirOwnCommands()
        {
            Grader.NormalizedLeftLiftCylinderCmd = 1f;
            Grader.NormalizedRightLiftCylinderCmd = -0.5f;
            _scene.Step();
            // Each side has factor 0.5 and takes only its own command: 1 gives 0.5, and -0.5 gives
            // -0.25.
            AssertDriven("LeftLiftCylinderPrismatic", 0.5f);
            AssertDriven("RightLiftCylinderPrismatic", -0.25f);
        }

        [Fact]
        public void SteeringDrivesArticulationSteerAndOpposedLean()
        {
            Grader.NormalizedArticulationCmd = 0.5f;
            Grader.NormalizedSteer = -0.5f;
            Grader.NormalizedFrontWheelsLeanCmd = 0.5f;
            _scene.Step();
            // Articulation is 0.5 × 0.8 = 0.4. Steer is -0.5 × 0.5 = -0.25 on both wheels. Lean is
            // 0.5 × 0.5, giving +0.25 on the left and -0.25 on the right.
            AssertDriven("ArticulationHinge", 0.4f);
            AssertDriven("LeftWheelSteerHinge", -0.25f);
            AssertDriven("RightWheelSteerHinge", -0.25f);
            AssertDriven("LeftWheelLeanHinge", 0.25f);
            AssertDriven("RightWheelLeanHinge", -0.25f);
        }

        [Fact]
        public void EngineSpeedScalesEverySpeed()
        {
            Grader.RPMmod = 0.5f;
            Grader.NormalizedMoldboardTipSpeedCmd = 1f;
            Grader.NormalizedArticulationCmd = 1f;
            _scene.Step();
            // RPMmod 0.5 halves each speed: tip 1 × 0.2 × 0.5 = 0.1, and articulation 1 × 0.8 ×
            // 0.5 = 0.4.
            AssertDriven("MoldboardTipPrismatic", 0.1f);
            AssertDriven("ArticulationHinge", 0.4f);
        }

        [Fact]
        public void WithTheEngineOffEveryJointLocksAndNoCommandMovesOne()
        {
            Grader.NormalizedMoldboardTipSpeedCmd = 1f;
            Grader.NormalizedSteer = 1f;
            _scene.Step();
            // The engine stops after one driven step, so joints that are already moving must lock
            // too; the lift command given afterwards never moves its joint off zero.
            _scene.SetField("engineOn", false);
            Grader.NormalizedLeftLiftCylinderCmd = 1f;
            _scene.Step();
            _scene.Step();
            foreach (var joint in _scene.Joints.Keys)
                AssertLocked(joint);
            Assert.Equal(0f, Position("LeftLiftCylinderPrismatic"));
        }

        [Fact]
        public void WhileHydraulicallyLockedCommandsChangeNothing()
        {
            _scene.HydraulicLock.IsLocked = true;
            Assert.True(Grader.HydraulicLock);
            Grader.NormalizedMoldboardTipSpeedCmd = 1f;
            _scene.Step();
            // While locked, the tip motor stays off at position zero; once unlocked, the standing
            // command drives it at 1 × 0.2 on the next step.
            Assert.False(Motor("MoldboardTipPrismatic").Enable);
            Assert.Equal(0f, Position("MoldboardTipPrismatic"));

            _scene.HydraulicLock.IsLocked = false;
            Assert.False(Grader.HydraulicLock);
            _scene.Step();
            AssertDriven("MoldboardTipPrismatic", 0.2f);
        }

        [Fact]
        public void ActivityFlagsFollowTheDrivenJointUntilLockedOrAtARangeEnd()
        {
            Assert.False(Grader.IsMoldboardTipActive);
            Grader.NormalizedMoldboardTipSpeedCmd = 1f;
            Grader.NormalizedArticulationCmd = 1f;
            _scene.Step();
            Assert.True(Grader.IsMoldboardTipActive);
            Assert.True(Grader.IsArticulationAutoCenterActive);

            // The tip climbs 0.004 per step until the stub's range clamp sets it to exactly 0.5,
            // which ends the loop. The hinge has no range, so articulation stays active.
            while (Position("MoldboardTipPrismatic") < GraderScene.PrismaticRange)
                _scene.Step();
            Assert.False(Grader.IsMoldboardTipActive);
            Assert.True(Grader.IsArticulationAutoCenterActive);

            Grader.NormalizedArticulationCmd = 0f;
            _scene.Step();
            Assert.False(Grader.IsArticulationAutoCenterActive);
        }

        [Fact]
        public void ReadOutsGiveTheJointsPositions()
        {
            Grader.NormalizedMoldboardTipSpeedCmd = 1f;
            Grader.NormalizedMoldboardSideShiftSpeedCmd = 0.1f;
            Grader.NormalizedCircleRotationSpeedCmd = 0.2f;
            Grader.NormalizedArticulationCmd = 0.3f;
            Grader.NormalizedFrontWheelsLeanCmd = 0.4f;
            Grader.NormalizedLeftLiftCylinderCmd = 0.5f;
            Grader.NormalizedRightLiftCylinderCmd = -0.6f;
            Grader.NormalizedSteer = 0.7f;
            _scene.Step();
            _scene.Step();
            // The lean read-out is checked against the left lean hinge, and CurrentSteer against
            // the left steer hinge. After two steps every position is nonzero, so a read-out stuck
            // at zero fails.
            var readOuts = new[]
            {
                ("MoldboardTipPrismatic", Grader.MoldboardTipValue), ("MoldboardSideShiftPrismatic", Grader.MoldboardSideShiftValue),
                ("CircleRotationHinge", Grader.CircleRotationValue), ("ArticulationHinge", Grader.ArticulationValue),
                ("LeftWheelLeanHinge", Grader.LeanValue), ("LeftLiftCylinderPrismatic", Grader.LeftLiftCylinderValue),
                ("RightLiftCylinderPrismatic", Grader.RightLiftCylinderValue), ("LeftWheelSteerHinge", Grader.CurrentSteer)
            };
            foreach (var (joint, value) in readOuts)
            {
                Assert.NotEqual(0f, value);
                Assert.Equal(Position(joint), value);
            }
        }

        [Fact]
        public void TestSceneDrivesEveryAssignedJointFromTheInspector()
        {
            // In a test scene with the controller off, speeds come from serialized fields. Tip is
            // 1 × 0.2, ripper 1 × 0.8, both lean hinges 0.5 × 0.5 with the same sign, and lift -1
            // × 0.5; the unset circle field leaves it driven at 0.
            _scene = new GraderScene(isTestScene: true);
            _scene.SetField("controllerEnabled", false);
            // A joint field cleared after Start must leave that joint's motor off.
            _scene.SetField("RightLiftCylinderPrismatic", null);
            _scene.SetField("_moldboardTip", 1f);
            _scene.SetField("_ripper", 1f);
            _scene.SetField("_wheelLean", 0.5f);
            _scene.SetField("_leftLiftCylinder", -1f);
            _scene.Step();
            AssertDriven("MoldboardTipPrismatic", 0.2f);
            AssertDriven("RipperPrismatic", 0.8f);
            AssertDriven("LeftWheelLeanHinge", 0.25f);
            AssertDriven("RightWheelLeanHinge", 0.25f);
            AssertDriven("LeftLiftCylinderPrismatic", -0.5f);
            AssertDriven("CircleRotationHinge", 0f);
            Assert.False(Motor("RightLiftCylinderPrismatic").Enable);
        }

        [Fact]
        public void ControllerOffHoldsEveryJointAndSwitchingResetsThemFirst()
        {
            // Disabling the controller resets every joint and then, outside a test scene, locks
            // each one where it stands in the same step.
            _scene.SetField("controllerEnabled", false);
            _scene.Step();
            foreach (var joint in _scene.Joints.Keys)
                AssertLocked(joint);

            // In a test scene the switch only resets: after one normal step, a single FixedUpdate
            // leaves every motor on at speed zero with no lock.
            _scene = new GraderScene(isTestScene: true);
            _scene.Step();
            _scene.SetField("controllerEnabled", false);
            _scene.GameObject.SendMessage("FixedUpdate");
            foreach (var joint in _scene.Joints.Keys)
                AssertDriven(joint, 0f);
        }
    }
}
