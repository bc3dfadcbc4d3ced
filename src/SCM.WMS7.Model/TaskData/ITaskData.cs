namespace SCM.WMS7.Model.TaskData
{
    /// <summary>
    /// A task row that a device (equipment) can carry out: where it goes from and to, what it moves, and
    /// the equipment and device task it is linked to.
    /// </summary>
    public interface ITaskData
    {
        /// <summary>The equipment the task is matched to ("N/A" when none matches).</summary>
        string EQUIPMENT_CODE { get; set; }

        /// <summary>The device interactive task the row belongs to ("N/A" when none matches).</summary>
        string DEVICE_INTERACTIVE_TASK_ID { get; set; }

        /// <summary>Whether a device task was created for the row ("C" once it is unlinked).</summary>
        string IS_CREATE_DEVICE_TASK { get; set; }

        /// <summary>The task generation rule the row was made by (set for rows of the second task data version).</summary>
        string TASK_GENERATION_RULE { get; set; }

        string GetOrderId();

        decimal? GetDetailLineId();

        string GetOwnerId();

        string GetSkuId();

        string GetLpnId();

        string GetCaseId();

        /// <summary>The location the goods are taken from.</summary>
        string GetLoc();

        /// <summary>The location the goods go to.</summary>
        string GetToLoc();

        /// <summary>The location whose group decides the equipment.</summary>
        string GetMatchEquipmentLoc();

        decimal GetTaskQty();
    }
}
