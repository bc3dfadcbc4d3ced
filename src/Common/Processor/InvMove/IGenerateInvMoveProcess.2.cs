using System.Collections.Generic;
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service.Common.Processor.InvMove
{
    /// <summary>
    /// 生成invMove数据
    /// </summary>
    public interface IGenerateInvMoveProcess
    {
        /// <summary>
        /// 获取数据
        /// </summary>
        /// <returns></returns>
        List<InvMoveDetailEditDTO> GetProcessData();
    }
}
