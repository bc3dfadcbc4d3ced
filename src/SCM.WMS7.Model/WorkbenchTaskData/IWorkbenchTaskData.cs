namespace SCM.WMS7.Model.WorkbenchTaskData
{
    public interface IWorkbenchTaskData
    {
    }
}
