/*
 * Drives the joints of an articulated grader in an AGX physics scene: moldboard tip and side
 * shift, circle rotation, ripper, frame articulation, left and right steering, front-wheel lean
 * and left and right lift cylinders. Once per physics step, SetConstraintsSpeed reads the
 * normalized command properties and either drives each joint at a scaled target speed or locks it.
 * Each joint keeps three pieces of state in step: its lock controller, its speed controller and an
 * active flag, which the public Set methods and the private Lock methods switch together.
 * InitializeConstraintsReferences must run before any of this, because every other method uses the
 * controller and native handles it caches. The hydraulic lock component found in Init can stop all
 * commands for a step.
 */
using AGXUnity;
using UnityEngine;

namespace VehicleDynamics.AGX
{
    /// <summary>
    /// Each joint appears in six parallel groups: a speed multiplier, an inspector test slider, the
    /// serialized Constraint, cached speed and lock controllers, a native handle and an active
    /// flag. Adding a joint means extending every group and every per-joint method below.
    /// </summary>
    public class GraderController : MachineryAGXController, IGraderAGX, ISteer
    {
        /// <summary>
        /// Per-joint multipliers that SetPrismaticSpeed and SetHingeSpeed receive together with
        /// RPMmod; both steer hinges share wheelSteerMod, both lean hinges share wheelLeanMod and
        /// both lift cylinders share liftCylinderMod.
        /// </summary>
        [SerializeField] private float moldboardTipMod = .2f;
        [SerializeField] private float moldboardSideShiftMod = 4f;
        [SerializeField] private float circleRotationMod = 6f;
        [SerializeField] private float ripperMod = .8f;
        [SerializeField] private float articulationAutoCenterMod = .8f;
        [SerializeField] private float wheelSteerMod = .5f;
        [SerializeField] private float wheelLeanMod = .5f;
        [SerializeField] private float liftCylinderMod = .5f;

        /// <summary>
        /// Inspector sliders limited to -1..1, read only by Update when the test-scene path runs
        /// with the controller disabled.
        /// </summary>
        [SerializeField, Range(-1f, 1f)] private float _moldboardTip;
        [SerializeField, Range(-1f, 1f)] private float _moldboardSideShift;
        [SerializeField, Range(-1f, 1f)] private float _circleRotation;
        [SerializeField, Range(-1f, 1f)] private float _ripper;
        [SerializeField, Range(-1f, 1f)] private float _articulationAutoCenter;
        [SerializeField, Range(-1f, 1f)] protected float _drive;
        [SerializeField, Range(-1f, 1f)] protected float _wheelSteer;
        [SerializeField, Range(-1f, 1f)] protected float _wheelLean;
        [SerializeField, Range(-1f, 1f)] protected float _leftLiftCylinder;
        [SerializeField, Range(-1f, 1f)] protected float _rightLiftCylinder;
        /// <summary>
        /// Joints are optional; every method checks the Constraint reference with Unity's implicit
        /// bool before it touches that joint's cached controllers.
        /// </summary>
        [SerializeField] private Constraint MoldboardTipPrismatic;
        [SerializeField] private Constraint MoldboardSideShiftPrismatic;
        [SerializeField] private Constraint CircleRotationHinge;
        [SerializeField] private Constraint RipperPrismatic;
        [SerializeField] private Constraint ArticulationHinge;
        [SerializeField] private Constraint LeftWheelSteerHinge;
        [SerializeField] private Constraint RightWheelSteerHinge;
        [SerializeField] private Constraint LeftWheelLeanHinge;
        [SerializeField] private Constraint RightWheelLeanHinge;
        [SerializeField] private Constraint LeftLiftCylinderPrismatic;
        [SerializeField] private Constraint RightLiftCylinderPrismatic;

        /// <summary>
        /// Cached from the matching Constraint in InitializeConstraintsReferences and left null
        /// when that Constraint is unassigned.
        /// </summary>
        private TargetSpeedController _moldboardTipSpeedController;
        private TargetSpeedController _moldboardSideShiftSpeedController;
        private TargetSpeedController _circleRotationSpeedController;
        private TargetSpeedController _ripperSpeedController;
        private TargetSpeedController _articulationSpeedController;
        private TargetSpeedController _leftWheelSteerSpeedController;
        private TargetSpeedController _rightWheelSteerSpeedController;
        private TargetSpeedController _leftWheelLeanSpeedController;
        private TargetSpeedController _rightWheelLeanSpeedController;
        private TargetSpeedController _leftLiftCylinderSpeedController;
        private TargetSpeedController _rightLiftCylinderSpeedController;

