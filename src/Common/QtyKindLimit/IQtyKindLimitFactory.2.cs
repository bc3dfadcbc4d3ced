namespace SCM.WMS7.Service.Common.QtyKindLimit
{
    /// <summary>
    /// 数量种类限制工厂
    /// v2.1.3.38
    /// </summary>
    public interface IQtyKindLimitFactory
    {
        /// <summary>
        /// The kind count is an int, while Calc on the result works on decimal quantities.
        /// </summary>
        IQtyKindLimit Create(int kindQty);
    }
}
