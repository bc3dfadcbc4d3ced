namespace SCM.WMS7.Service.Common.Other
{
    public class VasOrderDetailArgs
    {
    }
}
