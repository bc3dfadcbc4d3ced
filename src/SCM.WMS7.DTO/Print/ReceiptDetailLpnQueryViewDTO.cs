/*
 * Declares ReceiptDetailLpnQueryViewDTO with no members; it sits in the Query namespace even
 * though it imports the Print namespace.
 */
using SCM.WMS7.DTO.Print;
namespace SCM.WMS7.DTO.Query
{
    public class ReceiptDetailLpnQueryViewDTO
    {
    }
}
