namespace SCM.WMS7.Service.ThreeCarrierInterface.TS
{
    /// <summary>
    /// TS 生成器
    /// </summary>
    public interface ITSGenerator
    {
        /// <summary>
        /// Returns the timestamp as a string in the format chosen by TSType.
        /// </summary>
        string Generate();
    }
}
