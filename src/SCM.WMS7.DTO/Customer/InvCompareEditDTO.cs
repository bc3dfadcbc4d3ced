namespace SCM.WMS7.DTO.Customer
{
    public class InvCompareEditDTO
    {
    }
}
