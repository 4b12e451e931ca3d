// Stand-in for FinalIK's BipedIK and its solvers (Il2CppRootMotion.*): bone references, targets and weights are held; no pose is solved.
using System;
using System.Reflection;
using UnityEngine;

namespace Il2CppRootMotion
{
    /// The bones of a humanoid body, as the game assigns them.
    public class BipedReferences : Il2CppSystem.Object, Cloner.ICloneOnInstantiate
    {
        public Transform root, head;
        public Transform leftThigh, leftCalf, leftFoot, rightThigh, rightCalf, rightFoot;
        public Transform leftUpperArm, leftForearm, leftHand, rightUpperArm, rightForearm, rightHand;

        object Cloner.ICloneOnInstantiate.CloneForInstantiate(Func<object, object> copy) => FinalIK.Copies.Of(MemberwiseClone(), copy);
    }
}

namespace Il2CppRootMotion.FinalIK
{
    /// The IK component of a humanoid: its bone references and the solvers the game and the mod set.
    public class BipedIK : MonoBehaviour
    {
        public BipedReferences references = new BipedReferences();
        public BipedIKSolvers solvers = new BipedIKSolvers();

        /// Where the spine bends towards (its weight is the spine solver's IKPositionWeight).
        public void SetSpinePosition(Vector3 spinePosition) => solvers.spine.IKPosition = spinePosition;
    }

    public class BipedIKSolvers : Il2CppSystem.Object, Cloner.ICloneOnInstantiate
    {
        public IKSolverLimb leftFoot = new IKSolverLimb(), rightFoot = new IKSolverLimb();
        public IKSolverLimb leftHand = new IKSolverLimb(), rightHand = new IKSolverLimb();
        public IKSolverFABRIK spine = new IKSolverFABRIK();
        public IKSolverLookAt lookAt = new IKSolverLookAt();
        public IKSolverAim aim = new IKSolverAim();
        public Constraints pelvis = new Constraints();

        /// Puts each limb's three bones on the body's references.
        public void AssignReferences(BipedReferences references)
        {
            leftHand.SetChain(references.leftUpperArm, references.leftForearm, references.leftHand, references.root);
            rightHand.SetChain(references.rightUpperArm, references.rightForearm, references.rightHand, references.root);
            leftFoot.SetChain(references.leftThigh, references.leftCalf, references.leftFoot, references.root);
            rightFoot.SetChain(references.rightThigh, references.rightCalf, references.rightFoot, references.root);
        }

        object Cloner.ICloneOnInstantiate.CloneForInstantiate(Func<object, object> copy) => Copies.Of(MemberwiseClone(), copy);
    }

    public abstract class IKSolver : Il2CppSystem.Object, Cloner.ICloneOnInstantiate
    {
        public Vector3 IKPosition;
        public float IKPositionWeight = 1f;

        public class Point : Il2CppSystem.Object, Cloner.ICloneOnInstantiate
        {
            public Transform transform;
            object Cloner.ICloneOnInstantiate.CloneForInstantiate(Func<object, object> copy) => Copies.Of(MemberwiseClone(), copy);
        }

        public class Bone : Point { }

        object Cloner.ICloneOnInstantiate.CloneForInstantiate(Func<object, object> copy) => Copies.Of(MemberwiseClone(), copy);
    }

    /// A three-bone chain reaching for a target.
    public class IKSolverTrigonometric : IKSolver
    {
        public Transform target;
        public float IKRotationWeight = 1f;
        public TrigonometricBone bone1 = new TrigonometricBone(), bone2 = new TrigonometricBone(), bone3 = new TrigonometricBone();

        public class TrigonometricBone : Bone { }

        public void SetChain(Transform bone1, Transform bone2, Transform bone3, Transform root)
        {
            this.bone1.transform = bone1; this.bone2.transform = bone2; this.bone3.transform = bone3;
        }
    }

    /// An arm or a leg: a trigonometric chain whose bend plane a modifier can pick.
    public class IKSolverLimb : IKSolverTrigonometric
    {
        public enum BendModifier { Animation, Goal = 4 }

        public BendModifier bendModifier = BendModifier.Animation;
        public float bendModifierWeight = 1f;
        public Transform bendGoal;
    }

    public class IKSolverFABRIK : IKSolver { }
    public class IKSolverLookAt : IKSolver { }
    public class IKSolverAim : IKSolver { }

    /// Position and rotation constraints on one bone (the pelvis).
    public class Constraints : Il2CppSystem.Object, Cloner.ICloneOnInstantiate
    {
        public float positionWeight, rotationWeight;
        object Cloner.ICloneOnInstantiate.CloneForInstantiate(Func<object, object> copy) => Copies.Of(MemberwiseClone(), copy);
    }

    /// Instantiate gives a copied body its own solvers, pointing at the copy's bones (as Unity's serializer does).
    static class Copies
    {
        internal static object Of(object shallow, Func<object, object> copy)
        {
            ((Il2CppSystem.Object)shallow).Register();
            for (Type t = shallow.GetType(); t != null && t != typeof(Il2CppSystem.Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.FieldType.IsValueType) f.SetValue(shallow, copy(f.GetValue(shallow)));
            return shallow;
        }
    }
}
