namespace SCM.WMS7.DTO.WebMemberRelationInfo
{
    public class SaveReceiptDifferenceOrderDetailDTO
    {
    }
}
