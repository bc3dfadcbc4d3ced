/*
 * Holds on/off switches for an inventory transfer operation and does no work itself.
 */
namespace SCM.WMS7.Service.Common.Processor.Inv
{
    public class InvtransferOperation
    {
        public bool IsUpdateOrder { get; set; }
        public bool IsCheckFlowStatus { get; set; }
        public bool IsCheckPickTask { get; set; }
        public bool IsReloadDetail { get; set; }
        public bool IsAutoCommit { get; set; }
    }
}
