/*
 * TUNING PARTS - the BODY. Part models are built, placed where the part's fit puts them on this car,
 * and the stock objects the fit names are hidden. The fit's Cut boxes are cut out of every body mesh
 * (Interior.ShellCut), so the part's own mesh is what shows there. Wheels are never cut.
 *
 * Rims are handled per wheel on the wheel model's first LOD: either the stock rims are recoloured, or
 * a rim part is built, fitted over the stock rim and swapped in, with the stock rim kept to restore.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Chassis.Api;
using Chassis.Compat;
using Chassis.Interior;
using Chassis.Vehicles;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace Chassis.Tune;

/// <summary>
/// Keeps each car's tuning in step with its settings in two independent passes: ApplyParts for body
/// parts and ApplyWheels for rims. Each pass stops early when a key built from the epoch and the
/// chosen ids and colours matches the key stored on the Apply.Car. Otherwise it first undoes its
/// previous work by destroying what it built, reactivating what it hid or restoring rims, and then
/// builds again. Cut boxes gathered from the part fits end in ApplyCuts, which records each body
/// filter's whole mesh beside its cut so VerifyCuts and Uncut can later detect a swapped mesh or
/// return the whole one.
/// </summary>
internal static class Body
{
	/// <summary>
	/// Shares the "Chassis_" start that Added tests for, so built parts are skipped by BodyMeshes
	/// and never cut.
	/// </summary>
	internal const string PartPrefix = "Chassis_Tune_";

	internal static void ApplyParts(Apply.Car c, Dictionary<string, string> s, int epoch)
	{
		List<TuningPart> modelParts = new();
		foreach (TuningPart p in Apply.Parts(c, s))
			if (p.Build != null && !IsWheels(p))
				modelParts.Add(p);

		// Body paint is not in the key, only the chosen settings; e.g. epoch 3, paint "red", empty
		// paint2 and rims, parts A and B give "3|red|||A|B".
		StringBuilder key = new StringBuilder().Append(epoch).Append('|').Append(Get(s, "paint"))
			.Append('|').Append(Get(s, "paint2")).Append('|').Append(Get(s, "rims"));
		foreach (TuningPart p in modelParts) key.Append('|').Append(p.Id);
		if (key.ToString() == c.PartsKey) return;
		c.PartsKey = key.ToString();

		// Destroy is deferred to the end of the frame, so detaching first takes the part out of
		// the car's hierarchy at once.
		foreach (GameObject go in c.Built)
			if (go != null) { go.transform.SetParent(null, false); UnityEngine.Object.Destroy(go); }
		c.Built.Clear();
		// Reactivating first means the activeSelf test below sees the stock objects as the game
		// left them, so a name hidden before is hidden and recorded again.
		foreach (GameObject go in c.Hidden)
			if (go != null) go.SetActive(true);
		c.Hidden.Clear();

		// Every built part's Cut boxes, read together as one body.
		List<Bounds> boxes = new();
		foreach (TuningPart p in modelParts)
		{
			// A part fits only the cars it has a fit for.
			PartFit fit = p.FitFor(c.Code);
			// With no fit the part adds no model, no cut boxes and hides nothing.
			if (fit == null) continue;

			GameObject made = null;
			// A throwing Build is logged and then handled exactly like one that returned null.
			try { made = p.Build(c.V); }
			catch (Exception e)
			{
				Core.Log.Error("[Tuning] part '" + p.Id + "' failed to build its model for "
					+ Registry.Name(c.V) + ": " + e);
			}
			if (made == null)
			{
				Core.Log.Warning("[Tuning] part '" + p.Id + "' gave no model for " + Registry.Name(c.V)
					+ " - the slot shows stock.");
				continue;
			}

			made.name = PartPrefix + p.Slot;
			// worldPositionStays is false, so the fit's position, rotation and scale are read in
			// the car's local space.
			made.transform.SetParent(c.V.transform, false);
			made.transform.localPosition = fit.Position;
			made.transform.localRotation = Quaternion.Euler(fit.Rotation);
			made.transform.localScale = fit.Scale;
			made.SetActive(true);
			Recolour(c.V, made, s);
			c.Built.Add(made);

			// Boxes are added only once a model is built, so a part that failed leaves the stock
			// body whole.
			if (fit.Cut != null) boxes.AddRange(fit.Cut);
			if (fit.Hide != null)
				foreach (string name in fit.Hide)
				{
					Transform stock = Frames.Deep(c.V.transform, name);
					if (stock == null)
						Core.Log.Warning("[Tuning] part '" + p.Id + "': nothing named '" + name + "' to hide on "
							+ Registry.Name(c.V) + ".");
					else if (stock.gameObject.activeSelf)
					{
						stock.gameObject.SetActive(false);
						c.Hidden.Add(stock.gameObject);
					}
				}
		}

		c.Boxes = boxes;
		// This runs even with no boxes, so meshes cut by an earlier pass go back to whole.
		ApplyCuts(c);

		Core.Log.Msg("[Tuning] " + Registry.Name(c.V) + ": " + c.Built.Count + " part model(s), "
			+ c.Hidden.Count + " stock object(s) hidden, " + boxes.Count + " cut box(es).");
	}

	private static bool IsWheels(TuningPart p) => string.Equals(p.Slot, "wheels", StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// A missing setting reads as an empty string, for the keys and for Values.Paint alike.
	/// </summary>
	private static string Get(Dictionary<string, string> s, string key)
		=> s.TryGetValue(key, out string v) ? v : "";

	// Gives the part's paint, paint2 and rim materials their colours: paint follows the car's body,
	// paint2 and rims the chosen settings (paint2 falls back to the body colour).
	private static void Recolour(LandVehicle v, GameObject made, Dictionary<string, string> s)
	{
		Color body = Paint.BodyColour(v, out float bodyMetal, out float bodyGloss);
		foreach (Renderer r in made.GetComponentsInChildren<Renderer>(true))
		{
			Il2CppReferenceArray<Material> mats = r.sharedMaterials;
			bool changed = false;
			for (int i = 0; i < mats.Length; i++)
			{
				Material m = mats[i];
				if (m == null) continue;
				string name = m.name.ToLowerInvariant();
				Color colour;
				float metal, gloss;
				// "paint2" must be tested before "paint", since every "paint2…" name also starts
				// with "paint"; names are lowercased, so "Paint2_Trim" matches.
				if (name.StartsWith("paint2"))
				{
					if (!Values.Paint(Get(s, "paint2"), out colour, out string finish))
					{
						colour = body;
						metal = bodyMetal;
						gloss = bodyGloss;
					}
					else Values.Finish(finish, out metal, out gloss);
				}
				else if (name.StartsWith("paint"))
				{
					colour = body;
					metal = bodyMetal;
					gloss = bodyGloss;
				}
				else
				{
					// Rim materials change only when the rims setting parses, and materials with
					// any other name are left as built.
					if (!name.StartsWith("rim") || !Values.Paint(Get(s, "rims"), out colour, out string finish))
						continue;
					Values.Finish(finish, out metal, out gloss);
				}

				// A copy avoids changing a shared material that other renderers may use; it keeps
				// the original name.
				Material copy = new Material(m) { name = m.name };
				Paint.Colour(copy, colour, metal, gloss);
				mats[i] = copy;
				changed = true;
			}
			// Unity's sharedMaterials getter returns a new array, so the edited array must be
			// assigned back for the changes to apply.
			if (changed) r.sharedMaterials = mats;
		}
	}

	/// <summary>
	/// Rounds to three decimals in the invariant culture; e.g. centre (0,1.25,-2) and size
	/// (1,0.5,0.3333) give "0,1.25,-2,1,0.5,0.333;".
	/// </summary>
	private static string BoxesKey(List<Bounds> boxes)
	{
		StringBuilder key = new();
		foreach (Bounds b in boxes)
			key.Append(F(b.center.x)).Append(',').Append(F(b.center.y)).Append(',').Append(F(b.center.z)).Append(',')
				.Append(F(b.size.x)).Append(',').Append(F(b.size.y)).Append(',').Append(F(b.size.z)).Append(';');
		return key.ToString();
	}

	private static string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);

	// The car's enabled body meshes: nothing under a wheel and nothing this mod added.
	private static IEnumerable<MeshFilter> BodyMeshes(LandVehicle v)
	{
		// Wheel transforms are gathered first so that any renderer beneath one can be skipped.
		List<Transform> wheels = new();
		if (v.wheels != null)
			foreach (Wheel w in v.wheels)
				if (w != null) wheels.Add(w.transform);

		// includeInactive is true, so renderers on inactive objects are visited too; only disabled
		// renderers are skipped.
		foreach (MeshRenderer mr in v.GetComponentsInChildren<MeshRenderer>(true))
		{
			if (mr == null || !mr.enabled || Added(mr.transform, v.transform)) continue;
			bool onWheel = false;
			foreach (Transform w in wheels)
				if (mr.transform.IsChildOf(w)) { onWheel = true; break; }
			if (onWheel) continue;
			MeshFilter mf = mr.GetComponent<MeshFilter>();
			if (mf != null && mf.sharedMesh != null) yield return mf;
		}
	}

	/// <summary>
	/// Walks from t up to, but not including, root; a "Chassis_" name on any object in between
	/// marks t as added.
	/// </summary>
	private static bool Added(Transform t, Transform root)
	{
		for (; t != null && t != root; t = t.parent)
			if (t.name.StartsWith("Chassis_", StringComparison.Ordinal)) return true;
		return false;
	}

	// Cuts the boxes out of every body mesh, always from its whole mesh; with no boxes, every cut mesh
	// goes back to whole.
	private static void ApplyCuts(Apply.Car c)
	{
		string key = BoxesKey(c.Boxes);
		c.BoxesKey = key;

		if (c.Boxes.Count == 0)
		{
			int restored = 0;
			// Only filters still showing this code's cut are restored; a filter whose mesh the
			// game swapped keeps its new mesh.
			foreach (CutMesh cm in c.Cuts)
				if (cm.F != null && cm.Cut != null && Interop.Same(cm.F.sharedMesh, cm.Cut))
				{
					cm.F.sharedMesh = cm.Base;
					restored++;
				}
			if (c.Cuts.Count > 0)
				Core.Log.Msg("[Tuning] " + Registry.Name(c.V) + ": " + restored + " body mesh(es) back to whole.");
			c.Cuts.Clear();
			return;
		}

		Transform root = c.V.transform;
		int cut = 0;
		List<CutMesh> next = new();
		foreach (MeshFilter mf in BodyMeshes(c.V))
		{
			CutMesh had = null;
			foreach (CutMesh cm in c.Cuts)
				if (Interop.Same(cm.F, mf)) { had = cm; break; }

			Mesh current = mf.sharedMesh;
			// If the filter still shows the last cut, the cut is redone from the recorded whole
			// mesh so cuts never stack; e.g. Base M, Cut M1 gives whole M and a new M2. Any other
			// mesh is taken as the new whole.
			Mesh whole = had != null && had.Cut != null && Interop.Same(current, had.Cut) ? had.Base : current;
			// Maps mesh-local points into the car's local space, so the boxes are tested there.
			Matrix4x4 toCar = root.worldToLocalMatrix * mf.transform.localToWorldMatrix;
			Mesh result = ShellCut.Cut(whole, key, toCar, c.Boxes, out string report);
			if (had == null) had = new CutMesh { F = mf };
			had.Base = whole;
			had.Cut = result;
			// Every body mesh visited is recorded, including one whose Cut came back null.
			next.Add(had);

			if (result != null)
			{
				mf.sharedMesh = result;
				cut++;
				Core.Log.Msg("[Tuning] " + Registry.Name(c.V) + " " + whole.name + ": " + report + ".");
			}
			else if (!Interop.Same(mf.sharedMesh, whole))
				mf.sharedMesh = whole;
		}
		// Entries for filters not visited this pass are dropped from the list.
		c.Cuts.Clear();
		c.Cuts.AddRange(next);

		if (cut == 0)
			Core.Log.Warning("[Tuning] " + Registry.Name(c.V)
				+ ": the cut boxes hold no body triangle - check the part's Cut boxes.");
	}

	// A body mesh the game swapped under a cut is cut again.
	internal static void VerifyCuts(Apply.Car c)
	{
		if (c.Boxes.Count == 0) return;
		foreach (CutMesh cm in c.Cuts)
		{
			// A single swapped filter triggers one full ApplyCuts; the new mesh is not the
			// recorded cut, so it becomes the new whole.
			if (cm.F == null || cm.Cut == null || Interop.Same(cm.F.sharedMesh, cm.Cut)) continue;
			Core.Log.Msg("[Tuning] " + Registry.Name(c.V) + ": " + cm.F.name + " got a new mesh - cutting it again.");
			ApplyCuts(c);
			return;
		}
	}

	// The whole mesh behind a filter that currently shows a cut, or null.
	internal static Mesh Uncut(MeshFilter mf)
	{
		if (mf == null) return null;
		// Searches every car's entries and returns Base only while the filter still shows the
		// recorded cut.
		foreach (Apply.Car car in Apply.Cars)
			foreach (CutMesh cm in car.Cuts)
				if (cm.Cut != null && Interop.Same(cm.F, mf) && Interop.Same(mf.sharedMesh, cm.Cut))
					return cm.Base;
		return null;
	}

	internal static void ApplyWheels(Apply.Car c, Dictionary<string, string> s, int epoch)
	{
		TuningPart rim = null;
		// If several wheel parts apply, the last one listed wins.
		foreach (TuningPart p in Apply.Parts(c, s))
			if (p.Build != null && IsWheels(p))
				rim = p;

		string colour = Get(s, "rims");
		// e.g. epoch 3, rim "sport" and no rim colour give "3|sport|".
		string key = epoch + "|" + (rim != null ? rim.Id : "") + "|" + colour;
		if (key == c.WheelsKey) return;
		c.WheelsKey = key;
		// Restoring runs before the early exits, so clearing both settings brings the stock rims
		// back.
		RestoreWheels(c);
		if (rim == null && colour.Length == 0) return;
		if (c.V.wheels == null || c.V.wheels.Count == 0)
		{
			Core.Log.Warning("[Tuning] " + Registry.Name(c.V) + " has no wheels - rims ignored.");
			return;
		}

		bool painted = Values.Paint(colour, out Color tint, out string finish);
		// An unreadable rim colour leaves the stock rims as restored above.
		if (rim == null && !painted) return;
		// Without a readable colour the "classic" finish is used.
		Values.Finish(painted ? finish : "classic", out float metal, out float gloss);

		int done = 0;
		foreach (Wheel w in c.V.wheels)
		{
			if (w == null || w.wheelModel == null) continue;
			LODGroup group = w.wheelModel.GetComponentInChildren<LODGroup>(true);
			if (group == null)
			{
				Core.Log.Warning("[Tuning] " + Registry.Name(c.V) + " " + w.name
					+ ": no LOD group under the wheel model - skipped.");
				continue;
			}
			Il2CppReferenceArray<LOD> lods = group.GetLODs();
			if (lods == null || lods.Length == 0) continue;

			WheelSwap swap = new() { Group = group };
			// Only the first LOD is changed. All its renderers are kept in FirstLod for restoring,
			// and those whose names start with "Rim" are the stock rims.
			foreach (Renderer r in lods[0].renderers)
			{
				if (r == null) continue;
				swap.FirstLod.Add(r);
				if (r.name.StartsWith("Rim", StringComparison.OrdinalIgnoreCase)) swap.Rims.Add(r);
			}
			if (swap.Rims.Count == 0)
			{
				Core.Log.Warning("[Tuning] " + Registry.Name(c.V) + " " + w.name
					+ ": no renderer named Rim in the wheel's first LOD - skipped.");
				continue;
			}

			if (rim == null)
			{
				// Stock rims, recoloured on copies of their materials.
				foreach (Renderer r in swap.Rims)
				{
					Il2CppReferenceArray<Material> old = r.sharedMaterials;
					Material[] mats = new Material[old.Length];
					for (int i = 0; i < old.Length; i++)
					{
						// Copies are named "Chassis_Rim" so RestoreWheels can find and destroy
						// them; the original arrays are kept in Recoloured.
						mats[i] = old[i] != null ? new Material(old[i]) { name = "Chassis_Rim" } : null;
						if (mats[i] != null) Paint.Colour(mats[i], tint, metal, gloss);
					}
					swap.Recoloured.Add(new KeyValuePair<Renderer, Material[]>(r, old));
					r.sharedMaterials = mats;
				}
				c.Wheels.Add(swap);
				done++;
				continue;
			}

			GameObject made = null;
			try { made = rim.Build(c.V); }
			catch (Exception e)
			{
				Core.Log.Error("[Tuning] rim '" + rim.Id + "' failed to build for " + Registry.Name(c.V) + ": " + e);
			}
			if (made == null)
			{
				Core.Log.Warning("[Tuning] rim '" + rim.Id + "' gave no model - the stock rims stay.");
				// A build failure undoes every wheel already done and stops. WheelsKey stays set,
				// so the build is not retried until the key changes.
				RestoreWheels(c);
				return;
			}

			made.name = "Chassis_Tune_rim";
			Place(c.V, w, group.transform, swap.Rims, made);
			if (painted) Recolour(c.V, made, s);
			// Stock rims are hidden with forceRenderingOff rather than deactivated, so they stay
			// in place to be restored.
			foreach (Renderer r in swap.Rims) r.forceRenderingOff = true;
			swap.Made = made;
			// The new first LOD holds the stock renderers plus the rim model's, so the model shows
			// and hides with that LOD.
			List<Renderer> first = new(swap.FirstLod);
			foreach (Renderer r in made.GetComponentsInChildren<Renderer>(true)) first.Add(r);
			SetFirstLod(group, first);
			c.Wheels.Add(swap);
			done++;
		}

		Core.Log.Msg("[Tuning] " + Registry.Name(c.V) + ": " + (rim != null ? "rim '" + rim.Id + "'" : "stock rims")
			+ (painted ? " in " + colour : "") + " on " + done + " wheel(s).");
	}

	// Fits the rim model over the stock rims: its axle along the stock rims' thinnest axis, facing out
	// of the car, scaled to their diameter and centred on them.
	private static void Place(LandVehicle v, Wheel w, Transform at, List<Renderer> rims, GameObject made)
	{
		Bounds stock = LocalBounds(at, rims);
		Vector3 size = stock.size;
		// The axle is the smallest extent, with ties going to x, then y; e.g. size (0.2,0.6,0.6)
		// gives axle 0 and across 0.6.
		int axle = size.x <= size.y && size.x <= size.z ? 0 : size.y <= size.z ? 1 : 2;
		float across = Mathf.Max(new float[] { axle == 0 ? 0f : size.x, axle == 1 ? 0f : size.y, axle == 2 ? 0f : size.z });
		// Sign of the wheel's x in car space: +1 on the right, -1 on the left, and 0 is treated as
		// right.
		float side = Mathf.Sign(v.transform.InverseTransformPoint(w.transform.position).x);
		if (side == 0f) side = 1f;
		Vector3 outward = at.InverseTransformDirection(v.transform.TransformDirection(Vector3.right * side));
		Vector3 axis = Vector3.zero;
		axis[axle] = Mathf.Sign(outward[axle]) == 0f ? 1f : Mathf.Sign(outward[axle]);

		made.transform.SetParent(at, false);
		// Turns the model's local x onto the outward axle, so its local y and z span the rim face.
		made.transform.localRotation = Quaternion.FromToRotation(Vector3.right, axis);
		made.transform.localScale = Vector3.one;
		made.transform.localPosition = Vector3.zero;

		Bounds own = LocalBounds(made.transform, new List<Renderer>(made.GetComponentsInChildren<Renderer>(true)));
		// own is measured in the model's own space at unit scale; e.g. across 0.6 and diameter 1.2
		// give scale 0.5.
		float diameter = Mathf.Max(own.size.y, own.size.z);
		float scale = diameter > 0.001f ? across / diameter : 1f;
		made.transform.localScale = Vector3.one * scale;
		// Offsets the model so that its rotated, scaled bounds centre lands on the stock rims'
		// centre.
		made.transform.localPosition = stock.center - made.transform.localRotation * (own.center * scale);
	}

	// The renderers' mesh bounds, corner by corner, in the given space.
	private static Bounds LocalBounds(Transform space, List<Renderer> rs)
	{
		// With no usable mesh the result is a default Bounds: zero centre and zero size.
		bool any = false;
		Bounds bounds = default;
		foreach (Renderer r in rs)
		{
			MeshFilter mf = r != null ? r.GetComponent<MeshFilter>() : null;
			if (mf == null || mf.sharedMesh == null) continue;
			Bounds mb = mf.sharedMesh.bounds;
			Vector3 min = mb.min;
			Vector3 max = mb.max;
			for (int i = 0; i < 8; i++)
			{
				// The bits of i choose min or max on each axis; e.g. i = 5 (binary 101) gives max
				// x, min y, max z.
				Vector3 corner = new((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
				Vector3 p = space.InverseTransformPoint(r.transform.TransformPoint(corner));
				if (!any)
				{
					bounds = new Bounds(p, Vector3.zero);
					any = true;
				}
				else bounds.Encapsulate(p);
			}
		}
		return bounds;
	}

	private static void SetFirstLod(LODGroup group, List<Renderer> renderers)
	{
		Il2CppReferenceArray<LOD> lods = group.GetLODs();
		if (lods == null || lods.Length == 0) return;
		LOD first = lods[0];
		// LOD is a struct and GetLODs returns an array, so the changed copy is written back and
		// passed to SetLODs.
		first.renderers = renderers.ToArray();
		lods[0] = first;
		group.SetLODs(lods);
	}

	private static void RestoreWheels(Apply.Car c)
	{
		foreach (WheelSwap swap in c.Wheels)
		{
			// Each wheel is restored inside its own try, so a failure is logged and the other
			// wheels are still restored.
			try
			{
				foreach (KeyValuePair<Renderer, Material[]> kv in swap.Recoloured)
					if (kv.Key != null)
					{
						// The recoloured copies are this car's own; they go with the recolour.
						foreach (Material m in kv.Key.sharedMaterials)
							if (m != null && m.name == "Chassis_Rim") UnityEngine.Object.Destroy(m);
						kv.Key.sharedMaterials = kv.Value;
					}
				foreach (Renderer r in swap.Rims)
					if (r != null) r.forceRenderingOff = false;
				if (swap.Made != null)
				{
					// The first LOD is reset before the model is destroyed, so the LOD group stops
					// listing its renderers.
					if (swap.Group != null) SetFirstLod(swap.Group, swap.FirstLod);
					swap.Made.transform.SetParent(null, false);
					UnityEngine.Object.Destroy(swap.Made);
				}
			}
			catch (Exception e)
			{
				Core.Log.Error("[Tuning] putting the stock rim back on " + Registry.Name(c.V) + " failed: " + e.Message);
			}
		}
		if (c.Wheels.Count > 0)
			Core.Log.Msg("[Tuning] " + Registry.Name(c.V) + ": stock rims back on " + c.Wheels.Count + " wheel(s).");
		c.Wheels.Clear();
	}

	/// <summary>
	/// Delegates entirely to Glow.Underbody.
	/// </summary>
	internal static bool Measure(LandVehicle v, out Bounds b) => Glow.Underbody(v, out b);

	internal static void Reset()
	{
	}

	/// <summary>
	/// Holds one body filter, the whole mesh it was cut from, and the cut mesh, which is null when
	/// nothing was cut.
	/// </summary>
	internal sealed class CutMesh
	{
		internal MeshFilter F;
		internal Mesh Base;
		internal Mesh Cut;
	}

	/// <summary>
	/// Holds what one wheel needs to be undone: its LOD group, the built rim, the first LOD's stock
	/// renderers, the stock rims, and the original material arrays of recoloured renderers.
	/// </summary>
	internal sealed class WheelSwap
	{
		internal LODGroup Group;
		internal GameObject Made;
		internal readonly List<Renderer> FirstLod = new();
		internal readonly List<Renderer> Rims = new();
		internal readonly List<KeyValuePair<Renderer, Material[]>> Recoloured = new();
	}
}
