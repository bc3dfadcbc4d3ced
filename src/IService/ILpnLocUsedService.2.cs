using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Collections.Generic;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// LPN库位占用
    /// </summary>
    public interface ILpnLocUsedService
    {
        /// <summary>
        /// 查询LPN库位占用信息
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<lpn_loc_used> Search(SearchParameters searchParameters);

        /// <summary>
        /// 根据标识号获取LPN库位占用
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        lpn_loc_used Get(string guid);

        /// <summary>
        /// 新增LPN库位占用
        /// </summary>
        /// <param name="rule"></param>
        void Create(LpnLocUsedEditDTO rule);


        /// <summary>
        /// 修改LPN库位占用
        /// </summary>
        /// <param name="rule"></param>
        void Edit(LpnLocUsedEditDTO rule);

        /// <summary>
        /// 删除LPN库位占用
        /// </summary>
        /// <param name="guid"></param>
        void Delete(string guid);

    }
}
