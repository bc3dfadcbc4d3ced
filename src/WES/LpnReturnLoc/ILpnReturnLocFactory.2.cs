namespace SCM.WMS7.Service.WES.LpnReturnLoc
{
    /// <summary>
    /// The handler is chosen from a type given as a string, not the enum.
    /// </summary>
    public interface ILpnReturnLocFactory
    {
        /// <summary>
        /// 创建返回楼层的处理器
        /// </summary>
        /// <param name="lpnId"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        ILpnReturnLoc Create(string lpnId, string type);
    }
}
