using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// lpn_detail contract. LpnDetail holds the current record.
    /// </summary>
    public interface ILpnDetailService
    {

        /// <summary>
        /// Current lpn_detail record held by the service.
        /// </summary>
        lpn_detail LpnDetail { get; }

        /// <summary>
        /// 获取lpn_detail
        /// </summary>
        /// <param name="guid">主键</param>
        /// <returns>lpn_detail</returns>
        lpn_detail Get(string guid);

        /// <summary>
        /// 查询lpn_detail
        /// </summary>
        /// <param name="search">查询DTO</param>
        /// <returns>查询结果</returns>
        List<lpn_detail> Search(SearchParameters search);

        /// <summary>
        /// 添加lpn_detail
        /// </summary>
        /// <param name="editDto">lpn_detail</param>
        string Create(LpnDetailEditDTO editDto);

        /// <summary>
        /// 编辑lpn_detail
        /// </summary>
        /// <param name="editDto">lpn_detail</param>
        void Edit(LpnDetailEditDTO editDto);

        /// <summary>
        /// 删除lpn_detail
        /// </summary>
        /// <param name="guid">主键表</param>
        void Delete(string guid);
    }

}
