namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Contract for splitting a receipt detail line.
    /// </summary>
    public interface IReceiptOrderDetailService
    {
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 入库明细拆分
        /// </summary>
        /// <param name="receiptid">入库单号</param>
        /// <param name="lineid">明细lineid</param>
        /// <param name="expectedqtyList">拆分后的预计到货量</param>
        /// <returns></returns>
        public string SplitReceiptDetail(string receiptid, string lineid, decimal[] expectedqtyList);
#endif
    }
}
