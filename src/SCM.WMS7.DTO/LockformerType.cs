namespace SCM.WMS7.DTO
{
    /// <summary>
    /// Codes stored as text; the code uses the members as string constants.
    /// </summary>
    public static class LockformerType
    {
        public const string Shipping = "Shipping";
    }
}
