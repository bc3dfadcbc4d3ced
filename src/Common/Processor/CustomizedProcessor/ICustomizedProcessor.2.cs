/*
 * Carries the settable customized options that a customized flow processor uses.
 */
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.Common.Processor.CustomizedProcessor
{
    /// <summary>
    /// 客户化处理各流程处理器
    /// </summary>
    public interface ICustomizedProcessor
    {
        CustomizedOptional Customized { get; set; }
    }
}
