namespace SCM.WMS7.Service.WES.LpnReturnLoc
{
    /// <summary>
    /// Settings that control how a pallet is returned to storage.
    /// </summary>
    public class LpnReturnLocOptions
    {
        /// <summary>
        /// 传送带
        /// </summary>
        public decimal? Passage { get; set; }

        /// <summary>
        /// 允许使用其他传送带
        /// </summary>
        public bool IsAllowOtherPassage { get; set; }

        /// <summary>
        /// 返回原始货位
        /// </summary>
        public bool IsReturnOrginalLoc { get; set; }

        public string PutawayPortLoc { get; set; }
    }
}
