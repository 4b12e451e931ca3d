using System;
using IL = Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppFishNet;
using Il2CppFishNet.Object;
using UnityEngine;

namespace Chassis.Compat;

/// <summary>Small wrappers over the Il2Cpp binding: casts, reference equality, array literals, primitive reads.</summary>
internal static class Interop
{
	/// <summary>
	/// Il2CppInterop generic cast: null when the object is not of this type or derived from it.
	/// </summary>
	internal static T? As<T>(this UnityEngine.Object? o) where T : UnityEngine.Object
	{
		if (o == null) return null;
		// TryCast yields null when the native object is not of this type.
		return o.TryCast<T>();
	}

	/// <summary>
	/// Reference equality on the native pointer.
	/// </summary>
	internal static bool Same(UnityEngine.Object? a, UnityEngine.Object? b)
	{
		// Two nulls compare as not the same.
		if (a == null || b == null) return false;
		// Distinct managed wrappers of one native object compare equal here.
		return a.Pointer == b.Pointer;
	}

	/// <summary>Il2Cpp type name of a Unity object, the full name on request.</summary>
	internal static string TypeName(UnityEngine.Object? o, bool full = false)
	{
		if (o == null) return "null";
		var t = o.GetIl2CppType();
		return full ? t.FullName! : t.Name;
	}

	/// <summary>Il2Cpp reference array from varargs.</summary>
	internal static IL.Il2CppReferenceArray<T> Arr<T>(params T[] items) where T : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
		=> new(items);

	/// <summary>
	/// float[] from a GraphicsBuffer.
	/// </summary>
	internal static float[] ReadFloats(GraphicsBuffer buffer, int count)
	{
		var arr = new IL.Il2CppStructArray<float>(count);
		// The last argument is the element size in bytes, 4 for a float.
		buffer.InternalGetData(new Il2CppSystem.Array(arr.Pointer), 0, 0, count, 4);
		return arr;
	}

	/// <summary>
	/// Wide means 32-bit indices, else 16-bit; ushort values 0 to 65535 widen to int unchanged.
	/// </summary>
	internal static int[] ReadIndices(GraphicsBuffer buffer, int count, bool wide)
	{
		var idx = new int[count];
		if (wide)
		{
			var arr = new IL.Il2CppStructArray<int>(count);
			buffer.InternalGetData(new Il2CppSystem.Array(arr.Pointer), 0, 0, count, 4);
			for (int i = 0; i < count; i++) idx[i] = arr[i];
		}
		else
		{
			var arr = new IL.Il2CppStructArray<ushort>(count);
			buffer.InternalGetData(new Il2CppSystem.Array(arr.Pointer), 0, 0, count, 2);
			for (int i = 0; i < count; i++) idx[i] = arr[i];
		}
		return idx;
	}

	/// <summary>
	/// Removing the replicated root object from the scene, through the server manager.
	/// </summary>
	internal static void Despawn(GameObject go)
		=> InstanceFinder.ServerManager.Despawn(go, new Il2CppSystem.Nullable<DespawnType>());
}
