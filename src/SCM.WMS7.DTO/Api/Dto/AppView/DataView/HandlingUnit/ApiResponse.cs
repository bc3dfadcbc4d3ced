/*
 * Returns a success flag, code, message and an untyped Data object that the reader must cast.
 */
namespace SCM.WMS7.DTO.Api.Dto.AppView.DataView.HandlingUnit
{
    public class ApiResponse
    {
        public string Code { get; set; }
        public object Data { get; set; }
        public bool IsSuccess { get; set; }
        public string Message { get; set; }
    }
}
