namespace SCM.WMS7.DTO.CustomsDeclaration.MIBENEX
{
    public class PickDTO
    {
    }
}
