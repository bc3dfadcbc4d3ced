namespace SCM.WMS7.DTO.CustomsDeclaration
{
    public class SpiltOrderDeatilDTO
    {
    }
}
