namespace SCM.WMS7.Model.WorkbenchTaskData
{
    /// <summary>A task row that a workbench is assigned to.</summary>
    public interface IWorkbenchTaskData
    {
        /// <summary>The workbench the task is assigned to.</summary>
        string WORKBENCH { get; set; }
    }
}
