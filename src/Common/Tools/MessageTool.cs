namespace SCM.WMS7.Service.Common.Tools
{
    public class MessageTool
    {
    }
}
