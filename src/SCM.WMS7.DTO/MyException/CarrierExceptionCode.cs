/*
 * Result codes for carrier handling, each string equal to its identifier, with OK marking success
 * beside the failure codes.
 */
namespace SCM.WMS7.DTO.MyException
{
    public static class CarrierExceptionCode
    {
        /// <summary>
        /// Each value equals its name exactly, so changing the text changes the code that callers
        /// see.
        /// </summary>
        public const string SHIPPING_ORDER_ID_OR_SKU_CODE_FAILURE = "SHIPPING_ORDER_ID_OR_SKU_CODE_FAILURE";
        public const string EXTERNAL_ORDER_CODE_IS_EMPTY = "EXTERNAL_ORDER_CODE_IS_EMPTY";
        public const string SHIPPING_ORDER_NO_REVIEWD_NOT_EXIST = "SHIPPING_ORDER_NO_REVIEWD_NOT_EXIST";
        public const string ORDER_WORK_ADDITION_DATA_WRITE_FAILURE = "ORDER_WORK_ADDITION_DATA_WRITE_FAILURE";
        public const string SHIPPING_ORDER_FINISH_NOT_OPERTAION = "SHIPPING_ORDER_FINISH_NOT_OPERTAION";
        public const string OK = "OK";
        public const string SHIPPING_ORDER_NO_IS_EMPTY = "SHIPPING_ORDER_NO_IS_EMPTY";
        public const string SHIPPING_ORDER_PICK_STATUS_FAILURE = "SHIPPING_ORDER_PICK_STATUS_FAILURE";
    }
}
