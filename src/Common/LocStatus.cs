namespace SCM.WMS7.Service.Common
{
    /// <summary>Location and passage statuses (location.STATUS / passage.STATUS, strings): OK is "OK".</summary>
    public static class LocStatus
    {
        public const string OK = "OK";
    }
}