        private LockController _moldboardTipLockController;
        private LockController _moldboardSideShiftLockController;
        private LockController _circleRotationLockController;
        private LockController _ripperLockController;
        private LockController _articulationLockController;
        private LockController _leftWheelSteerLockController;
        private LockController _rightWheelSteerLockController;
        private LockController _leftWheelLeanLockController;
        private LockController _rightWheelLeanLockController;
        private LockController _leftLiftCylinderLockController;
        private LockController _rightLiftCylinderLockController;

        /// <summary>
        /// Native AGX joint handles, used for the speed calls and for reading the current joint
        /// coordinate through getAngle.
        /// </summary>
        private agx.Prismatic _moldboardTipNativePrismatic;
        private agx.Prismatic _moldboardSideShiftNativePrismatic;
        private agx.Hinge _circleRotationNativeHinge;
        private agx.Prismatic _ripperNativePrismatic;
        private agx.Hinge _articulationNativeHinge;
        private agx.Hinge _leftWheelSteerNativeHinge;
        private agx.Hinge _rightWheelSteerNativeHinge;
        private agx.Hinge _leftWheelLeanNativeHinge;
        private agx.Hinge _rightWheelLeanNativeHinge;
        private agx.Prismatic _leftLiftCylinderNativePrismatic;
        private agx.Prismatic _rightLiftCylinderNativePrismatic;

        /// <summary>
        /// Only the five prismatic joints get a range controller assigned in
        /// InitializeConstraintsReferences; the hinge entries stay null.
        /// </summary>
        private RangeController _moldboardTipRangeController;
        private RangeController _moldboardSideShiftRangeController;
        private RangeController _circleRotationRangeController;
        private RangeController _ripperRangeController;
        private RangeController _articulationRangeController;
        private RangeController _leftWheelSteerRangeController;
        private RangeController _rightWheelSteerRangeController;
        private RangeController _leftWheelLeanRangeController;
        private RangeController _rightWheelLeanRangeController;
        private RangeController _leftLiftCylinderRangeController;
        private RangeController _rightLiftCylinderRangeController;
        /// <summary>
        /// True from a Set call until the matching Lock method actually locks the joint; the public
        /// IsXActive properties combine it with a range check.
        /// </summary>
        private bool _moldboardTipActive  ;
        private bool _moldboardSideShiftActive ;
        private bool _circleRotationActive ;
        private bool _ripperActive ;
        private bool _articulationActive;
        private bool _leftWheelSteerActive;
        private bool _rightWheelSteerActive;
        private bool _leftWheelLeanActive;
        private bool _rightWheelLeanActive;
        private bool _leftLiftCylinderActive;
        private bool _rightLiftCylinderActive;
        /// <summary>
        /// Previous step's command for side shift, circle rotation and ripper, kept so that a
        /// change of sign can be detected before the joint is driven.
        /// </summary>
        private float lastMoldboardSideShiftValue;
        private float lastCircleRotationValue;
        private float lastRipperValue;
        private float lastArticulationValue;

        /// <summary>
        /// Assigned in Init and read on every step by IsHydraulicLocked.
        /// </summary>
        private IHydraulicLock _hydraulicLock;


        /// <summary>
        /// Normalized commands written by external input code and read once per step by
        /// SetConstraintsSpeed; the lean command feeds both lean hinges with opposite signs.
        /// </summary>
        public float NormalizedMoldboardTipSpeedCmd { get; set; }
        public float NormalizedMoldboardSideShiftSpeedCmd { get; set; }
        public float NormalizedCircleRotationSpeedCmd { get; set; }
        public float NormalizedRipperSpeedCmd { get; set; }
        public float NormalizedArticulationCmd { get; set; }
        public float NormalizedLeftWheelSteerCmd { get; set; }
        public float NormalizedRightWheelSteerCmd { get; set; }
        public float NormalizedFrontWheelsLeanCmd { get; set; }
        public float NormalizedLeftLiftCylinderCmd { get; set; }
        public float NormalizedRightLiftCylinderCmd { get; set; }
        /// <summary>
        /// A single steer command that drives both the left and the right steer hinge.
        /// </summary>
        public float NormalizedSteer { get; set; }
        public float Effectiveness { get; set; }
        /// <summary>
        /// Reads only the left steer hinge, converting getAngle's double to float; it needs
        /// InitializeConstraintsReferences to have cached that hinge.
        /// </summary>
        public float CurrentSteer => (float)_leftWheelSteerNativeHinge.getAngle();

