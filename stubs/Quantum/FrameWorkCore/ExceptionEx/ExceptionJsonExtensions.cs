// Stand-in for the maker's framework (Quantum.FrameWorkCore.ExceptionEx), which can't be had: an exception
// written as JSON for logs and messages (type, message, message code, stack trace, inner exceptions).
namespace Quantum.FrameWorkCore.ExceptionEx
{
    public static class ExceptionJsonExtensions
    {
        public static string ToJsonString(this global::System.Exception ex)
        {
            return global::Newtonsoft.Json.JsonConvert.SerializeObject(Describe(ex));
        }

        private static object Describe(global::System.Exception ex)
        {
            if (ex == null)
                return null;
            return new
            {
                Type = ex.GetType().FullName,
                ex.Message,
                MessageCode = (ex as BusinessException)?.MesssageCode,
                ex.StackTrace,
                Inner = Describe(ex.InnerException)
            };
        }
    }
}
