using SCM.WMS7.Model.WorkbenchTaskData;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The row as a workbench task (its WORKBENCH column).</summary>
    public partial class receipt : IWorkbenchTaskData
    {
    }
}
