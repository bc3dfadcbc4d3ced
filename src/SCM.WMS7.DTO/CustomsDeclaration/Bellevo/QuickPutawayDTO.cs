namespace SCM.WMS7.DTO.CustomsDeclaration.Bellevo
{
    public class QuickPutawayDTO
    {
    }
}
