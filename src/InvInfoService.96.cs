/*
 * Confirms stock-move pick lines sent back by a synchronized WMS callback and builds a success or
 * failure result for each line. SaveConfirm sets the logical login user and may first run
 * CheckInvMoveSerialControl over the whole batch. It then confirms each pick detail through
 * InvFunction.ExecuteMoveConfirm, inside its own child container scope and database transaction.
 * After a commit, if the destination location's flag differs from the line's SKU property and the
 * system setting allows it, GenerateInvTransfer adds to or creates a property-adjustment order and
 * confirms its pending lines. ReleaseToLoc then receives every collected result.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Autofac;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWork.Autofac;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.Model;
using Quantum.FrameWorkCore.Comm;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Dapper;
using Quantum.FrameWorkCore.DataTypeEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Mediator;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework.OA.HR;
using SCM.Contract.ConvertValue;
using SCM.Contract.ConvertValue.IService;
using SCM.Contract.TMS7;
using SCM.Contract.WebWork.IService;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.IService.ISchedule;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Vo;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Report;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        #region 库存移动
        /// <summary>
        /// 检查库存移动串码控制
        /// </summary> 
        private void CheckInvMoveSerialControl(List<inv_move_pick_detail> invMovePickDetails, WHConfigQueryDTO wh = null)
        {
            // Distinct line IDs of the batch; this deferred sequence is used both in the
            // serial-count query and in the error messages.
            var invMoveLineIds = invMovePickDetails.Select(x => x.LINE_ID).Distinct();
            var unity = UnityTool.GetUnityContainer(ref wh);
            var baseRepo = unity.Resolve<CrudRepositoryBase>();
            var skuRepo = unity.Resolve<CrudRepository<sku_rule>>();
            // Only the first detail's SKU_ID and MOVE_ID are read, so the check treats the whole
            // batch as one move and one SKU; an empty list makes FirstOrDefault return null and
            // this line throws.
            var skuId = invMovePickDetails.FirstOrDefault().SKU_ID;
            var invMove = baseRepo.GetByID<inv_move>(invMovePickDetails.FirstOrDefault().MOVE_ID);

            //串码控制不为10正常或30未上架不检查
            if (!new List<string>() { "10", "30" }.Contains(invMove.SERIAL_CONTROL))
            {
                // A null SERIAL_CONTROL is not in the list either, so it also returns here without
                // checking.
                return;
            }

            //货主商品SKU管理了串码的需检查是否已经录入了串码
            if (skuRepo.GetByID(invMove.OWNER_ID, invMovePickDetails.FirstOrDefault().SKU_ID)?.IS_SERIAL == "Y")
            {
                // A missing sku_rule gives null through the null-conditional operator, which is
                // not "Y", so the serial check is skipped.
                var serialRepo = unity.Resolve<CrudRepository<inv_move_serial_detail>>();

                //判断录入了串码
                var totalQty = serialRepo.GetQueryableByQuery(n => n.MOVE_ID.Equals(invMove.MOVE_ID) && invMoveLineIds.Contains(n.LINE_ID)).Count();

                // totalQty counts serial rows across all distinct line IDs of the move, not per
                // line.
                if (totalQty == 0)
                {
                    // Message Inv_000097 is filled with owner, move ID, the comma-joined line IDs
                    // and the SKU.
                    throw new BusinessException(string.Format(C.R("Inv_000097"), invMove.OWNER_ID, invMove.MOVE_ID, invMoveLineIds.Plain(","), skuId));
                }

                //判断录入的和串码是否传递的一致
                if (totalQty != invMovePickDetails.Sum(x => x.MOVE_QTY))
                {
                    // Example: details with MOVE_QTY 3 and 2 sum to 5; if 4 serial rows exist,
                    // this throws with 4 and "5". F0 prints the sum with no decimals.
                    throw new BusinessException(string.Format(C.R("Inv_000096"), invMove.OWNER_ID, invMove.MOVE_ID, invMoveLineIds.Plain(","), skuId, totalQty, invMovePickDetails.Sum(x => x.MOVE_QTY).Value.ToString("F0")));
                }
            }
        }

        /// <summary>
        /// 同步ＷＭＳ回调保存确认
        /// </summary>
        /// <param name="obj">对象MODEL</param>
        /// <param name="loginUser">登录信息</param>
        /// <param name="userssid">用户会话信息</param>
        /// <param name="wh">仓库上下文</param>
        public List<SyncResult> SaveConfirm(object obj, DTO_LOGIN_USER_INFO loginUser, string userssid, WHConfigQueryDTO wh = null)
        {
            // Receives one entry for each detail that reaches the loop, whether it succeeded or
            // failed.
            var syncResults = new List<SyncResult>();
            // obj must be a List<inv_move_pick_detail>; any other type gives null here, and the
            // serial check or the loop then throws on it.
            var invMovePickDetails = obj as List<inv_move_pick_detail>;

            #region 设置登录信息
            // Runs first so the login context is set before the serial check and the move
            // confirmations.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            #endregion

            #region 检查串码控制
            // Runs when moveOptions is null or IsConvertSerialQty is not true. A failed check
            // throws out of SaveConfirm before any line is confirmed, so no results are returned.
            if (moveOptions?.IsConvertSerialQty != true)   //关闭串码控制检查
            {
                CheckInvMoveSerialControl(invMovePickDetails, wh);
            }
            #endregion

            #region
            foreach (var item in invMovePickDetails)
            {
                // Each detail gets its own child scope, so a failure on one line does not share a
                // unit of work or transaction with the others.
                using (var childContainerScope = UnityTool.GetCreateChildContainer(ref wh))
                {
                    var unity = childContainerScope.WorkContext as IWmsWorkContext;

                    #region 事务必须写这里
                    // Repositories and helpers come from the child scope, so they work against the
                    // same unit of work whose database the transaction below is opened on.
                    var moveMasterRepo = unity.Resolve<CrudRepository<inv_move>>();
                    var moveDetailRepo = unity.Resolve<CrudRepository<inv_move_detail>>();
                    var movePickDetailRepo = unity.Resolve<CrudRepository<inv_move_pick_detail>>();
                    var invCommonMethod = unity.Resolve<InvCommonMethod>();
                    var invFunction = unity.Resolve<InvFunction>();
                    var invTransRecord = unity.Resolve<InvTransRecord>();
                    var unitofWork = unity.Resolve<WMSUnitOfWork>();
                    // The transaction is begun on the unit of work's DataContext database and
                    // wraps the changes made by ExecuteMoveConfirm.
                    var tran = unitofWork.DataContext.Database.BeginTransaction();
                    // Tells the catch block whether the failure came before the commit (roll back,
                    // report N) or after it (log only).
                    var committed = false;
                    #endregion 事务必须写这里

                    try
                    {
                        //调用库存移动方法，和PDA确认移动方法一样
                        invFunction.ExecuteMoveConfirm(unity, unitofWork, item, loginUser.UserID, wh, moveOptions);

                        // Pending changes are saved through the unit of work first, then the
                        // database transaction is committed.
                        unitofWork.Commit();
                        tran.Commit();
                        committed = true;

                        // The success result is recorded right after the commit and before any
                        // property adjustment, so a later adjustment failure leaves it as Y.
                        syncResults.Add(new SyncResult
                        {
                            WH_ID = item.WH_ID,
                            DATA_ID = item.MOVE_ID,
                            DATA_LINE_ID = item.LINE_ID.ToString(),
                            IS_OK = "Y",
                            ERROR_MSG = ""
                        });
                        // The location is read through _repo, not through the child scope's
                        // repositories.
                        var loc = _repo.Get<location>(d => d.LOC == item.TO_LOC);
                        // Example: TO_LOC has LOC_FLAG "B" and the line's SKU_PROPERTY is "A". If
                        // the Move-module setting for this owner allows it, a property adjustment
                        // is generated. An empty or missing flag skips it.
                        if (loc != null && !string.IsNullOrEmpty(loc.LOC_FLAG) && loc.LOC_FLAG != item.inv_move_detail.SKU_PROPERTY && CommonMethod.IsChangeSkuPropertyBySysSetting(DTO.Enum.SysModule.Module.Move, unity, item.OWNER_ID))
                        {
                            GenerateInvTransfer(item, unity, unitofWork, loc);
                        }
                    }
                    catch (Exception ex)
                    {
                        // After a commit, the move stays saved and its Y result stays. The error
                        // is only logged, and continue moves on to the next detail; finally still
                        // disposes the transaction.
                        if (committed)
                        {
                            LogEx.LogError(C.R("移动单明细" + item.MOVE_ID + "-" + item.LINE_ID + "属性调整失败," + ex.JsonSerializer()));
                            continue;
                        }

                        // Rollback runs in its own try, so a failing rollback is only debug-logged
                        // and the N result is still added.
                        try
                        {
                            LogEx.LogError(C.R("移动单明细" + item.MOVE_ID + "-" + item.LINE_ID + "确认失败," + ex.JsonSerializer()));
                            // Reset discards the unit of work's pending changes before the
                            // transaction is rolled back.
                            unitofWork.Reset();
                            tran.Rollback();
                        }
                        catch (Exception ex1)
                        {
                            LogEx.LogDebug(ex1.Message);
                        }

                        // A failed line reports IS_OK "N" with the exception message.
                        syncResults.Add(new SyncResult
                        {
                            WH_ID = item.WH_ID,
                            DATA_ID = item.MOVE_ID,
                            DATA_LINE_ID = item.LINE_ID.ToString(),
                            IS_OK = "N",
                            ERROR_MSG = ex.Message
                        });
                    }
                    finally
                    {
                        // Runs on every path, including commit, rollback and the continue in the
                        // catch block.
                        tran.Dispose();
                    }
                }
            }
            #endregion 单据移动明细循环LOOP

            // ReleaseToLoc receives both successful and failed results.
            ReleaseToLoc(syncResults);  //执行单据紧接着释放单据入库计划
            return syncResults;
        }

        /// <summary>
        /// 属性调整单
        /// </summary>
        public void GenerateInvTransfer(inv_move_pick_detail item1, IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, location loc)
        {
            // All lookups and saves use the caller's work context, so they share its unit of work.
            var _wmsbaserepo = unity.Resolve<CrudRepositoryBase>();

            var _wmsinvinfoserice = unity.Resolve<InvInfoService>();

            // Property-adjustment orders are looked up by EXTERNAL_TRANSFER_ID equal to the move
            // ID, so lines of the same move share one order.
            var mentity = _wmsbaserepo.Get<inv_transfer>(d => d.EXTERNAL_TRANSFER_ID == item1.MOVE_ID);
            var transfer = new InvTransferEditDTO();
            // A new header is created only when no order exists yet for this move; otherwise only
            // the existing TRANSFER_ID is reused.
            if (mentity == null)
            {
                transfer.OWNER_ID = item1.OWNER_ID;
                transfer.TRANSFER_MODE_SC = "OrderTransfer";
                transfer.TRANSFER_TYPE_SC = "InvMove";
                transfer.ORDER_FROM_SC = "FromSystem";
                transfer.EXTERNAL_TRANSFER_ID = item1.MOVE_ID;
                transfer.TRANSFER_DATE = DateTime.Now;
                _wmsinvinfoserice.SaveInvTransfer(transfer, _unity, _unitofWork);
                // The header is committed at once so that the lookup above can find it for a later
                // line of the same move.
                _unitofWork.Commit(true);
            }
            else
                transfer.TRANSFER_ID = mentity.TRANSFER_ID;
            var details = new List<InvTransferDetailEditDTO>();

            // Selects inventory at the destination with the same lot, SKU and key lot whose
            // SKU_PROPERTY differs from the location flag. Each match becomes one transfer detail.
            _wmsbaserepo.GetByQuery<vinventory>(d => d.LOT == item1.LOT && d.SKU_ID == item1.SKU_ID
            && d.LOC == item1.TO_LOC && d.KEY_LOT == item1.KEY_LOT && d.SKU_PROPERTY != loc.LOC_FLAG).ForEach(item =>
            {
                var detail = new InvTransferDetailEditDTO();
                detail.TRANSFER_ID = transfer.TRANSFER_ID;
                detail.SKU_ID = item.SKU_ID;
                detail.SKU_NAME = item.SKU_NAME;
                detail.OWNER_ID = item.OWNER_ID;
                detail.SKU_OWNER_ID = item.SKU_OWNER_ID;
                // FROM and TO values are copied from the same inventory row for location, lot,
                // case, LPN, attributes and dates, so only the SKU property changes.
                detail.FROM_LOC = item.LOC;
                detail.TO_LOC = item.LOC;
                // The whole available quantity of the matched inventory row is adjusted.
                detail.TRANSFER_QTY = item.AVAILABLE_QTY;

                // The confirmation step below selects pick details with this same status value 10.
                detail.TRANSFER_STATUS_SC = 10;
                detail.FROM_LOT = item.LOT;
                detail.TO_LOT = item.LOT;
                detail.FROM_KEY_LOT = item.KEY_LOT;
                detail.TO_KEY_LOT = item.KEY_LOT;
                detail.PACK_ID = item.PACK_ID;
                detail.FROM_CASE_ID = item.CASE_ID;
                detail.TO_CASE_ID = item.CASE_ID;
                detail.FROM_LPN_ID = item.LPN_ID;
                detail.TO_LPN_ID = item.LPN_ID;
                detail.FROM_LOT_ATTR01 = item.LOT_ATTR01;
                detail.TO_LOT_ATTR01 = item.LOT_ATTR01;
                detail.FROM_LOT_ATTR02 = item.LOT_ATTR02;
                detail.TO_LOT_ATTR02 = item.LOT_ATTR02;
                detail.FROM_LOT_ATTR03 = item.LOT_ATTR03;
                detail.TO_LOT_ATTR03 = item.LOT_ATTR03;
                detail.FROM_LOT_ATTR04 = item.LOT_ATTR04;
                detail.TO_LOT_ATTR04 = item.LOT_ATTR04;
                detail.FROM_LOT_ATTR05 = item.LOT_ATTR05;
                detail.TO_LOT_ATTR05 = item.LOT_ATTR05;
                detail.FROM_LOT_ATTR06 = item.LOT_ATTR06;
                detail.TO_LOT_ATTR06 = item.LOT_ATTR06;
                detail.FROM_LOT_ATTR07 = item.LOT_ATTR07;
                detail.TO_LOT_ATTR07 = item.LOT_ATTR07;
                detail.FROM_LOT_ATTR08 = item.LOT_ATTR08;
                detail.TO_LOT_ATTR08 = item.LOT_ATTR08;
                detail.FROM_LOT_ATTR09 = item.LOT_ATTR09;
                detail.TO_LOT_ATTR09 = item.LOT_ATTR09;
                detail.FROM_LOT_ATTR10 = item.LOT_ATTR10;
                detail.TO_LOT_ATTR10 = item.LOT_ATTR10;
                detail.FROM_LOT_ATTR11 = item.LOT_ATTR11;
                detail.TO_LOT_ATTR11 = item.LOT_ATTR11;
                detail.FROM_LOT_ATTR12 = item.LOT_ATTR12;
                detail.TO_LOT_ATTR12 = item.LOT_ATTR12;
                detail.FROM_LOT_ATTR13 = item.LOT_ATTR13;
                detail.TO_LOT_ATTR13 = item.LOT_ATTR13;
                detail.FROM_LOT_ATTR14 = item.LOT_ATTR14;
                detail.TO_LOT_ATTR14 = item.LOT_ATTR14;
                detail.FROM_LOT_ATTR15 = item.LOT_ATTR15;
                detail.TO_LOT_ATTR15 = item.LOT_ATTR15;
                detail.FROM_LOT_ATTR16 = item.LOT_ATTR16;
                detail.TO_LOT_ATTR16 = item.LOT_ATTR16;
                detail.FROM_LOT_ATTR17 = item.LOT_ATTR17;
                detail.TO_LOT_ATTR17 = item.LOT_ATTR17;
                detail.FROM_LOT_ATTR18 = item.LOT_ATTR18;
                detail.TO_LOT_ATTR18 = item.LOT_ATTR18;
                detail.FROM_LOT_ATTR19 = item.LOT_ATTR19;
                detail.TO_LOT_ATTR19 = item.LOT_ATTR19;
                detail.FROM_LOT_ATTR20 = item.LOT_ATTR20;
                detail.TO_LOT_ATTR20 = item.LOT_ATTR20;
                detail.FROM_LOT_ATTR21 = item.LOT_ATTR21;
                detail.TO_LOT_ATTR21 = item.LOT_ATTR21;
                detail.FROM_LOT_ATTR22 = item.LOT_ATTR22;
                detail.TO_LOT_ATTR22 = item.LOT_ATTR22;
                detail.FROM_LOT_ATTR23 = item.LOT_ATTR23;
                detail.TO_LOT_ATTR23 = item.LOT_ATTR23;
                detail.FROM_LOT_ATTR24 = item.LOT_ATTR24;
                detail.TO_LOT_ATTR24 = item.LOT_ATTR24;
                detail.FROM_LOT_ATTR25 = item.LOT_ATTR25;
                detail.TO_LOT_ATTR25 = item.LOT_ATTR25;
                detail.FROM_LOT_ATTR26 = item.LOT_ATTR26;
                detail.TO_LOT_ATTR26 = item.LOT_ATTR26;
                detail.FROM_LOT_ATTR27 = item.LOT_ATTR27;
                detail.TO_LOT_ATTR27 = item.LOT_ATTR27;
                detail.FROM_LOT_ATTR28 = item.LOT_ATTR28;
                detail.TO_LOT_ATTR28 = item.LOT_ATTR28;
                detail.FROM_LOT_ATTR29 = item.LOT_ATTR29;
                detail.TO_LOT_ATTR29 = item.LOT_ATTR29;
                detail.FROM_LOT_ATTR30 = item.LOT_ATTR30;
                detail.TO_LOT_ATTR30 = item.LOT_ATTR30;

                detail.FROM_FACTORY_CODE = item.FACTORY_CODE;
                detail.TO_FACTORY_CODE = item.FACTORY_CODE;
                detail.FROM_STORAGE_LOCATION = item.STORAGE_LOCATION;
                detail.TO_STORAGE_LOCATION = item.STORAGE_LOCATION;
                detail.FROM_SKU_PROPERTY = item.SKU_PROPERTY;
                // The only field whose TO value differs from its FROM value: the target property
                // is the location's flag.
                detail.TO_SKU_PROPERTY = loc.LOC_FLAG;

                detail.FROM_PRODUCE_DATE = item.PRODUCE_DATE;
                detail.TO_PRODUCE_DATE = item.PRODUCE_DATE;
                detail.TO_EXPIRE_DATE = item.EXPIRE_DATE;
                detail.FROM_EXPIRE_DATE = item.EXPIRE_DATE;
                details.Add(detail);
            });
            var result = _wmsinvinfoserice.SaveInvTransferInfoDetail("", details, null, null, "Y", null, "Y");
            // Pending pick details are confirmed only when the save returned a non-empty result.
            if (result != null && result.Count > 0)
            {
                // Confirms every status-10 pick detail of this transfer, including any left from
                // earlier calls for the same move.
                _wmsbaserepo.GetByQuery<inv_transfer_pick_detail>(d => d.TRANSFER_ID == transfer.TRANSFER_ID).FindAll(d => d.TRANSFER_STATUS_SC == 10).ForEach(d =>
                {
                    _wmsinvinfoserice.TransferDetailConfirm(d.TRANSFER_ID, d.LINE_ID.ToString(), d.GUID);
                });
            }
        }
        #endregion

    }
}