        public bool HydraulicLock => IsHydraulicLocked();
        /// <summary>
        /// Both terms must hold: the joint was last driven rather than locked, and
        /// IsConstraintInRange accepts its range controller.
        /// </summary>
        public bool IsMoldboardTipActive => _moldboardTipActive && IsMoldboardTipInRange();
        public bool IsMoldboardSideShiftActive => _moldboardSideShiftActive && IsMoldboardSideShiftInRange();
        public bool IsCircleRotationActive => _circleRotationActive && IsCircleRotationInRange();
        public bool IsRipperActive => _ripperActive && IsRipperInRange();
        public bool IsArticulationAutoCenterActive => _articulationActive && IsArticulationAutoCenterInRange();


        /// <summary>
        /// Calls the base initialization first, then looks up the hydraulic lock on the same
        /// GameObject.
        /// </summary>
        public override void Init()
        {
            base.Init();
            // Unity returns null when no component implements IHydraulicLock, so a hydraulic lock
            // component on this GameObject is a precondition of IsHydraulicLocked.
            _hydraulicLock = GetComponent<IHydraulicLock>();
        }

        /// <summary>
        /// Each value reads its cached native joint through getAngle and narrows the double to
        /// float; reading it before the handle is cached dereferences null.
        /// </summary>
        public float MoldboardTipValue => (float)_moldboardTipNativePrismatic.getAngle();
        public float MoldboardSideShiftValue => (float)_moldboardSideShiftNativePrismatic.getAngle();
        public float CircleRotationValue => (float)_circleRotationNativeHinge.getAngle();
        public float ArticulationValue => (float)_articulationNativeHinge.getAngle();
        public float LeanValue => (float)_leftWheelLeanNativeHinge.getAngle();
        public float LeftLiftCylinderValue => (float)_leftLiftCylinderNativePrismatic.getAngle();
        public float RightLiftCylinderValue => (float)_rightLiftCylinderNativePrismatic.getAngle();

        /// <summary>
        /// Every public Set method follows the same three steps: release the lock, apply a scaled
        /// target speed, mark the joint active. The matching Constraint must be assigned, because
        /// the lock controller is used directly.
        /// </summary>
        public void SetMoldboardTip(float value)
        {
            // The lock is released before the speed is applied so that the joint is free to move
            // at the commanded speed.
            _moldboardTipLockController.Enable = false;
            SetPrismaticSpeed(_moldboardTipNativePrismatic, _moldboardTipSpeedController, value, moldboardTipMod, RPMmod);

            // The flag lets LockMoldboardTip tell later that this joint is moving, and it feeds
            // IsMoldboardTipActive.
            _moldboardTipActive = true;
        }

        public void SetMoldboardSideShift(float value)
        {
            _moldboardSideShiftLockController.Enable = false;
            SetPrismaticSpeed(_moldboardSideShiftNativePrismatic, _moldboardSideShiftSpeedController, value, moldboardSideShiftMod, RPMmod);

            _moldboardSideShiftActive = true;
        }

        public void SetCircleRotation(float value)
        {
            _circleRotationLockController.Enable = false;
            SetHingeSpeed(_circleRotationNativeHinge, _circleRotationSpeedController, value, circleRotationMod, RPMmod);

            _circleRotationActive = true;
        }

        public void SetRipper(float value)
        {
            _ripperLockController.Enable = false;
            SetPrismaticSpeed(_ripperNativePrismatic, _ripperSpeedController, value, ripperMod, RPMmod);

            _ripperActive = true;
        }

        public void SetArticulationAutoCenter(float value)
        {
            _articulationLockController.Enable = false;
            SetHingeSpeed(_articulationNativeHinge, _articulationSpeedController, value, articulationAutoCenterMod, RPMmod);

            _articulationActive = true;
        }

        public void SetLeftWheelSteer(float value)
        {
            _leftWheelSteerLockController.Enable = false;
            SetHingeSpeed(_leftWheelSteerNativeHinge, _leftWheelSteerSpeedController, value, wheelSteerMod, RPMmod);

            _leftWheelSteerActive = true;
        }

        public void SetRightWheelSteer(float value)
        {
            _rightWheelSteerLockController.Enable = false;
            SetHingeSpeed(_rightWheelSteerNativeHinge, _rightWheelSteerSpeedController, value, wheelSteerMod, RPMmod);

            _rightWheelSteerActive = true;
        }

        public void SetLeftWheelLean(float value)
        {
            _leftWheelLeanLockController.Enable = false;
            SetHingeSpeed(_leftWheelLeanNativeHinge, _leftWheelLeanSpeedController, value, wheelLeanMod, RPMmod);

            _leftWheelLeanActive = true;
        }

