/*
 * Declares an empty class with no members.
 */
namespace SCM.WMS7.DTO.Api.DALVAVEX
{
    public class InvTransferDisassemblyDTO
    {
    }
}
