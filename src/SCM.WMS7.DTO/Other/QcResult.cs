namespace SCM.WMS7.DTO.Other
{
    /// <summary>
    /// QC results as the code stores them in QC_RESULT_SC and SKU_PROPERTY and compares them: "OK" and
    /// "DAMAGE" (QC_RESULT_SC == "DAMAGE", SKU_PROPERTY = "OK"); Ok is the same "OK".
    /// </summary>
    public static class QcResult
    {
        public const string Damage = "DAMAGE";
        public const string OK = "OK";
        public const string Ok = OK;
    }
}
