/*
 * Destroys, along with its object, the runtime-created materials registered in Materials; Unity
 * does not release such materials when their renderer goes away.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ShackleCannon;

public sealed class OwnedMaterials : MonoBehaviour
{
    [System.NonSerialized] internal readonly List<Material> Materials = new();
    private void OnDestroy() { foreach (var material in Materials) if (material != null) Object.Destroy(material); }
}
