namespace SCM.WMS7.Service.Common.GrayBoxMode.Loc
{
    /// <summary>
    /// 灰箱模式库位
    /// </summary>
    public class GrayBoxModeLoc
    {
        /// <summary>
        /// 系统虚拟库位
        /// </summary>
        public string SYSTEM_VIRTUAL_LOC { get; set; }
        /// <summary>
        /// 物理实际库位
        /// </summary>
        public string PHYSICS_ACTUAL_LOC { get; set; }
    }
}