        public void SetRightWheelLean(float value)
        {
            _rightWheelLeanLockController.Enable = false;
            SetHingeSpeed(_rightWheelLeanNativeHinge, _rightWheelLeanSpeedController, value, wheelLeanMod, RPMmod);

            _rightWheelLeanActive = true;
        }

        public void SetLeftLiftCylinder(float value)
        {
            _leftLiftCylinderLockController.Enable = false;
            SetPrismaticSpeed(_leftLiftCylinderNativePrismatic, _leftLiftCylinderSpeedController, value, liftCylinderMod, RPMmod);

            _leftLiftCylinderActive = true;
        }

        public void SetRightLiftCylinder(float value)
        {
            _rightLiftCylinderLockController.Enable = false;
            SetPrismaticSpeed(_rightLiftCylinderNativePrismatic, _rightLiftCylinderSpeedController, value, liftCylinderMod, RPMmod);

            _rightLiftCylinderActive = true;
        }

        /// <summary>
        /// Returns the component's lock state directly, without a null check.
        /// </summary>
        public bool IsHydraulicLocked()
        {
            return _hydraulicLock.IsLocked;
        }

        /// <summary>
        /// For each assigned Constraint, caches its speed controller, lock controller and native
        /// joint, and for the prismatics its RangeController; unassigned joints leave all of these
        /// null.
        /// </summary>
        protected override void InitializeConstraintsReferences()
        {
            if (MoldboardTipPrismatic)
            {
                _moldboardTipSpeedController = GetTargetSpeedController(MoldboardTipPrismatic);
                _moldboardTipLockController = GetLockController(MoldboardTipPrismatic);
                _moldboardTipNativePrismatic = InitializeNativePrismatic(MoldboardTipPrismatic);
                // The range controller is fetched through the Constraint's generic GetController,
                // not through a helper.
                _moldboardTipRangeController = MoldboardTipPrismatic.GetController<RangeController>();
            }

            if (MoldboardSideShiftPrismatic)
            {
                _moldboardSideShiftSpeedController = GetTargetSpeedController(MoldboardSideShiftPrismatic);
                _moldboardSideShiftLockController = GetLockController(MoldboardSideShiftPrismatic);
                _moldboardSideShiftNativePrismatic = InitializeNativePrismatic(MoldboardSideShiftPrismatic);
                _moldboardSideShiftRangeController = MoldboardSideShiftPrismatic.GetController<RangeController>();
            }

            // The hinge branches here cache speed, lock and native handles but no range
            // controller.
            if (CircleRotationHinge)
            {
                _circleRotationSpeedController = GetTargetSpeedController(CircleRotationHinge);
                _circleRotationLockController = GetLockController(CircleRotationHinge);
                _circleRotationNativeHinge = InitializeNativeHinge(CircleRotationHinge);
            }

            if (RipperPrismatic)
            {
                _ripperSpeedController = GetTargetSpeedController(RipperPrismatic);
                _ripperLockController = GetLockController(RipperPrismatic);
                _ripperNativePrismatic = InitializeNativePrismatic(RipperPrismatic);
                _ripperRangeController = RipperPrismatic.GetController<RangeController>();
            }

            if (ArticulationHinge)
            {
                _articulationSpeedController = GetTargetSpeedController(ArticulationHinge);
                _articulationLockController = GetLockController(ArticulationHinge);
                _articulationNativeHinge = InitializeNativeHinge(ArticulationHinge);
            }

            if (LeftWheelSteerHinge)
            {
                _leftWheelSteerSpeedController = GetTargetSpeedController(LeftWheelSteerHinge);
                _leftWheelSteerLockController = GetLockController(LeftWheelSteerHinge);
                _leftWheelSteerNativeHinge = InitializeNativeHinge(LeftWheelSteerHinge);
            }

            if (RightWheelSteerHinge)
            {
                _rightWheelSteerSpeedController = GetTargetSpeedController(RightWheelSteerHinge);
                _rightWheelSteerLockController = GetLockController(RightWheelSteerHinge);
                _rightWheelSteerNativeHinge = InitializeNativeHinge(RightWheelSteerHinge);
            }

            if (LeftWheelLeanHinge)
            {
                _leftWheelLeanSpeedController = GetTargetSpeedController(LeftWheelLeanHinge);
                _leftWheelLeanLockController = GetLockController(LeftWheelLeanHinge);
                _leftWheelLeanNativeHinge = InitializeNativeHinge(LeftWheelLeanHinge);
            }

            if (RightWheelLeanHinge)
            {
                _rightWheelLeanSpeedController = GetTargetSpeedController(RightWheelLeanHinge);
                _rightWheelLeanLockController = GetLockController(RightWheelLeanHinge);
                _rightWheelLeanNativeHinge = InitializeNativeHinge(RightWheelLeanHinge);
            }

            if (LeftLiftCylinderPrismatic)
            {
                _leftLiftCylinderSpeedController = GetTargetSpeedController(LeftLiftCylinderPrismatic);
                _leftLiftCylinderLockController = GetLockController(LeftLiftCylinderPrismatic);
                _leftLiftCylinderNativePrismatic = InitializeNativePrismatic(LeftLiftCylinderPrismatic);
                _leftLiftCylinderRangeController = LeftLiftCylinderPrismatic.GetController<RangeController>();
            }

            if (RightLiftCylinderPrismatic)
            {
                _rightLiftCylinderSpeedController = GetTargetSpeedController(RightLiftCylinderPrismatic);
                _rightLiftCylinderLockController = GetLockController(RightLiftCylinderPrismatic);
                _rightLiftCylinderNativePrismatic = InitializeNativePrismatic(RightLiftCylinderPrismatic);
                _rightLiftCylinderRangeController = RightLiftCylinderPrismatic.GetController<RangeController>();
            }

            // Set after all branches whatever joints were found, which lets Update proceed.
            _init = true;
        }

