namespace SCM.WMS7.Service.Base
{
    public class GetShortAssemblyQualifiedName
    {
    }
}
