namespace SCM.WMS7.DTO.Wms.Query
{
    public class InvoiceDetail
    {
    }
}
