namespace SCM.WMS7.Service.Common.Tools
{
    public enum StandardPreEventCode
    {
        OUT_PRE_CONTAINER_REVIEW_CHECK,
    }
}
