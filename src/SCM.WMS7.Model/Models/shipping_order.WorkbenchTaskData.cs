using SCM.WMS7.Model.WorkbenchTaskData;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The order as a pick-and-sow workbench task (its WORKBENCH column: the workstation the order is sown at).</summary>
    public partial class shipping_order : IWorkbenchTaskData
    {
        public string WORKBENCH { get; set; }
    }
}
