namespace SCM.WMS7.DTO.CustomsDeclaration.Mitano
{
    public class detail
    {
    }
}
