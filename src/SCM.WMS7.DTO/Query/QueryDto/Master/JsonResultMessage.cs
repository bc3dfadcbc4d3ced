/*
 * Carries a success flag, a message and an untyped data payload together.
 */
namespace SCM.WMS7.DTO.Query.QueryDto.Master
{
    public class JsonResultMessage
    {
        public bool Success { get; set; }
        public object Data { get; set; }
        public string Message { get; set; }
    }
}
