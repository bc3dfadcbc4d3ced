namespace SCM.WMS7.Model.Models
{
    public class tt_wmszfc_receiving_restriction
    {
    }
}
