using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Holding is two steps. GenerateProcessData builds a List&lt;InvHoldEditDTO&gt;, and Hold
    /// takes exactly that type, so its result can be reviewed or filtered before Hold is called.
    /// SetIdentity and SetOwnerSku return nothing and only store values on the instance.
    /// SaveInvHoldDetail's isAutoCommit defaults to true.
    /// </summary>
    public interface IInvHoldService
    {

        /// <summary>
        /// 设置
        /// </summary>
        /// <param name="identity"></param>
        void SetIdentity(string identity);

        /// <summary>
        /// 设置
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        void SetOwnerSku(string ownerId, string skuId);
        /// <summary>
        /// 根据冻结原因查询需要冻结的库存
        /// </summary>
        /// <param name="reason"></param>
        /// <returns></returns>
        List<vinventory> GetNeedHoldInvsByReason(string reason);

        /// <summary>
        /// 根据条件查询冻结库存信息
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<v_inv_hold> Search(SearchParameters seachParameters);

        /// <summary>
        /// 保存批次冻结解冻
        /// </summary>
        /// <param name="invHoldDetailDto"></param>
        /// <param name="isAutoCommit"></param>
        void SaveInvHoldDetail(InvHoldDetailEditDTO invHoldDetailDto, bool isAutoCommit = true);

        /// <summary>
        /// 批量冻结解冻
        /// </summary>
        /// <param name="processData"></param>
        void Hold(List<InvHoldEditDTO> processData);

        /// <summary>
        /// 根据查询条件生成处理数据
        /// </summary>
        /// <param name="reason">冻结原因</param>
        /// <param name="filter">查询过滤对象</param>
        /// <param name="isOnlyLotFilter">仅使用批属性过滤冻结库存</param>
        /// <param name="isInvQty">是否按库存量处理</param>
        /// <param name="reasonDesc">冻结原因描述（当该参数有值时替代原来的冻结原因描述）</param>
        /// <returns></returns>
        List<InvHoldEditDTO> GenerateProcessData(string reason, QueryModel filter, bool isOnlyLotFilter = false, bool isInvQty = false, string reasonDesc = null);
    }
}
