namespace SCM.WMS7.Service.VAS
{
    public abstract class BaseVasService
    {
    }
}
