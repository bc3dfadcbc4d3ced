namespace SCM.WMS7.DTO.CustomsDeclaration.RENLAVIA
{
    public class RENLAVIAInvTransferDetailDTO
    {
    }
}
