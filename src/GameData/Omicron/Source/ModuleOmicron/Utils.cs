using UnityEngine;

namespace Omicron
{
    public static class Utils
    {
        // Depth first through all children, inactive ones included; null when the name is not there.
        public static Transform FindRecursive(Transform parent, string name)
        {
            // The parent itself is never matched, only what lies below it.
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                if (child.name == name) return child;
                Transform found = FindRecursive(child, name);
                if (found != null) return found;
            }
            return null;
        }
    }
}
