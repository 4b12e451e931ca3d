// Stand-in for the game's character avatar (Il2CppScheduleOne.AvatarFramework): a bone hierarchy with body meshes, hitboxes and a biped IK rig.
using System.Collections.Generic;
using Il2CppRootMotion;
using Il2CppRootMotion.FinalIK;
using Il2CppScheduleOne.AvatarFramework.Animation;
using UnityEngine;

namespace Il2CppScheduleOne.AvatarFramework
{
    public class Avatar : MonoBehaviour
    {
        public AvatarAnimation Animation;
        public AvatarEffects Effects;
        /// The parent of the body's meshes; the game hides a body by switching it off.
        public GameObject BodyContainer;
        public bool Ragdolled;
        public Transform HeadBone;

        public void SetVisible(bool visible) { if (BodyContainer != null) BodyContainer.SetActive(visible); }

        // ---- host side: build a body ----
        // A humanoid in T-pose, feet at the origin, facing +z: hips, spine, chest, neck, head, arms
        // down to hands with three-segment fingers (plus a tip), legs to feet.
        static readonly string[] Fingers = { "Thumb", "Index", "Middle", "Ring", "Pinky" };

        public static Avatar Build(Transform parent)
        {
            var root = new GameObject("Avatar");
            root.transform.SetParent(parent, false);
            var av = root.AddComponent<Avatar>();
            av.Animation = root.AddComponent<AvatarAnimation>();
            av.Effects = root.AddComponent<AvatarEffects>();
            av.Effects.Avatar = av;

            Transform Bone(string name, Transform under, Vector3 local)
            {
                var t = new GameObject(name).transform;
                t.SetParent(under, false);
                t.localPosition = local;
                return t;
            }
            void Hitbox(Transform bone, Vector3 size)
            {
                var c = bone.gameObject.AddComponent<BoxCollider>();
                c.size = size;
            }

            Transform armature = Bone("Armature", root.transform, Vector3.zero);
            Transform hips = Bone("Hips", armature, new Vector3(0f, 1.0f, 0f));
            Transform spine = Bone("Spine", hips, new Vector3(0f, 0.12f, 0f));
            Transform chest = Bone("Chest", spine, new Vector3(0f, 0.2f, 0f));
            Transform neck = Bone("Neck", chest, new Vector3(0f, 0.22f, 0f));
            Transform head = Bone("Head", neck, new Vector3(0f, 0.1f, 0f));
            av.HeadBone = head;
            Hitbox(hips, new Vector3(0.32f, 0.2f, 0.2f));
            Hitbox(chest, new Vector3(0.36f, 0.3f, 0.22f));
            Hitbox(head, new Vector3(0.2f, 0.24f, 0.22f));

            var limbs = new Dictionary<string, Transform>();
            foreach (int side in new[] { -1, 1 })
            {
                string s = side < 0 ? "Left" : "Right";
                Transform shoulder = Bone(s + "Shoulder", chest, new Vector3(side * 0.08f, 0.17f, 0f));
                Transform upper = Bone(s + "UpperArm", shoulder, new Vector3(side * 0.1f, 0f, 0f));
                Transform fore = Bone(s + "ForeArm", upper, new Vector3(side * 0.28f, 0f, 0f));
                Transform hand = Bone(s + "Hand", fore, new Vector3(side * 0.26f, 0f, 0f));
                Hitbox(upper, new Vector3(0.28f, 0.1f, 0.1f));
                for (int f = 0; f < Fingers.Length; f++)
                {
                    // Thumb forward and a little down; the others side by side across the palm.
                    Vector3 at = f == 0 ? new Vector3(side * 0.03f, -0.015f, 0.035f) : new Vector3(side * 0.09f, 0f, 0.03f - (f - 1) * 0.02f);
                    Vector3 step = f == 0 ? new Vector3(side * 0.02f, 0f, 0.02f) : new Vector3(side * 0.03f, 0f, 0f);
                    Transform j = Bone(s + "Hand" + Fingers[f] + "1", hand, at);
                    j = Bone(s + "Hand" + Fingers[f] + "2", j, step);
                    j = Bone(s + "Hand" + Fingers[f] + "3", j, step * 0.8f);
                    Bone(s + "Hand" + Fingers[f] + "4", j, step * 0.7f);
                }
                Transform thigh = Bone(s + "UpLeg", hips, new Vector3(side * 0.1f, -0.05f, 0f));
                Transform calf = Bone(s + "Leg", thigh, new Vector3(0f, -0.45f, 0f));
                Transform foot = Bone(s + "Foot", calf, new Vector3(0f, -0.42f, 0f));
                Bone(s + "ToeBase", foot, new Vector3(0f, -0.05f, 0.12f));
                Hitbox(thigh, new Vector3(0.14f, 0.45f, 0.14f));
                limbs[s + "Upper"] = upper; limbs[s + "Fore"] = fore; limbs[s + "Hand"] = hand;
                limbs[s + "Thigh"] = thigh; limbs[s + "Calf"] = calf; limbs[s + "Foot"] = foot;
            }

            // The drawn body: one placeholder mesh per part under the container.
            av.BodyContainer = new GameObject("BodyContainer");
            av.BodyContainer.transform.SetParent(root.transform, false);
            foreach (var (name, bone, size) in new[] { ("Torso", chest, new Vector3(0.36f, 0.6f, 0.22f)), ("HeadMesh", head, new Vector3(0.2f, 0.24f, 0.22f)),
                                                     ("Eyes", head, new Vector3(0.12f, 0.03f, 0.02f)), ("Legs", hips, new Vector3(0.3f, 0.95f, 0.18f)) })
            {
                var part = GameObject.CreatePrimitive(PrimitiveType.Cube);
                part.name = name;
                Object.DestroyImmediate(part.GetComponent<BoxCollider>());
                part.transform.SetParent(av.BodyContainer.transform, false);
                part.transform.position = bone.position + (name == "Eyes" ? new Vector3(0f, 0.05f, 0.11f) : name == "Legs" ? new Vector3(0f, -0.5f, 0f) : Vector3.zero);
                part.transform.localScale = size;
            }

            // The IK rig the game drives hands, feet and look with; off until a behaviour asks for it.
            var ikGo = new GameObject("IK");
            ikGo.transform.SetParent(root.transform, false);
            var ik = ikGo.AddComponent<AvatarIKController>();
            ik.BodyIK = ikGo.AddComponent<BipedIK>();
            BipedReferences r = ik.BodyIK.references;
            r.root = root.transform; r.head = head;
            r.leftUpperArm = limbs["LeftUpper"]; r.leftForearm = limbs["LeftFore"]; r.leftHand = limbs["LeftHand"];
            r.rightUpperArm = limbs["RightUpper"]; r.rightForearm = limbs["RightFore"]; r.rightHand = limbs["RightHand"];
            r.leftThigh = limbs["LeftThigh"]; r.leftCalf = limbs["LeftCalf"]; r.leftFoot = limbs["LeftFoot"];
            r.rightThigh = limbs["RightThigh"]; r.rightCalf = limbs["RightCalf"]; r.rightFoot = limbs["RightFoot"];
            ik.BodyIK.solvers.AssignReferences(r);
            ik.SetIKActive(false);
            return av;
        }
    }

