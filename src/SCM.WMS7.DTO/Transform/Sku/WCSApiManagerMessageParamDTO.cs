/*
 * Holds one message's parameters as plain strings, so the execution time, the result code and the
 * replenishment sequence stay unparsed and each caller must convert them itself.
 */
namespace SCM.WMS7.DTO.Transform.Sku
{
    public class WCSApiManagerMessageParamDTO<T>
    {
        public string ID { get; set; }
        public string EXECUTION_DATE_TIME { get; set; }
        public string EXECUTION_RESULT { get; set; }
        public string EXECUTION_RESULT_CODE { get; set; }
        public string FROM_LPN { get; set; }
        public string TO_LPN { get; set; }
        public string ORDER_TYPE { get; set; }
        public string WORK_ID { get; set; }
        public string REPLENISHMENT_SEQ { get; set; }
    }
}
