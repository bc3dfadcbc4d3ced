namespace SCM.WMS7.Model.Models
{
    public class tt_barcode_ver_scanrecord
    {
    }
}