        /// <summary>
        /// Locks every joint; each helper skips joints that are unassigned or already locked, so
        /// calling this repeatedly is harmless.
        /// </summary>
        protected override void LockConstraints()
        {
            LockMoldboardTip();

            LockMoldboardSideShift();

            LockCircleRotation();

            LockRipper();

            LockArticulationAutoCenter();

            LockLeftWheelSteer();

            LockRightWheelSteer();

            LockLeftWheelLean();

            LockRightWheelLean();

            LockLeftLiftCylinder();

            LockRightLiftCylinder();
        }

        /// <summary>
        /// Runs every joint's drive-or-lock decision in a fixed order.
        /// </summary>
        protected override void SetConstraintsSpeed()
        {
            // While hydraulically locked the method returns before any Set or Lock helper runs, so
            // no joint gets a new speed or lock from it during that step.
            if (IsHydraulicLocked())
                return;

            SetMoldboardTipSpeed();

            SetMoldboardSideShiftSpeed();

            SetCircleRotationSpeed();

            SetRipperSpeed();

            SetArticulationAutoCenter();

            SetLeftWheelSteer();

            SetRightWheelSteer();

            SetLeftWheelLean();

            SetRightWheelLean();

            SetLeftLiftCylinder();

            SetRightLiftCylinder();
        }

        /// <summary>
        /// Passes all eleven joints to ResetConstraint, including unassigned ones, together with
        /// their possibly null controllers.
        /// </summary>
        protected override void ControllerConstraintsReset()
        {
            ResetConstraint(MoldboardTipPrismatic, _moldboardTipSpeedController, _moldboardTipLockController);
            ResetConstraint(MoldboardSideShiftPrismatic, _moldboardSideShiftSpeedController, _moldboardSideShiftLockController);
            ResetConstraint(CircleRotationHinge, _circleRotationSpeedController, _circleRotationLockController);
            ResetConstraint(RipperPrismatic, _ripperSpeedController, _ripperLockController);
            ResetConstraint(ArticulationHinge, _articulationSpeedController, _articulationLockController);
            ResetConstraint(LeftWheelSteerHinge, _leftWheelSteerSpeedController, _leftWheelSteerLockController);
            ResetConstraint(RightWheelSteerHinge, _rightWheelSteerSpeedController, _rightWheelSteerLockController);
            ResetConstraint(LeftWheelLeanHinge, _leftWheelLeanSpeedController, _leftWheelLeanLockController);
            ResetConstraint(RightWheelLeanHinge, _rightWheelLeanSpeedController, _rightWheelLeanLockController);
            ResetConstraint(LeftLiftCylinderPrismatic, _leftLiftCylinderSpeedController, _leftLiftCylinderLockController);
            ResetConstraint(RightLiftCylinderPrismatic, _rightLiftCylinderSpeedController, _rightLiftCylinderLockController);
        }

