/*
 * Carries an API response as strings: flag, error code, message, source and the data.
 */
namespace SCM.WMS7.DTO.Excel
{
    public class ApiRspModel
    {
        public string Data { get; set; }
        public string ErrorCode { get; set; }
        public string Flag { get; set; }
        public string Message { get; set; }
        public string Source { get; set; }
    }
}
