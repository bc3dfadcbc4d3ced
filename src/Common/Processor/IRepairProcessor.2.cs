namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// 修复处理器
    /// </summary>
    public interface IRepairProcessor
    {
        /// <summary>
        /// 用于修复指定id的数据
        /// </summary>
        /// <param name="id"></param>
        void Repair(string id);
    }
}
