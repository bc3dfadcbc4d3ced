namespace SCM.WMS7.DTO.Edit.BillingEdits
{
    public class OwnerTransferDetailHistoryDto
    {
    }
}
