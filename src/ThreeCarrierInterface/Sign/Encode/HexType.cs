namespace SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encode
{
    /// <summary>
    /// The names match the .NET hex format strings. For example, byte 10 gives "a" with x, "0a"
    /// with x2 and "0A" with X2.
    /// </summary>
    public enum HexType
    {
        /// <summary>
        ///  x 表示用小写的16进制显示
        /// </summary>
        x,

        /// <summary>
        /// x2 表示16进制格式中的值不足2位前补0
        /// </summary>
        x2,

        /// <summary>
        /// X表示用大写的16进制显示
        /// </summary>
        X,

        /// <summary>
        /// X2 表示16进制格式中的值不足2位前补0
        /// </summary>
        X2
    }
}
