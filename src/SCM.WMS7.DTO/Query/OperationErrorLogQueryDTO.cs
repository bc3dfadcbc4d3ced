using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The operation_error_log row as the UI edits and lists it (registered against operation_error_log with AddModelDto in RegisterOraModel).
    /// </summary>
    public class OperationErrorLogQueryDTO
    {
        public string OPEARTION_FUNCTION { get; set; }
        public string OPEARTION_INTERFACE_NAME { get; set; }
        public string OPEARTION_MODULE { get; set; }
        public string OPERATION_DEVICE_TYPE { get; set; }
        public string OPERATION_ERROR_CONTENT { get; set; }
        public string OPERATION_NAME { get; set; }
        public string OPERATION_TYPE { get; set; }
        public string ORDER_ID { get; set; }
    }
}
