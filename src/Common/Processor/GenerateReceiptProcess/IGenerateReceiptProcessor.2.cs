using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service.Common.Processor.GenerateReceiptProcess
{
    /// <summary>
    /// Receipt数据生成器
    /// </summary>
    public interface IGenerateReceiptProcessor
    {
        /// <summary>
        /// 获取处理后的数据
        /// </summary>
        /// <returns></returns>
        ReceiptEditDTO GetProcessData();
    }
}
