namespace SCM.WMS7.DTO.CustomsDeclaration.Jalvavia
{
    public class InvHistoryMatchingProveDTO
    {
    }
}
