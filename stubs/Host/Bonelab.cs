// Stand-in for BONELAB's own behaviours that the mod finds by type name: decal projectors,
// visual damage controllers with their impact managers, and the player rig.
using UnityEngine;

namespace Bonelab
{
    public class DecalProjector : MonoBehaviour
    {
        public Renderer? meshRenderer;
        public Material? decalMaterial;
    }

    public class VisualDamageController : MonoBehaviour
    {
        public int hits;
        public ImpactManager? impactManager = new ImpactManager();

        public void ResetHits() => hits = 0;
    }

    public class ImpactManager
    {
        public readonly List<string> impacts = new List<string>();

        public void ClearImpacts() => impacts.Clear();
    }

    public class RigManager : MonoBehaviour
    {
    }
}
