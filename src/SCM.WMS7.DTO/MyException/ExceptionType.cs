/*
 * Single-value enum; RouterException is 0 and is therefore also the default.
 */
namespace SCM.WMS7.DTO.MyException
{
    public enum ExceptionType
    {
        RouterException,
    }
}
