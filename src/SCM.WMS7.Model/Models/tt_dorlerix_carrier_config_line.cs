namespace SCM.WMS7.Model.Models
{
    public class tt_dorlerix_carrier_config_line
    {
    }
}
