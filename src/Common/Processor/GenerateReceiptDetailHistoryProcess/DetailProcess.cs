/*
 * Declares DetailProcess, a static class that has no members.
 */
namespace SCM.WMS7.Service.Common.Processor.GenerateReceiptDetailHistoryProcess
{
    public static class DetailProcess
    {
    }
}
