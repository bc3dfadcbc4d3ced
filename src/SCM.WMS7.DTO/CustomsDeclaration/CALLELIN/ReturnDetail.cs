namespace SCM.WMS7.DTO.CustomsDeclaration.CALLELIN
{
    public class ReturnDetail
    {
    }
}
