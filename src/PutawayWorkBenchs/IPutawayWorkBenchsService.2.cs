using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.PutawayWorkBenchs
{
    /// <summary>
    /// 间架位处理服务
    /// </summary>
    public interface IPutawayWorkBenchsService
    {
        /// <summary>
        /// 获取空货位组集合
        /// </summary>
        /// <param name="qty">空货位个数</param>
        List<string> GetEmptyLocGroups(string type, int qty);

        /// <summary>
        /// 打上间架位记录
        /// </summary>
        void MarkLocGroup(List<string> locGroups, string workbench, UDFSettingDTO udf);
    }
}
