using SCM.WMS7.Model.GrayBoxMode;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The row as a gray box mode move: from its physical actual location to the physical actual target location.</summary>
    public partial class inv_move_pick_detail : IGrayBoxModeTransaction
    {
        public string GetFromPhysicsActualLoc() => PHYSICS_ACTUAL_LOC;

        public string GetToPhysicsActualLoc() => PHYSICS_ACTUAL_TO_LOC;
    }
}
