// Stand-in for AGXUnity, the Unity package of the AGX Dynamics physics engine: only the members this project
// calls, shaped like the real API. Step is the stand-in's own: it plays the engine's step for one joint.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AGXUnity
{
    public enum ConstraintType
    {
        Hinge,
        Prismatic
    }

    public class ScriptComponent : MonoBehaviour
    {
        private bool _initialized;

        /// <summary>
        /// If Initialize returns false, this stub still returns the component and retries on the
        /// next call; AGXUnity returns null when initialization fails.
        /// </summary>
        public T GetInitialized<T>() where T : ScriptComponent
        {
            if (!_initialized)
                _initialized = Initialize();
            return this as T;
        }

        protected virtual bool Initialize()
        {
            return true;
        }
    }

    public class Constraint : ScriptComponent
    {
        private readonly List<ElementaryConstraintController> _controllers = new List<ElementaryConstraintController>();

        public ConstraintType Type { get; private set; }
        public agx.Constraint Native { get; private set; }

        public static GameObject Create(ConstraintType type)
        {
            var constraint = new GameObject().AddComponent<Constraint>();
            constraint.Type = type;
            constraint._controllers.Add(new TargetSpeedController());
            constraint._controllers.Add(new LockController());
            constraint._controllers.Add(new RangeController());
            return constraint.gameObject;
        }

        protected override bool Initialize()
        {
            // This native joint has no bodies, starts at position zero and moves only through
            // Step, unlike AGXUnity, where it joins rigid bodies in a simulation.
            Native = Type == ConstraintType.Hinge ? new agx.Hinge() : new agx.Prismatic();
            return true;
        }

        public T GetController<T>() where T : ElementaryConstraintController
        {
            foreach (var controller in _controllers)
            {
                if (controller is T found)
                    return found;
            }

            return null;
        }

        public float GetCurrentAngle()
        {
            return (float)((agx.Constraint1DOF)GetInitialized<Constraint>().Native).getAngle();
        }

        // The engine's step: a locked joint holds the lock's position, an unlocked one follows its motor, an enabled range bounds it.
        public void Step(float dt)
        {
            var native = (agx.Constraint1DOF)GetInitialized<Constraint>().Native;
            var motor = GetController<TargetSpeedController>();
            var lockController = GetController<LockController>();
            var range = GetController<RangeController>();
            var position = native.getAngle();
            if (lockController.Enable)
                position = lockController.Position;
            else if (motor.Enable)
                position += motor.Speed * dt;
            if (range.Enable)
                position = Math.Clamp(position, range.Range.Min, range.Range.Max);
            native.Angle = position;
        }
    }

    public class ElementaryConstraintController
    {
        public bool Enable { get; set; }
    }

    public class TargetSpeedController : ElementaryConstraintController
    {
        public float Speed { get; set; }
    }

    public class LockController : ElementaryConstraintController
    {
        public float Position { get; set; }
    }

    public class RangeController : ElementaryConstraintController
    {
        public RangeReal Range { get; set; } = new RangeReal();
    }

    public class RangeReal
    {
        public float Min { get; set; } = float.NegativeInfinity;
        public float Max { get; set; } = float.PositiveInfinity;
    }
}

namespace agx
{
    public class Constraint
    {
    }

    public class Constraint1DOF : Constraint
    {
        internal double Angle;

        /// <summary>
        /// Returns the value Step stored; in AGX Dynamics the angle comes from the bodies' relative
        /// pose.
        /// </summary>
        public double getAngle()
        {
            return Angle;
        }
    }

    public class Hinge : Constraint1DOF
    {
        public static Hinge safeCast(Constraint constraint)
        {
            return constraint as Hinge;
        }
    }

    public class Prismatic : Constraint1DOF
    {
        public static Prismatic safeCast(Constraint constraint)
        {
            return constraint as Prismatic;
        }
    }
}
