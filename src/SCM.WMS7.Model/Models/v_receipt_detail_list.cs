namespace SCM.WMS7.Model.Models
{
    public enum v_receipt_detail_list
    {
        SKU_PROPERTY,
    }
}
