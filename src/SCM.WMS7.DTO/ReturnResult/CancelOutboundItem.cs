namespace SCM.WMS7.DTO.ReturnResult
{
    public class CancelOutboundItem
    {
    }
}
