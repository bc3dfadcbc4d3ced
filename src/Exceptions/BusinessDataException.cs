/*
 * A business exception that also carries an arbitrary payload. GetData casts that payload with as,
 * so it returns null when the payload is null or is not a T.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Model.UtilityModel;

namespace SCM.WMS7.Service.Exceptions
{
    public class BusinessDataException : BusinessException
    {
        private object data;

        public BusinessDataException(string message, object data) : base(message)
        {
            this.data = data;
        }

        public T GetData<T>() where T : class
        {
            return data as T;
        }
    }
}