        /// <summary>
        /// Each Lock method locks only on a change from driven to locked: it returns if the joint
        /// is unassigned or its lock controller is already enabled, otherwise it calls
        /// LockConstraint and clears the active flag.
        /// </summary>
        private void LockMoldboardTip()
        {
            // The lock controller's Enable flag marks whether the joint is locked; a Set call
            // clears it, so a joint driven in an earlier step is locked again here.
            if (!MoldboardTipPrismatic || _moldboardTipLockController.Enable)
                return;

            LockConstraint(MoldboardTipPrismatic, _moldboardTipSpeedController, _moldboardTipLockController);

            // Cleared only once the lock is really applied, which makes IsMoldboardTipActive
            // false.
            _moldboardTipActive = false;
        }

        private void LockMoldboardSideShift()
        {
            if (!MoldboardSideShiftPrismatic || _moldboardSideShiftLockController.Enable)
                return;

            LockConstraint(MoldboardSideShiftPrismatic, _moldboardSideShiftSpeedController, _moldboardSideShiftLockController);

            _moldboardSideShiftActive = false;
        }

        private void LockCircleRotation()
        {
            if (!CircleRotationHinge || _circleRotationLockController.Enable)
                return;

            LockConstraint(CircleRotationHinge, _circleRotationSpeedController, _circleRotationLockController);

            _circleRotationActive = false;
        }

        private void LockRipper()
        {
            if (!RipperPrismatic || _ripperLockController.Enable)
                return;

            LockConstraint(RipperPrismatic, _ripperSpeedController, _ripperLockController);

            _ripperActive = false;
        }

        private void LockArticulationAutoCenter()
        {
            if (!ArticulationHinge || _articulationLockController.Enable)
                return;

            LockConstraint(ArticulationHinge, _articulationSpeedController, _articulationLockController);

            _articulationActive = false;
        }

        private void LockLeftWheelSteer()
        {
            if (!LeftWheelSteerHinge || _leftWheelSteerLockController.Enable)
                return;

            LockConstraint(LeftWheelSteerHinge, _leftWheelSteerSpeedController, _leftWheelSteerLockController);

            _leftWheelSteerActive = false;
        }

        private void LockRightWheelSteer()
        {
            if (!RightWheelSteerHinge || _rightWheelSteerLockController.Enable)
                return;

            LockConstraint(RightWheelSteerHinge, _rightWheelSteerSpeedController, _rightWheelSteerLockController);

            _rightWheelSteerActive = false;
        }

        private void LockLeftWheelLean()
        {
            if (!LeftWheelLeanHinge || _leftWheelLeanLockController.Enable)
                return;

            LockConstraint(LeftWheelLeanHinge, _leftWheelLeanSpeedController, _leftWheelLeanLockController);

            _leftWheelLeanActive = false;
        }

        private void LockRightWheelLean()
        {
            if (!RightWheelLeanHinge || _rightWheelLeanLockController.Enable)
                return;

            LockConstraint(RightWheelLeanHinge, _rightWheelLeanSpeedController, _rightWheelLeanLockController);

            _rightWheelLeanActive = false;
        }

        private void LockLeftLiftCylinder()
        {
            if (!LeftLiftCylinderPrismatic || _leftLiftCylinderLockController.Enable)
                return;

            LockConstraint(LeftLiftCylinderPrismatic, _leftLiftCylinderSpeedController, _leftLiftCylinderLockController);

            _leftLiftCylinderActive = false;
        }

        private void LockRightLiftCylinder()
        {
            if (!RightLiftCylinderPrismatic || _rightLiftCylinderLockController.Enable)
                return;

            LockConstraint(RightLiftCylinderPrismatic, _rightLiftCylinderSpeedController, _rightLiftCylinderLockController);

            _rightLiftCylinderActive = false;
        }

        /// <summary>
        /// The joint is driven only when it is assigned, engineOn is true and HasValue accepts the
        /// command; otherwise it is locked.
        /// </summary>
        private void SetMoldboardTipSpeed()
        {
            if (MoldboardTipPrismatic && engineOn && HasValue(NormalizedMoldboardTipSpeedCmd))
            {
                SetMoldboardTip(NormalizedMoldboardTipSpeedCmd);
            }
            else
            {
                LockMoldboardTip();
            }
        }
        /// <summary>
        /// A joint moves only when the sign of the command matches the sign of the previous step's
        /// command. Any change of sign therefore holds it locked for one step.
        /// </summary>
        private void SetMoldboardSideShiftSpeed()
        {
            // Unity's Mathf.Sign returns 1 for zero, so a previous command of 0 counts as
            // positive. Example: previous 0 gives 1 and command -0.5 gives -1, so the joint locks
            // this step; the next step both give -1 and the joint moves.
            var moldboardSideDirection = Mathf.Sign(lastMoldboardSideShiftValue);
            // A move from +0.5 to -0.5 fails the sign test and locks, even though HasValue may
            // accept the new command.
            if (MoldboardSideShiftPrismatic && engineOn && HasValue(NormalizedMoldboardSideShiftSpeedCmd) && 
                moldboardSideDirection == Mathf.Sign(NormalizedMoldboardSideShiftSpeedCmd))
            {
                SetMoldboardSideShift(NormalizedMoldboardSideShiftSpeedCmd);
            }
            else
            {
                LockMoldboardSideShift();
            }
            // Stored on every path, whether the joint was locked or not, so the sign test in the
            // next step compares with this step's command.
            lastMoldboardSideShiftValue = NormalizedMoldboardSideShiftSpeedCmd;
        }

