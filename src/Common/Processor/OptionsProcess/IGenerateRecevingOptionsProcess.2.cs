/*
 * Builds ReceiptOptions for the given id.
 */
namespace SCM.WMS7.Service.Common.Processor.OptionsProcess
{
    public interface IGenerateRecevingOptionsProcess
    {
        ReceiptOptions Generate(string id);
    }
}
