namespace SCM.WMS7.DTO.CustomsDeclaration.BRINEZO
{
    public class MaterialReturn
    {
    }
}