        /// <summary>
        /// Uses the same sign test as side shift: a reversal of the rotation command holds the
        /// circle locked for one step before it turns the other way.
        /// </summary>
        private void SetCircleRotationSpeed()
        {
            var circleDirection = Mathf.Sign(lastCircleRotationValue);
            if (CircleRotationHinge && engineOn && HasValue(NormalizedCircleRotationSpeedCmd) && 
                circleDirection == Mathf.Sign(NormalizedCircleRotationSpeedCmd))
            {
                SetCircleRotation(NormalizedCircleRotationSpeedCmd);
            }
            else
            {
                LockCircleRotation();
            }

            lastCircleRotationValue = NormalizedCircleRotationSpeedCmd;
        }

        /// <summary>
        /// Uses the same sign test on the ripper command, storing it at the end for the next step's
        /// comparison.
        /// </summary>
        private void SetRipperSpeed()
        {
            var ripperDirection = Mathf.Sign(lastRipperValue);
            if (RipperPrismatic && engineOn && HasValue(NormalizedRipperSpeedCmd) && 
                ripperDirection == Mathf.Sign(NormalizedRipperSpeedCmd))
            {
                SetRipper(NormalizedRipperSpeedCmd);
            }
            else
            {
                LockRipper();
            }

            lastRipperValue = NormalizedRipperSpeedCmd;
        }

        /// <summary>
        /// An overload without parameters of the public SetArticulationAutoCenter(float); the
        /// articulation hinge is driven directly from NormalizedArticulationCmd, with no
        /// sign-change test.
        /// </summary>
        private void SetArticulationAutoCenter()
        {
            if (ArticulationHinge && engineOn && HasValue(NormalizedArticulationCmd))
            {
                SetArticulationAutoCenter(NormalizedArticulationCmd);
            }
            else
            {
                LockArticulationAutoCenter();
            }
        }

        /// <summary>
        /// Both steer hinges are given the same NormalizedSteer value, so left and right turn
        /// together. Each is locked on its own when its own hinge is missing.
        /// </summary>
        private void SetLeftWheelSteer()
        {
            if ( LeftWheelSteerHinge && engineOn && HasValue(NormalizedSteer))
            {
                SetLeftWheelSteer(NormalizedSteer);
            }
            else
            {
                LockLeftWheelSteer();
            }
        }

        private  void SetRightWheelSteer()
        {
            if ( RightWheelSteerHinge && engineOn && HasValue(NormalizedSteer) )
            {
                SetRightWheelSteer(NormalizedSteer);
            }
            else
            {
                LockRightWheelSteer();
            }
        }

        /// <summary>
        /// The left lean hinge gets the lean command as given.
        /// </summary>
        private void SetLeftWheelLean()
        {
            if (LeftWheelLeanHinge && engineOn && HasValue(NormalizedFrontWheelsLeanCmd))
            {
                SetLeftWheelLean(NormalizedFrontWheelsLeanCmd);
            }
            else
            {
                LockLeftWheelLean();
            }
        }

        /// <summary>
        /// The right lean hinge gets the negated command, so for example 0.4 drives the left hinge
        /// at 0.4 and the right at -0.4.
        /// </summary>
        private void SetRightWheelLean()
        {
            if (RightWheelLeanHinge && engineOn && HasValue(NormalizedFrontWheelsLeanCmd))
            {
                SetRightWheelLean(-NormalizedFrontWheelsLeanCmd);
            }
            else
            {
                LockRightWheelLean();
            }
        }

