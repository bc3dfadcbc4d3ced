namespace SCM.WMS7.DTO.Dto
{
    public class CompleteReceivingDTO
    {
    }
}
