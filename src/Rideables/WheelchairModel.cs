using UnityEngine;
using Chassis.Compat;
using Chassis.Net;
using Il2CppScheduleOne.Vehicles;

namespace Chassis.Rideables
{
    // The look attached to the hull: a copy of a wheelchair prop already placed in the scene, as the
    // hull's own model child carries no mesh. Only the look is kept: the copy's colliders and
    // behaviours are removed.
    internal static class WheelchairModel
    {
        // Called after the hull's Start, on host and clients alike.
        internal static void Build(LandVehicle lv)
        {
            Transform hull = lv.transform;
            // The look is built once per hull. A repeated Start finds ChassisModel and stops here.
            if (hull.Find(WheelchairType.FrameName) != null) return;

            Transform template = FindTemplate();
            if (template == null)
            {
                Core.Log.Error("[Wheelchair] no placed wheelchair prop to copy the look from - this wheelchair stays invisible.");
                return;
            }

            Transform model = new GameObject(WheelchairType.FrameName).transform;
            model.SetParent(hull, false);

            // The copy is placed at the model's origin with no rotation and unit scale, whatever
            // its pose in the scene.
            GameObject copy = Object.Instantiate(template.gameObject, model, false);
            copy.name = "wheelchair";
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            copy.transform.localScale = Vector3.one;

            // The copy keeps only its look: its colliders and behaviours go, and renderers the
            // template had switched off are switched back on.
            foreach (Collider c in copy.GetComponentsInChildren<Collider>(true)) Object.Destroy(c);
            // Every behaviour on the copy goes, not only some of them.
            foreach (MonoBehaviour b in copy.GetComponentsInChildren<MonoBehaviour>(true)) Object.Destroy(b);

            int reenabled = 0;
            foreach (Renderer r in copy.GetComponentsInChildren<Renderer>(true))
            {
                if (!r.enabled)
                {
                    r.enabled = true;
                    reenabled++;
                }
            }
            if (reenabled > 0)
                Core.Log.Msg("[Wheelchair] template " + template.parent.name + " was hidden, " + reenabled
                    + " renderer(s) switched on in the copy.");

            // Each wheel of the copy is moved onto the hull's pivot of that name.
            int wheels = 0;
            // The template's wheel names are matched to the hull's pivots. Each call returns 1
            // when the wheel is hung and 0 when it is not.
            wheels += Hang(lv, model, copy.transform, "Wheel", WheelchairType.RimRight);
            wheels += Hang(lv, model, copy.transform, "Wheel (1)", WheelchairType.RimLeft);
            wheels += Hang(lv, model, copy.transform, "SmallWheel", "CasterPivot_R");
            wheels += Hang(lv, model, copy.transform, "SmallWheel (1)", "CasterPivot_L");

            Core.Log.Msg("[Wheelchair] look built from " + template.name + " for " + lv.name + " (net " + Ids.Of(lv) + "), "
                + wheels + "/4 wheels on pivots.");
        }

        // A wheelchair prop already placed in the scene: a Rigidbody object named after it,
        // with a "wheelchair" model child.
        private static Transform FindTemplate()
        {
            foreach (Rigidbody rb in Object.FindObjectsOfType<Rigidbody>())
            {
                // The name match ignores case and accepts any name that contains "wheelchair".
                if (rb == null || rb.name.IndexOf("wheelchair", System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                // Wheelchairs spawned here carry a wheelchair model as well; this check stops them
                // being used as templates.
                if (rb.GetComponent<LandVehicle>() != null) continue; // never copy a vehicle
                Transform model = rb.transform.Find("wheelchair");
                if (model != null) return model;
            }
            return null;
        }

        // A wheel whose mesh or pivot is missing stays where the template put it.
        private static int Hang(LandVehicle lv, Transform frame, Transform model, string meshName, string pivotName)
        {
            Transform mesh = model.Find(meshName);
            Transform pivot = null;
            // The pivot is searched for anywhere below the vehicle, inactive objects included. The
            // first match by name wins.
            foreach (Transform t in lv.GetComponentsInChildren<Transform>(true))
                if (t.name == pivotName) { pivot = t; break; }

            if (mesh == null || pivot == null)
            {
                Core.Log.Warning("[Wheelchair] '" + meshName + "' or pivot '" + pivotName + "' missing; that wheel stays fixed to the frame.");
                return 0;
            }
            // The pivot is moved onto the mesh rather than the mesh onto the pivot, so the wheel
            // keeps its place in the template. The pivot takes the frame's rotation.
            pivot.position = mesh.position;
            pivot.rotation = frame.rotation;
            // The mesh keeps its world pose when reparented, so the wheel does not jump.
            mesh.SetParent(pivot, true);
            return 1;
        }
    }
}
