namespace SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encrypt
{
    /// <summary>
    /// Md5 加密类型
    /// </summary>
    public enum EncryptType
    {
        /// <summary>
        /// Md5
        /// </summary>
        MD5
    }
}
