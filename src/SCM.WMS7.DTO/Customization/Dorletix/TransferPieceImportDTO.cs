/*
 * Declares an empty import class with no columns defined.
 */
namespace SCM.WMS7.DTO.Customization.Dorletix
{
    public class TransferPieceImportDTO
    {
    }
}
