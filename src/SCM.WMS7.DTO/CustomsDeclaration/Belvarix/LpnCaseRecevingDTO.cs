namespace SCM.WMS7.DTO.CustomsDeclaration.Belvarix
{
    public class LpnCaseRecevingDTO
    {
    }
}
