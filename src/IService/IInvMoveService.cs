using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Enums;
using Quantum.Framework.Common.Core.Validation;
using SCM.WMS7.DataAccess.Sqlmaps;
using SCM.WMS7.DTO.Api;
using Quantum.Framework.WebWork.Communication;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Export;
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
using SCM.WMS7.Service.Export.Model;
using SCM.WMS7.Service.Shipping;
using System.Collections.Generic;
using Quantum.Framework.EFExtend.Common;
using SCM.Contract.WMS7;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx.Common;
using SCM.WMS7.IDataAccess.ISql;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Tso;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Tms;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 移库单服务
    /// </summary>
    public interface IInvMoveService
    {
        /// <summary>
        /// Loads the move order by id; the other operations in this interface act on the order
        /// loaded here, so call this first.
        /// </summary>
        void SetData(string otransferId, int specstatus = 0);

        /// <summary>
        /// Loads from an entity already in hand, which avoids reading it a second time.
        /// </summary>
        void SetData(inv_move order, int specstatus = 0);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 取消分配
        /// </summary>
        /// <param name="transferid"></param>
        /// <param name="processStatus"></param>
        void CancelConfirm();
#endif


        /// <summary>
        /// Guids and line ids select the pick details that CancelAllocate acts on.
        /// </summary>
        void SetAllocatePickDetails(List<string> guids, List<decimal> lineIds);

        void SetAllocatePickDetails(List<inv_move_pick_detail> pickDetails);

        /// <summary>
        /// 取消分配
        /// </summary>
        /// <param name="transferid"></param>
        /// <param name="processStatus"></param>
        void CancelAllocate();

        /// <summary>
        /// Checks that the loaded order is in one of the given statuses before an operation goes
        /// on.
        /// </summary>
        void CheckOrderStatus(params int[] status);


        // 二次开发保留到外部
        #region 下面所有接口无事务
        // 注意：只有当外部初始没有事务时，才调用该方法，并保留入参
        // 如果外部初始没有事务，该方法也没有设置事务时，会创建事务并自动提交事务
        // 如果创建了事务，在事务未执行完成时，那么在同线程中，不要使用ef框架的SaveChange方法

        /// <summary>
        /// 移库单确认
        /// </summary>
        /// <returns></returns>
        List<SyncResult> Confirm();

        /// <summary>
        /// 移库单分配
        /// </summary>
        /// <returns></returns>
        List<SyncResult> Allocate();


        /// <summary>
        /// 手动override前端传入的PickList
        /// </summary>
        /// <param name="pickList"></param>
        /// <param name="shippingId"></param>
        /// <param name="lineId"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        List<SyncResult> ManualAllocate(List<ShippingPickDetailQueryDTO> pickList, string transferid, string lineid);

        /// <summary>
        /// 获取库存
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<ShippingWhDetailQueryDTO> GetInvMoveAllocateInventory(SearchParameters searchParameters);
        /// <summary>
        /// Returns the move details matching the search as edit DTOs.
        /// </summary>
        List<InvMoveDetailEditDTO> GetMoveDetailsDto(SearchParameters searchParam);
        #endregion
        InvMoveEditDTO GetMoveDto(SearchParameters searchParam);

        /// <summary>
        /// 拆分订单
        /// </summary>
        /// <returns></returns>
        InvMoveEditDTO SplitMoveData(bool isSaveNew = false);

        List<inv_move> Search(SearchParameters searchParam);

        // 外发开票 撤销开票
        List<SyncResult> RevokerBillingInvoice(List<string> moveIds);

        /// <summary>
        /// Splits the loaded order's quantities into containers of lpnQty each; for example 100
        /// with lpnQty 30 gives 30, 30, 30 and 10.
        /// </summary>
        void BatchSplitLpn(decimal lpnQty);

        void UpdateInvMoveEdiFlg(List<string> invMoveId);

        /// <summary>
        /// Works out suggested locations for the request under the given options.
        /// </summary>
        SuggectLocResponseDTO CalcSuggestLocIds(SuggestLocRequestDTO request, SuggestLocOptions options);
    }
}
