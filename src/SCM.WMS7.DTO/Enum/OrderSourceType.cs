namespace SCM.WMS7.DTO.Enum
{
    /// <summary>Order source codes passed as strings (its one use is the ischeckinv argument of ExecuteSpInventory): NEW_ORDER is its name.</summary>
    public static class OrderSourceType
    {
        public const string NEW_ORDER = "NEW_ORDER";
    }
}
