namespace SCM.WMS7.Service.Common.Processor.WavePickTaskProcess
{
    /// <summary>
    /// The dimensions a task generation rule line splits tasks by. Its TASK_DIMENSION lists the fields of the pick lines
    /// the tasks are grouped by (GeneratePickTaskProcessorBase groups by them, MergeGroupDataProcess looks for "AREA_ID"),
    /// so a dimension is stored as its field (<see cref="TaskDimensionFields.Field"/>), not as its name.
    /// </summary>
    public enum TaskDimension
    {
        区域,
        客户,
        货位组,
    }

    public static class TaskDimensionFields
    {
        /// <summary>The pick line field (WavePickTaskReturn) a rule line's TASK_DIMENSION holds for the dimension.</summary>
        public static string Field(this TaskDimension dimension)
        {
            switch (dimension)
            {
                case TaskDimension.区域: return "AREA_ID";
                case TaskDimension.客户: return "CUSTOMER_ID";
                default: return "LOC_GROUP";
            }
        }
    }
}
