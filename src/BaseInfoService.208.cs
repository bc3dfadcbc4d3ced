/*
 * Moves stock through the RF and web APIs by validating the request and then handing off to
 * `_invInfoService`. `MoveBySku` moves a quantity of one SKU from one source. It narrows the
 * owner's available stock by lot, location, LPN, case and pack, runs the putaway check, and calls
 * either the new or the old RF move, chosen by a system setting. `MoveListBySku` checks the move
 * codes and billing services of a batch request before the batch move runs. `UpdateInvMove`
 * rewrites an existing move order while it is still New. It replaces the header fields and all
 * detail lines in one database transaction.
 */
using Quantum.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.Contract.WebWork;
using SCM.Contract.WebWork.IService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.NET;
using SCM.WMS7.Service.DataBaseJob.Cache;
using SCM.WMS7.Model;
using SCM.Contract.RoleManage;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System.Linq.Expressions;
using Exceptionless.Logging;
using Quantum.FrameWorkCore.Util;
using Quantum.FrameWorkCore.Log;
using System.Data;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Resource;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.DTO.Edit;
using WmsAutoMapper;
using SCM.Contract.Cloud;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.WhLog;
using SCM.WMS7.DTO.Api;
using Microsoft.AspNetCore.JsonPatch.Internal;
using SCM.Contract.Log;
using SCM.WMS7.Service.DataBaseJob;
using SCM.WMS7.Service.DataBaseJob.Background;
using SCM.WMS7.Service.DataBaseJob.Redis;
using Quantum.FrameWorkCore.Cache;
using SelectPdf;
using SCM.WMS7.Service.BaseInfo;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection.ServiceLookup;
using SCM.WMS7.Service.Log;
using System.Diagnostics.Eventing.Reader;
using Microsoft.AspNetCore.Http;
using AliOos.Model;
using Ims.Logging;
using Quantum.Framework.Extensions;
using SCM.WMS7.DTO.Dto;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common.Extensions;
using SCM.WMS7.DTO.Common;
using Microsoft.EntityFrameworkCore;
using System.ServiceModel.Channels;
using SCM.WMS7.Service.Common.Cache.CacheData;
using Quantum.DataProtection.Helper;
using CsvHelper;
using System.Web;
using Newtonsoft.Json.Linq;
using MySql.Data.MySqlClient;
using SCM.WMS7.Service.Web;
using NPOI.HPSF;
using NPOI.OpenXmlFormats.Dml.Diagram;
using SCM.WMS7.Service.Common.Helper;
using SCM.Contract.ConvertValue;
using SCM.Contract.Common;
using SCM.Contract.Message;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础信息
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// RF 同步库存
        /// </summary>
        /// <param name="fromloc"></param>
        /// <param name="fromlpnid"></param>
        /// <param name="ownerid"></param>
        /// <param name="skuid"></param>
        /// <param name="qty"></param> 
        /// <param name="tolpnid"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public SyncResult MoveBySku(string fromloc, string fromlpnid, string fromcaseid, string ownerid, string skuid, LotAttributeDTO skulot, decimal qty, string toloc, string tolpnid, string tocaseid, WHConfigQueryDTO wh, List<string> userids = null, string packId = "")
        {
            // `wh` is passed by ref, so this call can replace the caller's warehouse object. All
            // repositories below come from the returned per-warehouse container.
            IWmsWorkContext Container = UnityTool.GetUnityContainer(ref wh);
            CrudRepository<vinventory_std> rep_inv = Container.Resolve<CrudRepository<vinventory_std>>();
            // Missing owner or SKU returns an error result without throwing. A non-positive
            // quantity throws a `BusinessException` instead, so callers must handle both styles.
            if (string.IsNullOrEmpty(ownerid))
            {
                return new SyncResult() { ERROR_MSG = C.R("VAS_000257") }; //货主字段为空
            }
            if (string.IsNullOrEmpty(skuid))
            {
                return new SyncResult() { ERROR_MSG = C.R("VAS_000259") };//商品字段存在空值
            }
            if (qty <= 0)
            {
                throw new BusinessException(C.R("InvInfoService_000409"));//移动数量必须大于0
            }
            List<string> lotList = new List<string>();
            List<string> skuids = new List<string>();
            Expression<Func<vinventory_std, bool>> ExpressionList = null;
            // Starts the in-memory filter with the owner condition. Each optional source field
            // below adds one more condition to the same expression.
            ExpressionList = CommonMethod.ScreenListWhere<vinventory_std>(null, new List<object[]> { new object[] { "OWNER_ID", ownerid } });
            if (!string.IsNullOrEmpty(skuid))
            {
                //货主商品编码查找商品库ID集合
                skuids = CommonMethod.GetSkuIDBySkuBarcode(ownerid, skuid, Container);
                // Lot filtering runs only when `skulot` is supplied and `CheckModelIsNull` returns
                // true for it. Otherwise `lotList` stays empty and no lot condition is applied
                // later.
                if (skulot != null && CommonMethod.CheckModelIsNull(skulot))//添加批次属性
                {
                    //通过条件筛选批次
                    lotList = CommonMethod.GetLotListByLotAttribute(skuids, skulot, Container);
                    // An empty lot list here means no lot matches the given attributes. The method
                    // stops early rather than moving stock from unrestricted lots.
                    if (lotList.Count == 0)
                    {
                        return new SyncResult() { ERROR_MSG = C.R("BaseInfoService_000034") };
                    }
                }
            }
            List<DTOQueryUserInfo> workerList = new List<DTOQueryUserInfo>();
            // `JudgeUserIDS` fills `workerList` through the ref argument. On failure the rejected
            // user IDs are appended to the message as JSON.
            if (!JudgeUserIDS(userids, ref workerList))
            {
                return new SyncResult() { ERROR_MSG = C.R("WebApiService_000008") + JsonConvert.JsonSerializer(userids) };
            }
            if (!string.IsNullOrEmpty(fromloc))
            {
                // The scanned location is converted to its stored form before it is compared with
                // the `LOC` column.
                fromloc = CommonMethod.CoventLoc2DbValue(fromloc, Container);
                ExpressionList = CommonMethod.ScreenListWhere<vinventory_std>(ExpressionList, new List<object[]> { new object[] { "LOC", fromloc } });
            }
            if (!string.IsNullOrEmpty(fromlpnid))
            {
                ExpressionList = CommonMethod.ScreenListWhere<vinventory_std>(ExpressionList, new List<object[]> { new object[] { "LPN_ID", fromlpnid } });
            }
            if (!string.IsNullOrEmpty(fromcaseid))
            {
                ExpressionList = CommonMethod.ScreenListWhere<vinventory_std>(ExpressionList, new List<object[]> { new object[] { "CASE_ID", fromcaseid } });
            }

            if (!string.IsNullOrEmpty(packId))
            {
                ExpressionList = CommonMethod.ScreenListWhere<vinventory_std>(ExpressionList, new List<object[]> { new object[] { "INV_PACK_ID", packId } });
            }
       
            // The database query only limits by owner, SKU IDs and positive available and on-hand
            // quantities. The location, LPN, case and pack conditions are applied afterwards in
            // memory.
            List<SCM.WMS7.Model.Models.vinventory_std> inv_results = rep_inv.GetByQuery(m => m.OWNER_ID == ownerid && skuids.Contains(m.SKU_ID)
            && m.AVAILABLE_QTY > 0 && m.INV_QTY > 0, true);//计算可移动库存
            // The compiled expression combines all the supplied source conditions. For example,
            // giving both `fromloc` and `fromlpnid` keeps only rows matching both.
            inv_results = inv_results.Where(ExpressionList.Compile()).ToList();

            if (lotList.Count > 0)
            {
                inv_results = inv_results.Where(x => lotList.Contains(x.LOT)).ToList();
            }
            // Rows are sorted by ascending `INV_QTY` before the move. Stock rows of 20, 5 and 12
            // reach the move as 5, 12, 20.
            var ls = Mapper.Map<List<SCM.WMS7.Model.Models.vinventory_std>, List<InvQueryDTO>>(inv_results).OrderBy(q => q.INV_QTY).ToList();
            if (ls.Any() == false)
            {
                // No movable stock left after all filters is treated as a hard error and thrown,
                // not returned.
                throw new BusinessException(C.R("InvInfoService_000408"));
            }

            // Each candidate row is reduced to its lot, location, LPN and case, and passed through
            // `AddVinventoryReceiptId`. The putaway check runs on that before any stock is moved.
            var checkVinventory = ls.Select(c => new vinventory() { LOT = c.LOT, LOC = c.LOC, LPN_ID = c.LPN_ID, CASE_ID = c.CASE_ID }).ToList();
            CheckCanMoveBeforePutaway(AddVinventoryReceiptId(checkVinventory));

            SyncResult result = new SyncResult();
            // Sets the processor on the shared `_invInfoService` before either move call, so the
            // call below runs with it.
            _invInfoService.InvMovePickAdditionalProcessor = InvMovePickAdditionalProcessor;
            // System setting SYS-10196 only chooses between the new and the old RF move. Both
            // receive the same sorted rows, quantity, targets and options.
            if (CacheSysSetting.IsSettingSwitchOn(Container, "SYS-10196"))
            {
                result = _invInfoService.NewMoveForRF(ls, wh.WH_GID, qty, toloc, tocaseid, tolpnid, wh, null, "Y", null, Options);
            }
            else
            {
                result = _invInfoService.MoveForRF(ls, wh.WH_GID, qty, toloc, tocaseid, tolpnid, wh, null, "Y", null, Options);
            }

            if (result.IS_OK == "Y" && workerList.Count > 0)
            {
                //添加绩效统计数据
                try
                {
                    // Performance is recorded only for a successful move with validated workers.
                    // The SKU comes from the first row after sorting, which is the one with the
                    // smallest `INV_QTY`.
                    InsertUserPerformance(workerList, result.DATA_ID, "", ownerid, ls[0].SKU_ID, "20", "MV", "RF", qty, Container);
                }
                catch (Exception e)
                {
                    // A failure while recording performance is only logged. The move result is
                    // still returned as successful.
                    LogEx.LogInfo(C.R("WebApiService_000143:") + e.Message);
                }
            }
            return result;

        }

        /// <summary>
        /// 批量同步
        /// </summary>
        /// <returns></returns>
        public SyncResult MoveListBySku(InvMoveDTO invmove, WHConfigQueryDTO wh,string IsOnlyCreateOrder="N",string IsToCaseInv = "N", bool isClearToCaseId = false)
        {
            //检查调整原因，调整类型，调整方式是否存在          
            IWmsWorkContext Container = UnityTool.GetUnityContainer(ref wh);
            // This repository reads the code tables and billing services that validate the request
            // header.
            CrudRepositoryBase Wms = Container.Resolve<CrudRepositoryBase>();

            string Err = "";
            string codetype = "";
            // A batch without detail lines is rejected before any code lookup.
            if (invmove.invmovedetailList == null || invmove.invmovedetailList.Count == 0)
            {
                return new SyncResult() { IS_OK = "N", ERROR_MSG = C.R("WebApiService_000278") };//库存移位的明细id为空
            }
            // Each move code is checked only when supplied. It must exist as an active entry of
            // its code type. Errors accumulate in `Err`, so one response can report every invalid
            // code.
            if (!string.IsNullOrEmpty(invmove.moveModeSc))
            {
                codetype = "MoveMode";
                List<sys_code_detail> moveMode = Wms.GetByQuery<sys_code_detail>(c => c.SYS_CODE_TYPE.Equals(codetype) && c.SYS_CODE == invmove.moveModeSc && c.IS_ACTIVE.Equals("Y"));
                if (moveMode.Count == 0 || moveMode == null)
                {
                    Err += C.R("WebApiService_000279") + invmove.moveModeSc + C.R("WebApiService_000280");//移动方式i：不存在
                }
            }

            if (!string.IsNullOrEmpty(invmove.moveTypeSc))
            {
                codetype = "MoveType";
                List<sys_code_detail> moveType = Wms.GetByQuery<sys_code_detail>(c => c.SYS_CODE_TYPE.Equals(codetype) && c.SYS_CODE == invmove.moveTypeSc && c.IS_ACTIVE.Equals("Y"));
                if (moveType.Count == 0 || moveType == null)
                {
                    Err += C.R("WebApiService_000281") + invmove.moveTypeSc + C.R("WebApiService_000282");//移动类型i：不存在
                }
            }

            if (!string.IsNullOrEmpty(invmove.moveReasonSc))
            {
                codetype = "MoveReason";
                List<sys_code_detail> moveReason = Wms.GetByQuery<sys_code_detail>(c => c.SYS_CODE_TYPE.Equals(codetype) && c.SYS_CODE == invmove.moveReasonSc && c.IS_ACTIVE.Equals("Y"));
                if (moveReason.Count == 0 || moveReason == null)
                {
                    Err += C.R("WebApiService_000283") + invmove.moveReasonSc + C.R("WebApiService_000284");//调整原因i：不存在
                }
            }
            List<string> servicetypes = new List<string>();
            if (!string.IsNullOrEmpty(invmove.serviceType))
            {
                // `serviceType` is a comma-separated list of billing service IDs. Empty input
                // yields an empty list.
                servicetypes = invmove.serviceType.Split(',').ToList();
            }
            // All billing services are loaded and filtered in memory to the requested IDs.
            List<billing_service> billingServices = Wms.GetAll<billing_service>();
            billingServices = billingServices.Where(c => servicetypes.Contains(c.BILLING_SERVICE_ID)).ToList();
            // Every listed ID must match a billing service. For "A,B" where only A exists, the
            // counts are 2 and 1, giving an error. "A,A" with one row A also fails, 2 against 1.
            // An empty list passes, 0 against 0.
            if (servicetypes.Count != billingServices.Count)
            {
                Err += C.R("WebApiService_000285") + invmove.serviceType + C.R("WebApiService_000280");//收费类型:类型不存在
            }

            if (!string.IsNullOrEmpty(Err))
            {
                return new SyncResult() { IS_OK = "N", ERROR_MSG = Err };//体检不通过直接返回错误信息
            }
            // The putaway check uses only the first lot of each detail line, or null when the line
            // has no lots, together with its source location, LPN and case.
            List<SCM.WMS7.Model.Models.vinventory> checkVinventory = invmove.invmovedetailList?.Select(c => new vinventory() { LOT = c.lots?.FirstOrDefault(), LOC = c.fromloc, LPN_ID = c.fromlpnid, CASE_ID = c.fromcaseid }).ToList();
            CheckCanMoveBeforePutaway(AddVinventoryReceiptId(checkVinventory));

           
            // After validation the whole batch, including the order-only and case-inventory flags,
            // is handed to `MoveListForRF`.
            return _invInfoService.MoveListForRF(invmove, Container, wh, IsOnlyCreateOrder, IsToCaseInv, isClearToCaseId);
        }

        public SyncResult UpdateInvMove(InvMoveDTO invmove, string moveID, WHConfigQueryDTO wh)
        {
            SyncResult sr = new SyncResult();

            // Uses the service's `unity` container rather than one resolved from `wh`. Here `wh`
            // only goes to `BuildInvMoveDetail`.
            CrudRepositoryBase Wms = unity.Resolve<CrudRepositoryBase>();
            string Err = "";
            string codetype = "";
            // Validation keeps going after each error and returns all messages together at the
            // end.
            if (string.IsNullOrEmpty(moveID))
            {
                Err += C.R("WebApiService_000277");//库存移位单Id为空
            }
            inv_move model = Wms.GetByID<inv_move>(moveID);
            if (model == null)
            {
                Err += C.R("WebApiService_000286") + moveID + C.R("WebApiService_000287");//ID：不存在
            }
            else if (model.MOVE_STATUS_SC > InvMoveStatus.New)
            {
                Err += C.R("WebApiService_000286") + moveID + C.R("WebApiService_000288"); //ID：，不能修改库存移位单
            }


            if (!string.IsNullOrEmpty(invmove.moveModeSc))
            {
                codetype = "MoveMode";
                List<sys_code_detail> moveMode = Wms.GetByQuery<sys_code_detail>(c => c.SYS_CODE_TYPE.Equals(codetype) && c.SYS_CODE == invmove.moveModeSc && c.IS_ACTIVE.Equals("Y"));
                if (moveMode.Count == 0 || moveMode == null)
                {
                    Err += C.R("WebApiService_000279") + invmove.moveModeSc + C.R("WebApiService_000280");//移动方式：不存在
                }
            }

            if (!string.IsNullOrEmpty(invmove.moveTypeSc))
            {
                codetype = "MoveType";
                List<sys_code_detail> moveType = Wms.GetByQuery<sys_code_detail>(c => c.SYS_CODE_TYPE.Equals(codetype) && c.SYS_CODE == invmove.moveTypeSc && c.IS_ACTIVE.Equals("Y"));
                if (moveType.Count == 0 || moveType == null)
                {
                    Err += C.R("WebApiService_000281") + invmove.moveTypeSc + C.R("WebApiService_000282");//移动类型：不存在
                }
            }

            if (!string.IsNullOrEmpty(invmove.moveReasonSc))
            {
                codetype = "MoveReason";
                List<sys_code_detail> moveReason = Wms.GetByQuery<sys_code_detail>(c => c.SYS_CODE_TYPE.Equals(codetype) && c.SYS_CODE == invmove.moveReasonSc && c.IS_ACTIVE.Equals("Y"));
                if (moveReason.Count == 0 || moveReason == null)
                {
                    Err += C.R("WebApiService_000283") + invmove.moveReasonSc + C.R("WebApiService_000284");//调整原因：不存在
                }
            }
            List<string> servicetypes = new List<string>();
            if (!string.IsNullOrEmpty(invmove.serviceType))
            {
                servicetypes = invmove.serviceType.Split(',').ToList();
            }
            List<billing_service> billingServices = Wms.GetAll<billing_service>();
            billingServices = billingServices.Where(c => servicetypes.Contains(c.BILLING_SERVICE_ID)).ToList();
            if (servicetypes.Count != billingServices.Count)
            {
                Err += C.R("WebApiService_000285") + invmove.serviceType + C.R("WebApiService_000280");//收费类型：类型不存在
            }
            if (!string.IsNullOrEmpty(Err))
            {
                // Returning here guarantees `model` is non-null and still New before its fields
                // are overwritten below.
                return new SyncResult() { ERROR_MSG = Err };
            }
            // The header takes the request's external IDs, codes and service type as given. The
            // move date is reset to now, after `AutoFillModelData` and `ConvertNULL` run.
            model.EXTERNAL_MOVE_ID = invmove.externalMoveId;
            model.EXTERNAL_MOVE_ID2 = invmove.externalMoveId2;
            model.MOVE_MODE_SC = invmove.moveModeSc;
            model.MOVE_REASON_SC = invmove.moveReasonSc;
            model.MOVE_TYPE_SC = invmove.moveTypeSc;
            model.SERVICE_TYPE = invmove.serviceType;
            AutoFillModelData(model);
            CommonMethod.ConvertNULL(model);
            model.MOVE_DATE = DateTime.Now;
            List<InvMoveDetailEditDTO> InvMoveList = new List<InvMoveDetailEditDTO>();
            // `BuildInvMoveDetail` fills `InvMoveList` from the request lines and returns an error
            // text. An empty text means every line was built.
            Err = BuildInvMoveDetail(InvMoveList, invmove.invmovedetailList, model, wh);//新增
            if (string.IsNullOrEmpty(Err))
            {
                foreach (var item in InvMoveList)
                {
                    // New lines are tied to the existing order ID so they replace its current
                    // lines.
                    item.MOVE_ID = moveID;//更新行回写
                }
                // The header update, deletion of all old lines and saving of the new lines share
                // one transaction on `_unitofWork`'s database.
                var trans = _unitofWork.DataContext.Database.BeginTransaction();
                Wms.Update(model);
                Wms.Delete<inv_move_detail>(c => c.MOVE_ID == moveID);
                Err = _invInfoService.SaveInvMoveComplated(InvMoveList, unity, _unitofWork,"Y","Y");
                if (string.IsNullOrEmpty(Err))
                {
                    // Committed only when the save returns no error, and only then is the result
                    // marked OK with the order ID.
                    trans.Commit();
                    sr.DATA_ID = moveID;
                    sr.IS_OK = "Y";
                }
                else
                {
                    // A save error rolls back, so the old header and lines stay as they were. The
                    // error is returned with `IS_OK` left unset.
                    trans.Rollback();
                    sr.ERROR_MSG = Err;
                }

            }
            else
            {
                // Errors from building the lines are returned without opening a transaction or
                // touching the stored order.
                sr.ERROR_MSG = Err;
            }
            return sr;
        }


    }





}
