namespace SCM.WMS7.DTO.CustomsDeclaration.CFB
{
    public class CFBCasePickDTO
    {
    }
}
