namespace SCM.WMS7.DTO.WeChat
{
    public static class OperationCode
    {
    }
}
