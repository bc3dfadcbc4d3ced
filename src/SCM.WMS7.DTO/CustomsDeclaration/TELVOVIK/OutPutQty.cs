namespace SCM.WMS7.DTO.CustomsDeclaration.TELVOVIK
{
    public class OutPutQty
    {
    }
}