    /// Body effects; DisableHead scales the head away (the first-person camera sits inside it).
    public class AvatarEffects : MonoBehaviour
    {
        public Avatar Avatar;
        bool _disableHead;
        public bool DisableHead
        {
            get => _disableHead;
            set
            {
                _disableHead = value;
                if (Avatar != null && Avatar.HeadBone != null) Avatar.HeadBone.localScale = value ? Vector3.zero : Vector3.one;
            }
        }
    }
}

namespace Il2CppScheduleOne.AvatarFramework.Animation
{
    /// The body's animator parameters (bools by name) and the crouch state.
    public class AvatarAnimation : MonoBehaviour
    {
        readonly Dictionary<string, bool> _bools = new();
        public bool IsCrouched { get; private set; }

        public void SetBool(string id, bool value) => _bools[id] = value;
        public bool GetBool(string id) => _bools.TryGetValue(id, out bool v) && v;
        public void SetCrouched(bool crouched) { IsCrouched = crouched; SetBool("Crouched", crouched); }
    }

    /// Owns the body's BipedIK and switches it on or off.
    public class AvatarIKController : MonoBehaviour
    {
        public BipedIK BodyIK;
        public void SetIKActive(bool active) { if (BodyIK != null) BodyIK.enabled = active; }
    }
}
