/*
 * Base for machine controllers run by Unity's Start and FixedUpdate. Start calls the subclass's
 * Init and reference lookup, then records the enabled switch. Each FixedUpdate after _init is true
 * first resets the joints once if the switch changed, then sets speeds or, outside a test scene,
 * calls LockConstraints. The helpers turn a normalized value into a motor speed as value ×
 * per-joint factor × engine-speed scale, freeze a joint where it stands, or free it to a
 * zero-speed motor.
 */
using AGXUnity;
using UnityEngine;

namespace VehicleDynamics.AGX
{
    public abstract class MachineryAGXController : MonoBehaviour
    {
        [SerializeField] protected bool engineOn = true;
        [SerializeField] protected bool controllerEnabled = true;
        [SerializeField] protected bool isTestScene;

        /// <summary>
        /// Nothing in this class sets _init, so FixedUpdate does nothing until a subclass sets it.
        /// </summary>
        protected bool _init;
        private bool _controllerWasEnabled;

        // Engine-speed scale of the hydraulic flow.
        public float RPMmod { get; set; } = 1f;

        public virtual void Init()
        {
        }

        protected abstract void InitializeConstraintsReferences();

        protected abstract void LockConstraints();

        protected abstract void SetConstraintsSpeed();

        protected abstract void ControllerConstraintsReset();

        /// <summary>
        /// Init runs before the reference lookup, and the switch is recorded last, so the first
        /// FixedUpdate sees a change only if controllerEnabled is altered after Start.
        /// </summary>
        protected void Start()
        {
            Init();
            InitializeConstraintsReferences();
            _controllerWasEnabled = controllerEnabled;
        }

        protected void FixedUpdate()
        {
            if (!_init)
                return;

            // A switch in either direction resets the joints once, before this step's speeds or
            // locks apply. For example, disabling outside a test scene resets, then locks in the
            // same step.
            if (controllerEnabled != _controllerWasEnabled)
            {
                ControllerConstraintsReset();
                _controllerWasEnabled = controllerEnabled;
            }

            // With the controller off in a test scene, neither speeds nor locks are set here, so
            // the joints keep whatever the reset left.
            if (controllerEnabled)
                SetConstraintsSpeed();
            else if (!isTestScene)
                LockConstraints();
        }

        protected TargetSpeedController GetTargetSpeedController(Constraint constraint)
        {
            return constraint.GetController<TargetSpeedController>();
        }

        protected LockController GetLockController(Constraint constraint)
        {
            return constraint.GetController<LockController>();
        }

        protected agx.Prismatic InitializeNativePrismatic(Constraint constraint)
        {
            return agx.Prismatic.safeCast(constraint.GetInitialized<Constraint>().Native);
        }

        protected agx.Hinge InitializeNativeHinge(Constraint constraint)
        {
            return agx.Hinge.safeCast(constraint.GetInitialized<Constraint>().Native);
        }

        protected void SetPrismaticSpeed(agx.Prismatic native, TargetSpeedController speedController, float value, float mod, float rpmMod)
        {
            speedController.Enable = true;
            speedController.Speed = value * mod * rpmMod;
        }

        protected void SetHingeSpeed(agx.Hinge native, TargetSpeedController speedController, float value, float mod, float rpmMod)
        {
            speedController.Enable = true;
            speedController.Speed = value * mod * rpmMod;
        }

        /// <summary>
        /// The lock position is read at the moment of locking, so the joint holds where it stands
        /// instead of returning to zero.
        /// </summary>
        protected void LockConstraint(Constraint constraint, TargetSpeedController speedController, LockController lockController)
        {
            speedController.Enable = false;
            lockController.Position = constraint.GetCurrentAngle();
            lockController.Enable = true;
        }

        /// <summary>
        /// A null or destroyed constraint converts to false and is skipped; a live one gets an
        /// enabled zero-speed motor and no lock.
        /// </summary>
        protected void ResetConstraint(Constraint constraint, TargetSpeedController speedController, LockController lockController)
        {
            if (!constraint)
                return;

            speedController.Enable = true;
            speedController.Speed = 0f;
            lockController.Enable = false;
        }

        /// <summary>
        /// The comparison is exact, so any nonzero value, however small, counts.
        /// </summary>
        protected bool HasValue(float value)
        {
            return value != 0f;
        }

        /// <summary>
        /// A missing or disabled range counts as in range. Both ends are strict, so a joint resting
        /// exactly at 0.5 on a -0.5..0.5 range is out of range.
        /// </summary>
        protected bool IsConstraintInRange(Constraint constraint, RangeController rangeController)
        {
            if (rangeController == null || !rangeController.Enable)
                return true;

            var position = constraint.GetCurrentAngle();
            return position > rangeController.Range.Min && position < rangeController.Range.Max;
        }
    }
}
