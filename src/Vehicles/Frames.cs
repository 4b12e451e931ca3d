/*
 * Finds a transform in a mesh hierarchy by a slash-separated path, falling back to a search by the
 * last segment's name, and tests whether a dotted name belongs to a group.
 */
using UnityEngine;

namespace Chassis.Vehicles
{
    /// <summary>
    /// Resolving an authored frame path against a loaded mesh.
    ///
    /// A path is relative to the mesh ROOT - Transform.Find walks one segment
    /// at a time, so "Body/Bottom/Wheel.FL" descends Body > Bottom > Wheel.FL.
    ///
    /// When Find misses, the path's last segment is looked up by name across
    /// the whole hierarchy, inactive objects included, so a rig that shifts a
    /// joint one node deeper or grows a wrapper group still resolves. The first
    /// match wins.
    /// </summary>
    internal static class Frames
    {
        /// <summary>
        /// Example: "Body/Bottom/Wheel.FL" is tried as a path first; if that fails, "Wheel.FL" is
        /// searched for anywhere below the root. An empty path returns the root itself.
        /// </summary>
        internal static Transform Resolve(Transform root, string path)
        {
            if (root == null) return null;
            if (string.IsNullOrEmpty(path)) return root;

            Transform t = root.Find(path);
            if (t != null) return t;

            int slash = path.LastIndexOf('/');
            return Deep(root, slash >= 0 ? path.Substring(slash + 1) : path);
        }

        internal static Transform Deep(Transform root, string name)
        {
            if (root == null || string.IsNullOrEmpty(name)) return null;
            // Includes the root and inactive objects. The first array entry with the name is
            // returned.
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
                if (all[i] != null && all[i].name == name) return all[i];
            return null;
        }

        // == name, or a child of the group member (dot-delimited). "X1" must NOT
        // match "X10": the boundary char has to be the separator.
        internal static bool InGroup(string name, string group)
        {
            if (name == null || string.IsNullOrEmpty(group)) return false;
            // Example with group "Wheel": "Wheel" and "Wheel.FL" match, while "Wheels" and
            // "Wheel_FL" do not.
            return name == group
                || (name.Length > group.Length && name[group.Length] == '.'
                    && name.StartsWith(group, System.StringComparison.Ordinal));
        }
    }
}
