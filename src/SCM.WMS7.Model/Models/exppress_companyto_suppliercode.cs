namespace SCM.WMS7.Model.Models
{
    public class exppress_companyto_suppliercode
    {
    }
}
