namespace SCM.WMS7.DTO.Infrastructure
{
    /// <summary>
    /// Holds the dictionary key ORDER_CATEGORY as a string constant.
    /// </summary>
    public static class Dictionaries
    {
        public const string ORDER_CATEGORY = "ORDER_CATEGORY";
    }
}
