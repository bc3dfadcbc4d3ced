/*
 * Carries the Ids, OrderId and Order strings of an operation as settable properties.
 */
namespace SCM.WMS7.Service.Common.OperationCheckRule
{
    public class OpertaionParamInfo
    {
        public string Ids { get; set; }
        public string OrderId { get; set; }
        public string Order { get; set; }
    }
}
