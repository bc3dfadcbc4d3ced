using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Enums;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.Framework.Common.Core.Validation;
using SCM.WMS7.DTO.Api;
using Quantum.Framework.WebWork.Communication;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.WebWork;
using SCM.WMS7.IDataAccess;
using SCM.WMS7.Model.Enums;
using SCM.WMS7.Model.Models;
using SCM.WMS7.RecombinedService;
using SCM.WMS7.Service.Asn;
using SCM.WMS7.Service.BaseInforService;
using SCM.WMS7.Service.Common;
using System.Collections.Generic;
using Quantum.Framework.EFExtend.Common;
using SCM.Contract.WMS7;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx.Common;
using SCM.WMS7.IDataAccess.ISql;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Imports;
using SCM.WMS7.Service.Exports;
using SCM.WMS7.Service.Tso;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Holds inventory by reason; SetIdentity and SetOwnerSku must run before
    /// GetNeedHoldInvsByReason, because that lookup reads the state they set.
    /// </summary>
    public interface IInvHoldService
    {
        /// <summary>
        /// 设置hold原因
        /// </summary>
        void SetIdentity(string identity);

        /// <summary>
        /// 设置货主和sku
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        void SetOwnerSku(string ownerId, string skuId);

        /// <summary>
        /// 获取需要hold的库存
        /// 设置hold原因，货勿和sku 后使用
        /// </summary>
        /// <param name="reason"></param>
        /// <returns></returns>
        List<vinventory> GetNeedHoldInvsByReason(string reason);

        /// <summary>
        /// 查询库存hold
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<v_inv_hold> Search(SearchParameters seachParameters);

        /// <summary>
        /// 保存holdDetail
        /// </summary>
        /// <param name="invHoldDetailDto"></param>
        /// <param name="isAutoCommit"></param>
        void SaveInvHoldDetail(InvHoldDetailEditDTO invHoldDetailDto, bool isAutoCommit = true);

        /// <summary>
        /// hold库存
        /// </summary>
        /// <param name="processData"></param>
        /// <param name="isAutoCommit"></param>
        /// <returns></returns>
        void Hold(List<InvHoldEditDTO> processData);

        /// <summary>
        /// 生成需要HOLD库存的数据
        /// </summary>
        /// <param name="reason"></param>
        /// <param name="filter"></param>
        /// <param name="isOnlyLotFilter"></param>
        /// <param name="isInvQty"></param>
        /// <param name="reasonDesc"></param>
        /// <returns></returns>
        List<InvHoldEditDTO> GenerateProcessData(string reason, QueryModel filter, bool isOnlyLotFilter = false, bool isInvQty = false, string reasonDesc = null);
    }
}
