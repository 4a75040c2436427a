// Stand-in for LabFusion, BONELAB's multiplayer mod: the network players of a session and
// the rig each one drives. Blood Cleaner reaches it by reflection only.
using System.Collections.Generic;
using Bonelab;

namespace LabFusion.Entities
{
    public class NetworkPlayer
    {
        public static readonly List<NetworkPlayer> Players = new List<NetworkPlayer>();

        public RigRefs? RigRefs { get; set; }
    }

    public class RigRefs
    {
        public RigManager? RigManager { get; set; }
    }
}
