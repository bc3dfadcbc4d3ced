namespace SCM.WMS7.DTO.CustomsDeclaration.RALBENO
{
    public class InvCompareDetail
    {
    }
}
