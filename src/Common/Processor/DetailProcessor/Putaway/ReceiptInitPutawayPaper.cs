namespace SCM.WMS7.Service.Common.Processor.DetailProcessor.Putaway
{
    public static class ReceiptInitPutawayPaper
    {
    }
}
