namespace SCM.Contract.WMS7.IService.ConvertValue
{
    public class ConvertSysCode
    {
    }
}
