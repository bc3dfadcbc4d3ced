namespace SCM.WMS7.DTO.Interact.CustomsDeclarations.Solviria
{
    public class InvTransferResponseDTO
    {
    }
}
