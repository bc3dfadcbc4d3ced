/*
 * Moves quantities through the value-added-service pick and finish steps: confirming a pick shifts
 * an amount on a pick row from allocated to picked, cancelling shifts it back, and confirming
 * finish shifts picked to vased and creates a new vas_finish_detail row. Each method loads the
 * order line by VAS_ORDER_ID and LINE_ID and then its order. It rejects closed orders and lines
 * already in Vas status, then adjusts the counters on the line and the pick row and recomputes the
 * line status through GetVasOrderDetailStatus. It then writes the line through an IOutboundSql
 * resolved by the warehouse's WH_DATABASE_TYPE, which must report exactly one affected row. Only
 * after that does InvTransRecord record the inventory transactions and run the inventory
 * procedure.
 */
using System;
using System.Data;
using System.Linq;
using Dapper;
using SCM.Contract.Common;
using Quantum.Framework;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Cache;
using SCM.Contract.Common;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Other;
using System.Transactions;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Query;
using System.Linq.Expressions;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.DTO.Enum;
using Panda.DynamicWebApi.Attributes;
using SCM.WMS7.DTO.Criteria;
using SCM.WMS7.Contract;
using Newtonsoft.Json;
using System.Reflection;
using Quantum.FrameWorkCore.BackgroundTasks;
using Microsoft.AspNetCore.Http;
using SCM.Contract.Common;
using Quantum.TMS.Model.Models;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.VAS;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 增值業務
    /// </summary>
    public partial class VasOrderService : BaseVasService, IVasOrderService
    {


        /// <summary>
        /// 增值確認入庫
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="_unitOfWork"></param>
        /// <param name="item"></param>
        /// <param name="userID"></param>
        public void ExecuteVasPickConfirm(IWmsWorkContext unity, UnitOfWork<Model.Models.scmwmsContext> _unitOfWork, Model.Models.vas_pick_detail item, string userID, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null)
        {
            // Confirms a pick for one pick row. item supplies the keys and the amount to move,
            // while the stored pick row is reloaded by VAS_PICK_GUID and changed. When wh is given
            // it selects the database type; otherwise the type comes from the session warehouse.
            var repoVasOrder = unity.Resolve<CrudRepository<Model.Models.vas_order>>();
            var repoVasOrderDetails = unity.Resolve<CrudRepository<Model.Models.vas_order_detail>>();
            var repoVasPicks = unity.Resolve<CrudRepository<Model.Models.vas_pick_detail>>();
            var repoWMS = unity.Resolve<WMSCrudRepository>();
            var invCommonMethod = unity.Resolve<InvCommonMethod>();
            var invTransReocrd = unity.Resolve<InvTransRecord>();
            vas_order_detail d;
            vas_order vasOrder;
            decimal qty;
            vas_pick_detail p;
            IOutboundSql iOutbound;

            d = repoVasOrderDetails.GetByID(new object[]{ item.VAS_ORDER_ID, item.LINE_ID });
            vasOrder = repoVasOrder.GetByID(new object[]{ d.VAS_ORDER_ID });
            if (vasOrder == null)
            {
                throw new BusinessException(C.R("VAS_000336"));
            }

            if (vasOrder.VAS_STATUS_SC == DTO.Enum.VasStatus.Closed)
            {
                throw new BusinessException(C.R("VAS_000341"));
            }

            // Both the line's outstanding allocation and the requested amount must be non-zero. A
            // null ALLOCATED_QTY passes this test because a lifted comparison with null is false,
            // and .Value below would then throw InvalidOperationException.
            if (d.VAS_ALLOCATED_QTY == 0 || item.ALLOCATED_QTY == 0)
            {
                throw new BusinessException(C.R("VAS_000342"));
            }

            // A line already in Vas status takes no more picks.
            if (d.VAS_STATUS_SC == DTO.Enum.VasStatus.Vas)
            {
                throw new BusinessException(C.R("VAS_000343"));
            }

            // CheckCanPick runs before any counter is changed, so a rejection there leaves d and p
            // untouched.
            CheckCanPick(item);

            qty = 0;
            p = repoVasPicks.GetByID(new object[]{ item.VAS_PICK_GUID });
            // The same amount moves from allocated to picked on both the line and the pick row.
            // For example, a line with allocated 10 and picked 0, given ALLOCATED_QTY 4, ends with
            // allocated 6 and picked 4.
            d.VAS_ALLOCATED_QTY = d.VAS_ALLOCATED_QTY - item.ALLOCATED_QTY;
            d.VAS_PICKED_QTY = d.VAS_PICKED_QTY + item.ALLOCATED_QTY;
            qty = item.ALLOCATED_QTY.Value;

            p.ALLOCATED_QTY = p.ALLOCATED_QTY - item.ALLOCATED_QTY;
            p.PICKED_QTY = p.PICKED_QTY + item.ALLOCATED_QTY;
            // The pick row becomes Picked whatever allocation it still holds after the
            // subtraction.
            p.VAS_STATUS_SC = DTO.Enum.VasStatus.Picked;
            // The pick row is saved through the WMS repository here; the line d is written by the
            // IOutboundSql call below.
            repoWMS.Update<vas_pick_detail>(p);

            // Status is recomputed after the counters change, so it reflects the new allocated and
            // picked amounts.
            d.VAS_STATUS_SC = GetVasOrderDetailStatus(item.VAS_ORDER_ID, item.LINE_ID.ToString(), unity, d);

            iOutbound = null;
            // The SQL implementation is resolved by the upper-cased WH_DATABASE_TYPE. That value
            // is taken from wh when passed, or else from the session warehouse after
            // CacheManager.GetCache().
            if (wh == null)
            {
                CacheManager.GetCache();
                var whInfo = CommonHelper.GetWarehouseFromSession();
                iOutbound = unity.Resolve<IOutboundSql>(whInfo.WH_DATABASE_TYPE.ToUpper());
            }
            else
            {
                iOutbound = unity.Resolve<IOutboundSql>(wh.WH_DATABASE_TYPE.ToUpper());
            }

            // qty carries the moved amount into the SQL update. Any result other than
            // Constants.NumberOne aborts with an exception before inventory is touched.
            if (iOutbound.VasPickUpdateVasOrderDetail(d, qty) != Constants.NumberOne)
            {
                throw new BusinessException(C.R("VAS_000302"));
            }

            //庫存處理
            invTransReocrd.SaveVasPickInvTrans(unity, _unitOfWork, p, CommonMethod.GetDecValue(item.ALLOCATED_QTY));
            //VAS庫存扣除
            invTransReocrd.ExecuteSpInventory(_unitOfWork, p, "vas_pick_detail", "Y", 
                DTO.Enum.InvOperationType.Pick, CommonMethod.GetDecValue(item.ALLOCATED_QTY));
        }

        /// <summary>
        /// 取消增值確認入庫
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="_unitOfWork"></param>
        /// <param name="item"></param>
        public void ExecuteVasCancelPickConfirm(IWmsWorkContext unity, UnitOfWork<Model.Models.scmwmsContext> _unitOfWork, Model.Models.vas_pick_detail item, string userID, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null)
        {
            // Reverses a confirmed pick. The PICKED_QTY sent in item moves back from picked to
            // allocated on both the line and the stored pick row, and the row returns to New
            // status.
            var repoVasOrder = unity.Resolve<CrudRepository<Model.Models.vas_order>>();
            var repoVasOrderDetails = unity.Resolve<CrudRepository<Model.Models.vas_order_detail>>();
            var repoVasPicks = unity.Resolve<CrudRepository<Model.Models.vas_pick_detail>>();
            var invCommonMethod = unity.Resolve<InvCommonMethod>();
            var invTransReocrd = unity.Resolve<InvTransRecord>();
            vas_order_detail d;
            vas_order vasOrder;
            decimal qty;
            vas_pick_detail p;
            IOutboundSql iOutbound;

            d = repoVasOrderDetails.GetByID(new object[]{ item.VAS_ORDER_ID, item.LINE_ID });
            vasOrder = repoVasOrder.GetByID(new object[]{ d.VAS_ORDER_ID });
            if (vasOrder == null)
            {
                throw new BusinessException(C.R("VAS_000336"));
            }

            if (vasOrder.VAS_STATUS_SC == DTO.Enum.VasStatus.Closed)
            {
                throw new BusinessException(C.R("VAS_000344"));
            }

            // Cancelling needs the sent row to be in Picked status with a non-zero picked amount;
            // the message is formatted with the line's LINE_ID and SKU_NAME. Status and quantity
            // are read from item, not from the stored row loaded below.
            if (item.PICKED_QTY == 0 || item.VAS_STATUS_SC != DTO.Enum.VasStatus.Picked)
            {
                throw new BusinessException(string.Format(C.R("VAS_000345"), d.LINE_ID, d.SKU_NAME));
            }

            // Lines already in Vas status cannot be cancelled.
            if (d.VAS_STATUS_SC == DTO.Enum.VasStatus.Vas)
            {
                throw new BusinessException(C.R("VAS_000346"));
            }

            qty = 0;
            p = repoVasPicks.GetByID(new object[]{ item.VAS_PICK_GUID });
            // This mirrors the pick step. A line with allocated 6 and picked 4, given PICKED_QTY
            // 4, ends with allocated 10 and picked 0, and the pick row changes the same way.
            d.VAS_ALLOCATED_QTY = d.VAS_ALLOCATED_QTY + item.PICKED_QTY;
            d.VAS_PICKED_QTY = d.VAS_PICKED_QTY - item.PICKED_QTY;
            qty = item.PICKED_QTY.Value;

            p.ALLOCATED_QTY = p.ALLOCATED_QTY + item.PICKED_QTY;
            p.PICKED_QTY = p.PICKED_QTY - item.PICKED_QTY;
            p.VAS_STATUS_SC = DTO.Enum.VasStatus.New;
            // Here the pick row is saved through its own CRUD repository rather than the WMS
            // repository used in the pick path.
            repoVasPicks.Update(p);

            d.VAS_STATUS_SC = GetVasOrderDetailStatus(item.VAS_ORDER_ID, item.LINE_ID.ToString(), unity, d);

            iOutbound = null;
            if (wh == null)
            {
                CacheManager.GetCache();
                var whInfo = CommonHelper.GetWarehouseFromSession();
                iOutbound = unity.Resolve<IOutboundSql>(whInfo.WH_DATABASE_TYPE.ToUpper());
            }
            else
            {
                iOutbound = unity.Resolve<IOutboundSql>(wh.WH_DATABASE_TYPE.ToUpper());
            }
            
            // Again exactly one affected row is required, otherwise the cancel fails before
            // inventory is reversed.
            if (iOutbound.VasCancelPickUpdateVasOrderDetail(d, qty) != Constants.NumberOne)
            {
                throw new BusinessException(C.R("VAS_000347"));
            }

            //庫存處理
            invTransReocrd.SaveCancelVasPickInvTrans(unity, _unitOfWork, p, CommonMethod.GetDecValue(item.PICKED_QTY));
            //VAS庫存扣除
            invTransReocrd.ExecuteSpInventory(_unitOfWork, p, "vas_pick_detail", "Y",
                DTO.Enum.InvOperationType.Pick, CommonMethod.GetDecReduce(0, item.PICKED_QTY));
        }

        /// <summary>
        /// 確認VAS完成
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="_unitOfWork"></param>
        /// <param name="item"></param>
        /// <returns></returns>
        public vas_finish_detail ExecuteVasFinishConfirm(IWmsWorkContext unity, UnitOfWork<Model.Models.scmwmsContext> _unitOfWork, vas_pick_detail item, string userID)
        {
            // Completes the value-added work for the picked amount of one pick row. That amount
            // leaves picked and joins VASED_QTY. A new vas_finish_detail is then built, given lot
            // attributes, a lot and a key lot, inserted and returned, with the order's putaway
            // location as its destination.
            var repoInvLot = unity.Resolve<CrudRepository<Model.Models.inv_lot>>();
            var repoLotAttribute = unity.Resolve<CrudRepository<Model.Models.lot_attribute>>();
            var repoVasOrder = unity.Resolve<CrudRepository<Model.Models.vas_order>>();
            var repoVasOrderDetails = unity.Resolve<CrudRepository<Model.Models.vas_order_detail>>();
            var repoVasPicks = unity.Resolve<CrudRepository<Model.Models.vas_pick_detail>>();
            var repoVasFinishs = unity.Resolve<CrudRepository<Model.Models.vas_finish_detail>>();
            var repoVasClassTypes = unity.Resolve<CrudRepository<Model.Models.vas_class_type>>();
            var repoLocs = unity.Resolve<CrudRepository<Model.Models.location>>();
            var invCommonMethod = unity.Resolve<InvCommonMethod>();
            var invTransReocrd = unity.Resolve<InvTransRecord>();
            vas_order_detail d;
            d = repoVasOrderDetails.GetByID(new object[]{ item.VAS_ORDER_ID, item.LINE_ID });
            decimal qty;
            qty = 0;
            vas_order vasOrder;
            vasOrder = repoVasOrder.GetByID(new object[]{ d.VAS_ORDER_ID });
            if (vasOrder == null)
            {
                throw new BusinessException(C.R("VAS_000348"));
            }

            if (vasOrder.VAS_STATUS_SC == DTO.Enum.VasStatus.Closed)
            {
                throw new BusinessException(C.R("VAS_000349"));
            }

            // Only the line's picked total is checked for zero; the amount actually moved is
            // item.PICKED_QTY.
            if (d.VAS_PICKED_QTY == 0)
            {
                throw new BusinessException(C.R("VAS_000350"));
            }

            if (d.VAS_STATUS_SC == DTO.Enum.VasStatus.Vas)
            {
                throw new BusinessException(C.R("VAS_000351"));
            }

            vas_pick_detail p;
            p = repoVasPicks.GetByID(new object[]{ item.VAS_PICK_GUID });
            qty = item.PICKED_QTY.Value;

            // Example: a pick row with picked 4 and allocated 2, given PICKED_QTY 4, ends with
            // picked 0 and vased 4, and becomes PartVas because allocation is still above zero. It
            // becomes Vas only when neither picked nor allocated stays above zero.
            d.VAS_PICKED_QTY = d.VAS_PICKED_QTY - item.PICKED_QTY;
            d.VASED_QTY = d.VASED_QTY + item.PICKED_QTY;
            p.PICKED_QTY = p.PICKED_QTY - item.PICKED_QTY;
            p.VASED_QTY = p.VASED_QTY + item.PICKED_QTY;
            if (p.PICKED_QTY > 0 || p.ALLOCATED_QTY > 0)
            {
                p.VAS_STATUS_SC = DTO.Enum.VasStatus.PartVas;
            }
            else
            {
                p.VAS_STATUS_SC = DTO.Enum.VasStatus.Vas;
            }

            repoVasPicks.Update(p);
            // The putaway location is the order's VAS_PUTAWAY_LOC and must exist with a non-empty
            // LOC.
            var putawayLoc = repoLocs.GetByID(new object[] { vasOrder.VAS_PUTAWAY_LOC });

            if (putawayLoc == null || string.IsNullOrEmpty(putawayLoc.LOC))
            {
                throw new BusinessException(C.R("VAS_000352"));
            }

            // The location is then validated for the VASFinish operation on a VAS order, with the
            // order's TOTAL_VAS_QTY as the quantity.
            unity.Resolve<ILocationService>().LocValidateCheck(vasOrder.VAS_PUTAWAY_LOC, DTO.Enum.LocStrategyOperationType.VASFinish,
                DTO.Enum.LocStrategyBusinessType.VASOrder, new LocStrategyData { Qty = vasOrder.TOTAL_VAS_QTY });

            // 取前一站Pick入庫的數據
            var vasFinishDetail = item.MapData<vas_pick_detail, vas_finish_detail>(new vas_finish_detail());

            // Several fields copied from item are overridden. The row gets a fresh GUID in
            // 32-hex-digit "N" format, putaway status New and the moved amount as VASED_QTY. The
            // pick row's destination LOC, LPN and case become its source, and the LPN and case
            // also serve as its destination.
            vasFinishDetail.VAS_FINISH_GUID = Guid.NewGuid().ToString("N");
            vasFinishDetail.PT_STATUS_SC = DTO.Enum.PutawayStatus.New;
            vasFinishDetail.VASED_QTY = item.PICKED_QTY;
            vasFinishDetail.LOC = p.TO_LOC;
            vasFinishDetail.CASE_ID = p.TO_CASE_ID;
            vasFinishDetail.LPN_ID = p.TO_LPN_ID;

            vasFinishDetail.TO_LOC = vasOrder.VAS_PUTAWAY_LOC; // 增值上架庫位取文件中的上架庫位而不是欄位中的庫位
            vasFinishDetail.TO_LPN_ID = p.TO_LPN_ID;
            vasFinishDetail.TO_CASE_ID = p.TO_CASE_ID;

            // The lot template is keyed by SKU_OWNER_ID when set, falling back to OWNER_ID. An
            // empty template aborts the finish, and the message is formatted with OWNER_ID.
            var ownerId = string.IsNullOrEmpty(item.SKU_OWNER_ID) ? item.OWNER_ID : item.SKU_OWNER_ID;
            var lotTemplateDetail = GetLotTemplateDetail(ownerId, item.SKU_ID, unity);
            if (lotTemplateDetail == null || lotTemplateDetail.Count <= 0)
            {
                throw new BusinessException(string.Format(C.R("VAS_000353"), item.OWNER_ID, item.SKU_ID));
            }

            // Only template entries whose LOT_ATTR_TYPE is "40" or "50" take part in the attribute
            // mapping below.
            var lotTemps = lotTemplateDetail.Where(p => p.LOT_ATTR_TYPE.IsIn("40", "50")).ToList();
            // The order's class-type rows supply the target attribute values, and at least one
            // must exist.
            var vasClassTypeDetails = repoVasClassTypes.GetByQuery(p => p.VAS_ORDER_ID == item.VAS_ORDER_ID);

            if (vasClassTypeDetails == null || vasClassTypeDetails.Count <= 0)
            {
                throw new BusinessException(C.R("VAS_000354"));
            }
            else
            {
                // Each vas_finish_detail property whose name matches a LOT_ATTR_FIELD in those
                // entries gets TO_LOT_ATTRIBUTE from the class-type row whose GROUP_ID equals the
                // entry's LOT_ATTR_VALUE. For example, an entry with field LOT_ATTR05 and value G1
                // takes the value from the row with GROUP_ID G1. Properties without a matching
                // entry or row keep the copied value.
                PropertyInfo[] details = typeof(vas_finish_detail).GetProperties();

                for (int i = 0; i < details.Length; i++)
                {
                    PropertyInfo prop = details[i];

                    var lotTemp = lotTemps.FirstOrDefault(f => f.LOT_ATTR_FIELD == prop.Name);
                    if (lotTemp != null)
                    {
                        var vasClassTypeDetail = vasClassTypeDetails.FirstOrDefault(p => p.GROUP_ID == lotTemp.LOT_ATTR_VALUE);
                        if (vasClassTypeDetail != null)
                        {
                            prop.SetValue(vasFinishDetail, vasClassTypeDetail.TO_LOT_ATTRIBUTE);
                        }
                    }
                }

                #region 虛擬碼

                // This runs after the attribute mapping, so it overrides LOT_ATTR01. Types are
                // matched against the comma-separated VAS_CLASS_TYPE of _vasOrder, and the
                // assembly type is checked only when the disassembly type does not match.
                if (!string.IsNullOrEmpty(VituralDisassemblyVasType) &&
                    VituralDisassemblyVasType.IsIn(_vasOrder.VAS_CLASS_TYPE.Split(',')))
                {
                    // 虛擬碼不移轉
                    vasFinishDetail.LOT_ATTR01 = null;
                }
                else if (!string.IsNullOrEmpty(VituralAssemblyVasType) &&
                         VituralAssemblyVasType.IsIn(_vasOrder.VAS_CLASS_TYPE.Split(',')))
                {
                    vasFinishDetail.LOT_ATTR01 = vasOrder.VAS_UDF2; //虛擬碼 移轉
                }

                #endregion

                // Lot and key lot are derived from the finished attributes, so they must come
                // after every attribute assignment; if either is empty the finish aborts.
                var lotRess = CommonMethod.GetCheckLotAndKeyLot(vasFinishDetail, TransType.VAS, "");
                vasFinishDetail.TO_LOT = lotRess.LOT;
                vasFinishDetail.TO_KEY_LOT = lotRess.KEY_LOT;
                if (string.IsNullOrEmpty(vasFinishDetail.TO_LOT) || string.IsNullOrEmpty(vasFinishDetail.TO_KEY_LOT))
                {
                    throw new BusinessException(C.R("VAS_000355"));
                }

                // The row is normalised and auto-filled before it is inserted.
                vasFinishDetail.ConvertNULL();
                AutoFillModelData(vasFinishDetail);
                repoVasFinishs.Insert(vasFinishDetail);
                // Status is recomputed after the finish row is inserted. The line is then written
                // through the session warehouse's IOutboundSql, which must report one row, because
                // this method takes no wh parameter.
                d.VAS_STATUS_SC = GetVasOrderDetailStatus(item.VAS_ORDER_ID, item.LINE_ID.ToString(), unity, d);
                CacheManager.GetCache();
                var whInfo = CommonHelper.GetWarehouseFromSession();
                var iOutbound = unity.Resolve<IOutboundSql>(whInfo.WH_DATABASE_TYPE.ToUpper());
                if (iOutbound.VasFinishConfirmUpdateVasOrderDetail(d, qty) != Constants.NumberOne)
                {
                    throw new BusinessException(C.R("VAS_000356"));
                }

                //庫存處理
                invTransReocrd.SaveVasFinishConfirmInvTrans(unity, _unitOfWork, vasFinishDetail, lotRess, Decimal.Zero);
                //VAS庫存扣除
                invTransReocrd.ExecuteSpInventory(_unitOfWork, vasFinishDetail,
                    "vas_finish_detail", "Y",
                    DTO.Enum.InvOperationType.TransferPickConfirm,
                    CommonMethod.GetDecValue(vasFinishDetail.VASED_QTY));
                // Returns the inserted finish row, with its TO_LOT and TO_KEY_LOT, to the caller.
                return vasFinishDetail;
            }
        }
    }
}
