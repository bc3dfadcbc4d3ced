namespace SCM.WMS7.Model.Models
{
    public class equipment_work_bench_setting
    {
    }
}
