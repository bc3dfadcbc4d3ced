namespace SCM.WMS7.DTO.Enum
{
    /// <summary>Statuses of master data rows (location.STATUS and similar strings): OK is "OK".</summary>
    public static class EntityStatus
    {
        public const string OK = "OK";
    }
}
