namespace SCM.WMS7.Service.VAS
{
    /// <summary>The fields a VAS order check verifies, by column name.</summary>
    public static class VerifyFields
    {
        public const string ASSEMBLY_STATUS = "ASSEMBLY_STATUS";
    }
}
