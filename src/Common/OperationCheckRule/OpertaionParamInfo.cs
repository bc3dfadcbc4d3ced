namespace SCM.WMS7.Service.Common.OperationCheckRule
{
    public class OpertaionParamInfo
    {
    }
}
