namespace SCM.WMS7.DTO.Enum
{
    /// <summary>Order types of a manufacture requirement (MANUFACTURE_REQUIRED_TYPE_SC, a string code): each value is its name.</summary>
    public static class ManufactureRequiredOrderType
    {
        public const string Outbound = "Outbound";
    }
}
