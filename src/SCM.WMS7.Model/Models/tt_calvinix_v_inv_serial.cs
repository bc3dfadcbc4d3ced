namespace SCM.WMS7.Model.Models
{
    public class tt_calvinix_v_inv_serial
    {
    }
}
