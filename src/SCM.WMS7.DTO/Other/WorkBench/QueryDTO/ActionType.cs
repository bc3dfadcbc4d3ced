namespace SCM.WMS7.DTO.Other.WorkBench.QueryDTO
{
    /// <summary>
    /// The action of an RF operation in the track commit log (RfTrackCommitLogAttribute.ActionType).
    /// </summary>
    public enum ActionType
    {
        None,
        Weigh,
        Undo,
        Distribute,
        UnDistribute,
        VasAssignWork,
        ShippingOrder_Change_Add,
        ShippingOrder_Change_Modify,
    }
}
