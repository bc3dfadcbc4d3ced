namespace SCM.WMS7.DTO.CustomsDeclaration.RENLAVIA
{
    public class Qt2Api
    {
    }
}
