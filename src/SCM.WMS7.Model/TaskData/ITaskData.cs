namespace SCM.WMS7.Model.TaskData
{
    public interface ITaskData
    {
    }
}