        /// <summary>
        /// Each lift cylinder has its own command, so the two sides of the moldboard can be raised
        /// or lowered independently.
        /// </summary>
        private void SetLeftLiftCylinder()
        {
            if (LeftLiftCylinderPrismatic && engineOn && HasValue(NormalizedLeftLiftCylinderCmd))
            {
                SetLeftLiftCylinder(NormalizedLeftLiftCylinderCmd);
            }
            else
            {
                LockLeftLiftCylinder();
            }
        }

        private void SetRightLiftCylinder()
        {
            if (RightLiftCylinderPrismatic && engineOn && HasValue(NormalizedRightLiftCylinderCmd))
            {
                SetRightLiftCylinder(NormalizedRightLiftCylinderCmd);
            }
            else
            {
                LockRightLiftCylinder();
            }
        }

        /// <summary>
        /// A Unity per-frame hook that runs only in test scenes, after initialization, while the
        /// normal controller is disabled. It then drives every assigned joint straight from its
        /// inspector slider.
        /// </summary>
        protected void Update()
        {
            // Outside test scenes this returns at once, so only SetConstraintsSpeed drives the
            // joints.
            if (!isTestScene)
                return;

            // Stops the Set calls below from using controller handles before
            // InitializeConstraintsReferences has cached them.
            if (!_init)
                return;

            // This path calls only the public Set methods, never Lock, so a slider at 0 is still
            // passed as a speed and the lock controllers stay released.
            if (!controllerEnabled)
            {
                if (MoldboardTipPrismatic)
                {
                    SetMoldboardTip(_moldboardTip);
                }

                if (MoldboardSideShiftPrismatic)
                {
                    SetMoldboardSideShift(_moldboardSideShift);
                }

                if (CircleRotationHinge)
                {
                    SetCircleRotation(_circleRotation);
                }

                if (RipperPrismatic)
                {
                    SetRipper(_ripper);
                }

                if (ArticulationHinge)
                {
                    SetArticulationAutoCenter(_articulationAutoCenter);
                }

                if (LeftWheelSteerHinge)
                {
                    SetLeftWheelSteer(_wheelSteer);
                }

                if (RightWheelSteerHinge)
                {
                    SetRightWheelSteer(_wheelSteer);
                }

                if (LeftWheelLeanHinge)
                {
                    SetLeftWheelLean(_wheelLean);
                }

                if (RightWheelLeanHinge)
                {
                    // Both lean hinges receive the same slider value here.
                    SetRightWheelLean(_wheelLean);
                }

                if (LeftLiftCylinderPrismatic)
                {
                    SetLeftLiftCylinder(_leftLiftCylinder);
                }

                if (RightLiftCylinderPrismatic)
                {
                    SetRightLiftCylinder(_rightLiftCylinder);
                }
            }
        }


        /// <summary>
        /// Each range check hands its Constraint and cached range controller to
        /// IsConstraintInRange; for the hinges that controller is still null when it is read.
        /// </summary>
        private bool IsMoldboardSideShiftInRange()
        {
            return IsConstraintInRange(MoldboardSideShiftPrismatic, _moldboardSideShiftRangeController);
        }

        private bool IsCircleRotationInRange()
        {
            return IsConstraintInRange(CircleRotationHinge, _circleRotationRangeController);
        }
        private bool IsRipperInRange()
        {
            return IsConstraintInRange(RipperPrismatic, _ripperRangeController);
        }
        private bool IsMoldboardTipInRange()
        {
            return IsConstraintInRange(MoldboardTipPrismatic, _moldboardTipRangeController);
        }
        private bool IsArticulationAutoCenterInRange()
        {
            return IsConstraintInRange(ArticulationHinge, _articulationRangeController);
        }
        private bool IsLeftWheelSteerInRange()
        {
            return IsConstraintInRange(LeftWheelSteerHinge, _leftWheelSteerRangeController);
        }
        private bool IsRightWheelSteerInRange()
        {
            return IsConstraintInRange(RightWheelSteerHinge, _rightWheelSteerRangeController);
        }
        private bool IsLeftWheelLeanInRange()
        {
            return IsConstraintInRange(LeftWheelLeanHinge, _leftWheelLeanRangeController);
        }
        private bool IsRightWheelLeanInRange()
        {
            return IsConstraintInRange(RightWheelLeanHinge, _rightWheelLeanRangeController);
        }
        private bool IsLeftLiftCylinderInRange()
        {
            return IsConstraintInRange(LeftLiftCylinderPrismatic, _leftLiftCylinderRangeController);
        }
        private bool IsRightLiftCylinderInRange()
        {
            return IsConstraintInRange(RightLiftCylinderPrismatic, _rightLiftCylinderRangeController);
        }
    }
}
