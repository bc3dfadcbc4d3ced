namespace SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encode
{
    /// <summary>
    /// 编码方式
    /// </summary>
    public enum EncodeType
    {
        /// <summary>
        /// Hex is the only encoding; HexType picks letter case and width.
        /// </summary>
        Hex
    }

    /// <summary>
    /// Hex类型
    /// </summary>
    public enum HexType
    {
        /// <summary>
        /// Names mirror .NET format strings: lowercase x, uppercase X.
        /// </summary>
        x,
        //格式2位
        x2,
        X,
        //格式2位
        X2,
    }
}
