/*
 * Adds nothing to BatchResult; all of its members come from that base.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.RENLAVIA
{
    public class ChangeAmsOrderDetailStatusResult : global::SCM.Message.DTO.BatchResult
    {
    }
}
