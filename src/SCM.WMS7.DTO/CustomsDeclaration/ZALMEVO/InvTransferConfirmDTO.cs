namespace SCM.WMS7.DTO.CustomsDeclaration.ZALMEVO
{
    public class InvTransferConfirmDTO
    {
    }
}
