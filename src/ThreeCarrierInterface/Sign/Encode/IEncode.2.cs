namespace SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encode
{
    /// <summary>
    /// 值编码
    /// </summary>
    public interface IEncode
    {
        /// <summary>
        /// 编码
        /// </summary>
        string Encode(byte[] bytes);
    }
}
