namespace SCM.WMS7.Model.Models
{
    public class review_work_bench_setting
    {
    }
}
