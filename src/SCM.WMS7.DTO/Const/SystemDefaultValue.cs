namespace SCM.WMS7.DTO.Const
{
    public static class SystemDefaultValue
    {
        /// <summary>The SKU property a lot gets when none is given (good stock, as the receiving code writes it).</summary>
        public const string LotDefaultSkuProperty = "OK";
    }
}
