namespace SCM.WMS7.DTO.Transform.Sku
{
    public static class TaskWork
    {
        /// <summary>The lock that makes WCS confirmations run one at a time in this process.</summary>
        public static readonly object WCSConfirmLock = new object();
    }
}
