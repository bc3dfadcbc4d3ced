namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 序列号拆分可操作的单位
    /// </summary>
    public static class SerialDetachingUomType
    {
        /// <summary>
        /// 瓶
        /// </summary>
        public static readonly string Bottle = "瓶";

        /// <summary>
        /// 套
        /// </summary>
        public static readonly string Set = "套";

        /// <summary>
        /// 箱
        /// </summary>
        public static readonly string Carton = "箱";

        /// <summary>
        /// 托
        /// </summary>
        public static readonly string Pallet = "托";
    }
}
