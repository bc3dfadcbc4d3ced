namespace SCM.WMS7.Service.Common.StructExtensions
{
    public class IsIn<T>
    {
    }
}
