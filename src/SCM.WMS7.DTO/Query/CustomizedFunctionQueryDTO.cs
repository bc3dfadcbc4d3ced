/*
 * Describes a callable custom function by code, type, call name and table, with its parameter
 * count held as a decimal.
 */
namespace SCM.WMS7.DTO.Query
{
    public class CustomizedFunctionQueryDTO
    {
        public string CALL_NAME { get; set; }
        public string CALL_TABLE { get; set; }
        public string FUNCTION_CODE { get; set; }
        public string FUNCTION_TYPE { get; set; }
        public string IS_ACTIVE { get; set; }
        public decimal PROCPARAMETER_NUM { get; set; }
    }
}
