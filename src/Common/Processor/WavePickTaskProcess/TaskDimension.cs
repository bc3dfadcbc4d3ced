namespace SCM.WMS7.Service.Common.Processor.WavePickTaskProcess
{
    /// <summary>The dimensions a task generation rule line splits tasks by (its TASK_DIMENSION lists their names).</summary>
    public enum TaskDimension
    {
        区域,
        客户,
        货位组,
    }
}
