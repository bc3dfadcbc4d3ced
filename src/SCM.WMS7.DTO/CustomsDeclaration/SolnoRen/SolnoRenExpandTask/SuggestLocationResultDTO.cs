namespace SCM.WMS7.DTO.CustomsDeclaration.SolnoRen.SolnoRenExpandTask
{
    public class SuggestLocationResultDTO
    {
    }
}
