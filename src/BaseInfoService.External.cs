namespace SCM.WMS7.Service
{
    partial class BaseInfoService
    {
    }
}
