/*
 * Adds serial-level lines to one inventory move order that is still New, after checking that its
 * target locations exist and that the owner's serial rules are met. Serials that share SKU,
 * source, lot, case, LPN and target are grouped into one detail line each. Each line gets SKU,
 * pack and unit data and weights, and is validated. The new detail and serial rows are inserted in
 * one transaction, and the batch's totals are added to the order header. When allocation is "Y",
 * DetailAllocate runs for each new line and the method returns one SyncResult per line.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common;
using SCM.RoleManage.DTO;
using SCM.ReceiveManagement.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {

        /// <summary>
        /// 保存移库信息
        /// </summary>
        /// <param name="invMoveSerialDetailList">序列号</param>
        /// <param name="allocation">是否即时满足</param>
        /// <param name="wh">wh</param>
        /// <returns>结果</returns>
        public List<SyncResult> SaveInvMoveInfo(List<InvMoveSerialDetailEditDTO> invMoveSerialDetailList, string allocation = "N", WHConfigQueryDTO wh = null)
        {
            // wh is passed by ref here, and the same wh is handed on to DetailAllocate at the end.
            var unity = UnityTool.GetUnityContainer(ref wh);
            var cache = CacheManager.GetCache();
            var warehouse = CommonHelper.GetWarehouseFromSession();
            var repository = unity.Resolve<CrudRepositoryBase>();
            var skulist = new List<sku>();
            var packlist = new List<pack_detail>();
            // idx is the next LINE_ID to hand out. It stays 1 when the order has no detail rows
            // yet.
            int idx = 1;
            string ownerid = "";
            string moveid = "";
            inv_move modelmove = null;

            // The list must not be empty, because the move order is taken from its first element.
            if (invMoveSerialDetailList.Count == 0)
            {
                throw new BusinessException(C.R("InvInfoService_000381"));
            }

            // Only the first element's MOVE_ID is read and checked. The whole batch is saved under
            // this order.
            moveid = invMoveSerialDetailList[0].MOVE_ID;
            //校验移库单号是否存在
            modelmove = repository.GetByID<inv_move>(moveid);
            if (modelmove == null)
            {
                throw new BusinessException(moveid + "," + C.R("VAS_000348"));
            }

            #region 是否可以操作
            // Only an order in the New status can take new lines. Any other status throws before
            // anything is written.
            switch (modelmove.MOVE_STATUS_SC)
            {
                case InvMoveStatus.New:
                    break;
                default:
                    throw new BusinessException(moveid + "," + C.R("InvInfoService_000382"));
            }
            #endregion

            #region 目标库位校验
            // Takes the distinct non-blank target locations and compares their count with the
            // distinct matches in the location table. For example, if A, B and C are requested and
            // only A and B exist, the call throws and names C.
            var locList = invMoveSerialDetailList.Where(n => !string.IsNullOrEmpty(n.TO_LOC.GetRealString())).ToList().Select(n => n.TO_LOC).Distinct();
            if (locList.Count() > 0)
            {
                var chZtReal = repository.GetByQuery<location>(n => locList.Contains(n.LOC), true)
                    .Select(n => n.LOC).Distinct();
                if (chZtReal.Count() != locList.Count())
                {
                    throw new BusinessException(C.R(string.Format(C.R("InboundInfoService_000239"), string.Join(",",locList.Except(chZtReal)))));
                }
            }
            #endregion

            ownerid = modelmove.OWNER_ID;
            var owner = repository.GetByID<owner>(ownerid);

            #region 货主是否启用序列号    无batchid 则为空
            // With SERIAL_CONTROL "10", every serial must carry a KEY_LOT. Otherwise KEY_LOT is
            // blanked on every input, so lot never splits the grouping below.
            if ("10".Equals(owner.SERIAL_CONTROL))
            {
                var chk1 = invMoveSerialDetailList.Where(n => string.IsNullOrEmpty(n.KEY_LOT.GetRealString())).Select(z => z.SERIAL_NO);
                if (chk1.Any())
                {
                    throw new BusinessException(C.R(string.Format(C.R("InvInfoService_000383"), string.Join(",", chk1))));
                }
            }
            else
            {
                invMoveSerialDetailList.ForEach(n => n.KEY_LOT = "");
            }
            #endregion

            #region 明细
            // New line numbers continue after the highest existing LINE_ID. For example, if the
            // maximum is 3, the new lines get 4, 5 and so on.
            var dbmovedetaillist = repository.GetByQuery<inv_move_detail>(q => q.MOVE_ID == moveid, true).ToList();
            if (dbmovedetaillist != null && dbmovedetaillist.Count > 0)
            {
                idx = Convert.ToInt32(dbmovedetaillist.Max(m => m.LINE_ID)) + 1;
            }

            #region 创建移库明细
            var invmovedetaillist = new List<inv_move_detail>();
            var invmovedetailDtoList = new List<InvMoveDetailEditDTO>();
            // Each group becomes one detail line, and its member count is the quantity. For
            // example, five serials of one SKU moving from the same location, case and LPN to the
            // same target form one line with MOVE_QTY 5.
            foreach (var o in invMoveSerialDetailList.GroupBy(n => new { skuid = n.SKU_ID, fmloc = n.LOC, faktlot = n.KEY_LOT, fmid = n.CASE_ID, fmlpn = n.LPN_ID, toloc = n.TO_LOC, tolpn = n.TO_LPN_ID, tocsid = n.TO_CASE_ID }).ToDictionary(key => key.Key, group => group.Select(n => n).ToList()))
            {
                InvMoveDetailEditDTO detail = new InvMoveDetailEditDTO();
                // The detail's remaining fields are copied from the group's first serial.
                WmsAutoMapper.Mapper.Map(o.Value.FirstOrDefault(), detail);
                detail.SKU_OWNER_ID = string.IsNullOrEmpty(detail.SKU_OWNER_ID) ? detail.OWNER_ID : detail.SKU_OWNER_ID;
                detail.MOVE_QTY = detail.SERIAL_QTY = o.Value.Count;//明细商品总数,原来没有单位,直接数明细个数,数量在这赋值
                detail.MOVE_STATUS_SC = (int)CommonStatus.New;
                detail.IS_SERIAL = "Y";
                detail.LINE_ID = idx;
                invmovedetailDtoList.Add(detail);
                // The line number is written back onto the input serial DTOs. The serial rows
                // mapped from them later then point at this detail line, so this has to happen
                // before the serial loop.
                o.Value.ForEach(n => n.LINE_ID = idx);
                idx++;
                if (!string.IsNullOrEmpty(detail.SKU_ID))
                {
                    // The SKU is looked up by owner and SKU id. If it is missing, the call throws
                    // with the move id, line id and SKU id.
                    var dbSku = repository.GetByID<sku>(detail.OWNER_ID, detail.SKU_ID);
                    if (dbSku == null)
                    {
                        throw new BusinessException(string.Format(C.R("VAS_000260") + "," + C.R("InvInfoService_000359") + "{0},{1},{2}", detail.MOVE_ID, Convert.ToString(detail.LINE_ID), detail.SKU_ID));
                    }
                    detail.SKU_NAME = dbSku.SKU_NAME;
                    if (string.IsNullOrEmpty(detail.PACK_ID))
                    {
                        detail.PACK_ID = dbSku.PACK_ID;
                    }
                    // A nonzero total sent by the caller is kept. Otherwise the SKU's unit value
                    // is multiplied by the quantity, with nulls counting as 0. For example, a
                    // gross weight of 0.5 and a quantity of 4 give 2.0.
                    detail.TOTAL_GROSS_WGT = detail.TOTAL_GROSS_WGT != 0 ? detail.TOTAL_GROSS_WGT : ((dbSku.GROSS_WGT??0m) * (detail.MOVE_QTY??0));
                    detail.TOTAL_NET_WGT = detail.TOTAL_NET_WGT != 0 ? detail.TOTAL_NET_WGT : ((dbSku.NET_WGT??0m) * (detail.MOVE_QTY??0));
                    detail.TOTAL_VOLUME = detail.TOTAL_VOLUME != 0 ? detail.TOTAL_VOLUME : ((dbSku.VOLUME??0m) * (detail.MOVE_QTY??0));
                }

                if (!string.IsNullOrEmpty(detail.PACK_ID))
                {
                    var dbPack = repository.GetByID<pack>(detail.PACK_ID);
                    if (dbPack != null)
                    {
                        // The unit comes from the pack's detail rows.
                        var detailList = dbPack.pack_detail.ToList();
                        if (detailList != null)
                        {
                            //明细单位为空
                            if (string.IsNullOrEmpty(detail.UOM_ID))
                            {
                                // With no unit given, the pack's first detail row supplies UOM_ID,
                                // EA_UOM_ID and PACK_QTY.
                                var matchUom = detailList.FirstOrDefault();
                                if (matchUom != null)
                                {
                                    detail.UOM_ID = matchUom.UOM_ID;
                                    detail.EA_UOM_ID = matchUom.UOM_ID;
                                    detail.PACK_QTY = matchUom.PACK_QTY;
                                }
                            }
                            else
                            {
                                // A given unit that has no matching pack row is left as it is, and
                                // PACK_QTY is not set.
                                var matchUom = detailList.FirstOrDefault(f => f.UOM_ID == detail.UOM_ID);
                                if (matchUom != null)
                                {
                                    detail.UOM_ID = matchUom.UOM_ID;
                                    detail.EA_UOM_ID = matchUom.UOM_ID;
                                    detail.PACK_QTY = matchUom.PACK_QTY;
                                }
                            }

                        }
                    }
                }
                if (detail.MOVE_STATUS_SC == default(int))
                {
                    detail.MOVE_STATUS_SC = InvMoveStatus.New;
                }

                // A validation failure throws the translated field names and messages joined by
                // commas, before any database write.
                ValidatorResult vr = detail.ToValidate(true);

                if (!vr.IsValid)
                {
                    throw new BusinessException(string.Join(",", vr.Validators.Select(s => C.R(s.Field) + s.ErrorMessage).ToArray()));
                }
                var invMoveDetail = new inv_move_detail();
                invMoveDetail.TOTAL_GROSS_WGT = 0;
                invMoveDetail = WmsAutoMapper.Mapper.Map<InvMoveDetailEditDTO, inv_move_detail>(detail);
                AutoFillModelData(invMoveDetail, true);
                // The warehouse id comes from the session. It is empty when there is no warehouse
                // in session.
                invMoveDetail.WH_ID = warehouse != null ? warehouse.WH_GID : string.Empty;
                // LOT is cleared on every new detail row.
                invMoveDetail.LOT = null;
                invMoveDetail.ConvertNULL(true);
                invmovedetaillist.Add(invMoveDetail);
            }
            #endregion

            #region 创建移库明细序列

            var invMoveSerialDetaillist = new List<inv_move_serial_detail>();
            // Every input serial becomes one serial row, carrying the LINE_ID assigned during
            // grouping.
            foreach (var n in invMoveSerialDetailList)
            {

                inv_move_serial_detail serialdetail = new inv_move_serial_detail();
                serialdetail = WmsAutoMapper.Mapper.Map<InvMoveSerialDetailEditDTO, inv_move_serial_detail>(n);
                AutoFillModelData(serialdetail, true);
                serialdetail.WH_ID = warehouse != null ? warehouse.WH_GID : string.Empty;
                // Each serial row gets its own freshly generated GUID.
                serialdetail.GUID = CommonMethod.GenerateGUID();
                serialdetail.ConvertNULL(true);
                invMoveSerialDetaillist.Add(serialdetail);
            }

            #endregion

            #endregion

            #region 跟新总件数
            // The header totals grow by this batch's sums only, because earlier lines are assumed
            // already counted. A null header total counts as 0. For example, a stored quantity of
            // 10 plus two new lines of 3 and 2 gives 15.
            modelmove.TOTAL_GROSS_WGT = (modelmove.TOTAL_GROSS_WGT ?? 0) + invmovedetaillist.Sum(s => s.TOTAL_GROSS_WGT);
            modelmove.TOTAL_NET_WGT = (modelmove.TOTAL_NET_WGT ?? 0) + invmovedetaillist.Sum(s => s.TOTAL_NET_WGT);
            modelmove.TOTAL_VOLUME = (modelmove.TOTAL_VOLUME ?? 0) + invmovedetaillist.Sum(s => s.TOTAL_VOLUME);
            modelmove.TOTAL_MOVE_QTY = (modelmove.TOTAL_MOVE_QTY ?? 0) + invmovedetaillist.Sum(s => s.MOVE_QTY);
            #endregion

            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var user = UserContext.GetLoginUser();
            // Both batch inserts and the unit-of-work commit run inside one database transaction.
            // On any exception the transaction is rolled back and the error is rethrown as a
            // BusinessException carrying only the message.
            using (var tran = uow.DataContext.Database.BeginTransaction())
            {
                try
                {
                    repository.BatchInsert<inv_move_detail>(invmovedetaillist.ToArray());
                    repository.BatchInsert<inv_move_serial_detail>(invMoveSerialDetaillist.ToArray());
                    uow.Commit(true);
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    tran.Rollback();
                    throw new BusinessException(ex.Message);
                }
            }

            var col = new List<SyncResult>();
            // The comparison is exact and case-sensitive, so only "Y" triggers allocation.
            if (!string.IsNullOrEmpty(allocation) && allocation.Equals("Y"))
            {
                foreach (var k in invmovedetaillist)
                {
                    string errmsg = string.Empty;
                    // Each new line is allocated separately. The messages from results marked
                    // IS_OK "N" are joined with semicolons into that line's error.
                    var check = DetailAllocate(k.MOVE_ID, k.LINE_ID.ToString(), wh);
                    errmsg = string.Join(";", check.Where(w => w.IS_OK == "N").ToList().Select(s => s.ERROR_MSG).ToArray());
                    // A line with any error message is reported as "N". A line with none is
                    // reported as "Y" with an empty message.
                    if (!string.IsNullOrEmpty(errmsg))
                    {
                        col.Add(new SyncResult()
                        {
                            WH_ID = warehouse != null ? warehouse.WH_GID : string.Empty,
                            DATA_ID = k.MOVE_ID,
                            DATA_LINE_ID = k.LINE_ID.ToString(),
                            IS_OK = "N",
                            ERROR_MSG = errmsg
                        });
                    }
                    else
                    {
                        col.Add(new SyncResult()
                        {
                            WH_ID = warehouse != null ? warehouse.WH_GID : string.Empty,
                            DATA_ID = k.MOVE_ID,
                            DATA_LINE_ID = k.LINE_ID.ToString(),
                            IS_OK = "Y",
                            ERROR_MSG = ""
                        });
                    }
                }
            }

            // The list stays empty when allocation is not "Y". Otherwise it holds one entry per
            // new detail line, in line order.
            return col;

        }
    }
}
