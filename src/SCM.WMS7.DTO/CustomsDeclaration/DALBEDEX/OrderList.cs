namespace SCM.WMS7.DTO.CustomsDeclaration.DALBEDEX
{
    public class OrderList
    {
    }
}
