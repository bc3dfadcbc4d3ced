namespace SCM.WMS7.Model.Models
{
    public class labour_task_detail
    {
    }
}
