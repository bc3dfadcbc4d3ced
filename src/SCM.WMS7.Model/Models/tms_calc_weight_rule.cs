namespace SCM.WMS7.Model.Models
{
    public class tms_calc_weight_rule
    {
    }
}
