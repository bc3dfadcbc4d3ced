namespace SCM.WMS7.Model.Models
{
    public class tt_mivirio_labor_data_statistics
    {
    }
}
