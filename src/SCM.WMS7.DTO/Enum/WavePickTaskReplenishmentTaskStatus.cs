namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Replenishment status of a wave pick line (wave_pick_task_detail.REPLENISHMENT_STATUS, text), the column
    /// that the replenishment confirm also writes as ReplenishmentStatus.Conmplete ("40") and that is compared
    /// with "40"; the code assigns the members to the column as text. Completed is that "40"; Processing (a line
    /// partly covered) has no code shown and takes "35".
    /// </summary>
    public static class WavePickTaskReplenishmentTaskStatus
    {
        public const string Completed = "40";
        public const string Processing = "35";
    }
}
