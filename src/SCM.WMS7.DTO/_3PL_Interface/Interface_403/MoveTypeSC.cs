namespace SCM.WMS7.DTO._3PL_Interface.Interface_403
{
    /// <summary>
    /// Move order types (inv_move.MOVE_TYPE_SC), the codes the code writes.
    /// </summary>
    public static class MoveTypeSC
    {
        public const string Normal = "Normal";
        public const string Replenishment = "Replenishment";
        public const string CancelPicked = "CancelPicked";
        public const string WcsOrder = "WcsOrder";
        public const string InvCountMove = "InvCountMove";
        public const string TsLocMove = "TsLocMove";
    }
}
