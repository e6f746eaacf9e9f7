using System.Collections.Generic;
using System.Reflection;
using AGXUnity;
using UnityEngine;

namespace VehicleDynamics.AGX.Example
{
    // Plays the scene's and Unity's part: one GameObject with a HydraulicLock and a GraderController,
    // eleven joints assigned to the grader's serialized fields, Start played, then one physics step at a time.
    public class GraderScene
    {
        /// <summary>
        /// Each Step moves a driven joint by Speed * 0.02; a motor speed of 0.1 moves it 0.002.
        /// </summary>
        public const float FixedDeltaTime = 0.02f;
        /// <summary>
        /// Only prismatic joints get this ±0.5 range, and Step clamps them to it; hinges stay
        /// unbounded.
        /// </summary>
        public const float PrismaticRange = 0.5f;

        /// <summary>
        /// Each name is also the grader's field name that SetField writes, and the "Prismatic"
        /// suffix decides the joint type.
        /// </summary>
        public static readonly string[] JointNames =
        {
            "MoldboardTipPrismatic", "MoldboardSideShiftPrismatic", "CircleRotationHinge", "RipperPrismatic",
            "ArticulationHinge", "LeftWheelSteerHinge", "RightWheelSteerHinge", "LeftWheelLeanHinge",
            "RightWheelLeanHinge", "LeftLiftCylinderPrismatic", "RightLiftCylinderPrismatic"
        };

        /// <summary>
        /// Both components share this GameObject, so one SendMessage reaches the lock and the
        /// grader alike.
        /// </summary>
        public readonly GameObject GameObject = new GameObject();
        public readonly HydraulicLock HydraulicLock;
        public readonly GraderController Grader;
        public readonly Dictionary<string, Constraint> Joints = new Dictionary<string, Constraint>();

        public GraderScene(bool isTestScene = false, string missingJoint = null)
        {
            HydraulicLock = GameObject.AddComponent<HydraulicLock>();
            Grader = GameObject.AddComponent<GraderController>();
            foreach (var name in JointNames)
            {
                // With the default null no name matches, so every joint is built. The skipped
                // joint stays out of Joints and is never stepped.
                if (name == missingJoint)
                    continue;

                var prismatic = name.EndsWith("Prismatic");
                var joint = Constraint.Create(prismatic ? ConstraintType.Prismatic : ConstraintType.Hinge).GetComponent<Constraint>();
                if (prismatic)
                {
                    var range = joint.GetController<RangeController>();
                    range.Range = new RangeReal { Min = -PrismaticRange, Max = PrismaticRange };
                    range.Enable = true;
                }

                Joints[name] = joint;
                // Fields must be assigned before Start, which resolves the joints' controllers and
                // native joints once.
                SetField(name, joint);
            }

            SetField("isTestScene", isTestScene);
            // AddComponent plays no Start here, so it is sent last, after every field is set.
            GameObject.SendMessage("Start");
        }

        // What the inspector does: sets a serialized field of the grader.
        public void SetField(string name, object value)
        {
            // Protected fields of MachineryAGXController are found through the derived type, but
            // private fields of a base class would not be, and a null FieldInfo then throws.
            typeof(GraderController).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Grader, value);
        }

        // One physics step: FixedUpdate and Update, then the engine moves the joints.
        public void Step()
        {
            // FixedUpdate and Update run before the joints move, so a command written before Step
            // sets this step's speeds.
            GameObject.SendMessage("FixedUpdate");
            GameObject.SendMessage("Update");
            foreach (var joint in Joints.Values)
                joint.Step(FixedDeltaTime);
        }
    }
}
