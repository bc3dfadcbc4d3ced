/*
 * Validation contract with an untyped object overload and a typed T overload.
 */
namespace SCM.WMS7.Service.Common.Processor
{
    public interface IValidation
    {
        void Valid(object data);
    }

    public interface IValidation<T>: IValidation
    {
        void Valid(T data);
    }
}
