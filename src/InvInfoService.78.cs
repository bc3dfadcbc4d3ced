/*
 * Deletes, closes and manually allocates stock-ownership transfer orders, made of a header
 * (inv_otransfer) with detail lines, allocation rows (inv_otransfer_opick_detail) and status rows.
 * All three methods resolve their repositories and unit of work from a container, and each writes
 * changes through that unit of work before committing. Deletion checks every requested order
 * first, then removes child tables before headers in one commit. Closing marks lines and
 * allocation rows Closed, commits, then asks InvFunction to update the header. Manual allocation
 * builds allocation rows and inventory movements inside an explicit database transaction, then
 * updates the header, returning failures as SyncResult items instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework.Core.CommonModels.Paging;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inv;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.OrderInterception;
using SCM.WMS7.DTO.Edit;
using Microsoft.Extensions.DependencyInjection;
using Quantum.FrameWorkCore;
using SCM.WMS7.Service.IService;
using Quantum.Framework;
using SCM.RoleManage.DTO;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.Service.Common.OrderInterception.Provide;
using Quantum.FrameWorkCore.EFEx.Extension;
using SCM.WMS7.Service.OperationLog;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.JsonEx;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 货权转移信息表
    /// </summary>
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        #region 删除
        /// <summary>
        /// 维护界面货权转移删除
        /// </summary>
        /// <returns></returns>
        public void DeleteInvOtransfer(List<object[]> keyValues, WHConfigQueryDTO wh = null)
        {
            // wh is passed by reference, so the container lookup can change it; the same wh is
            // later handed to the event log.
            var unity = UnityTool.GetUnityContainer(ref wh);
            var repertory = unity.Resolve<CrudRepository<inv_otransfer>>();
            var detailRepertory = unity.Resolve<CrudRepository<inv_otransfer_detail>>();
            var opickDetailRepertory = unity.Resolve<CrudRepository<inv_otransfer_opick_detail>>();
            var statusRepertory = unity.Resolve<CrudRepository<inv_otransfer_status>>();
            var invTransRepertory = unity.Resolve<CrudRepository<inv_trans>>();
            var unitwork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // User and session are read once and reused for every event-log entry written in the
            // loop.
            var user = UserSession.UserContext.GetLoginUser();
            var userssid = UserSession.UserContext.GetUserSessionID();
            List<string> ids = new List<string>();
            // The first element of each key array is tried as the primary key and then as
            // EXTERNAL_OTRANSFER_ID, so callers may pass either kind of id.
            foreach (var x in keyValues)
            {
                var id = x[0].ToString();
                var item = repertory.GetByID(id);
                if (item == null)
                {
                    item = repertory.GetByQuery(q => q.EXTERNAL_OTRANSFER_ID == id).FirstOrDefault();
                }
                if (item == null)
                {
                    // Any unknown id aborts the whole batch before anything is deleted, because
                    // all deletes run after the loop.
                    throw new BusinessException(id + "," + C.R("InvInfoService_000558"));
                }

                // Only orders still in New status may be deleted.
                if (!item.OTRANSFER_STATUS_SC.Equals(InvOtransferStatus.New))
                {
                    throw new BusinessException(item.OTRANSFER_ID + "," + C.R("InboundInfoService_000028"));
                }

                // Deletion is refused once TR inventory transactions of source type OTransferSub
                // or OTransferAdd exist for this order's allocation rows.
                if (invTransRepertory.GetByQuery(d => d.ORDER_ID == item.OTRANSFER_ID
                                          && d.TRANS_TYPE == TransType.TR
                                          && new string[] { "OTransferSub", "OTransferAdd" }.Contains(d.SOURCE_TRANS_TYPE)
                                          && d.FROM_TABLE == "INV_OTRANSFER_OPICK_DETAIL").Count > 0)
                {
                    throw new BusinessException(item.OTRANSFER_ID + "," + C.R("InvInfoService_000386"));
                }

                // Even a New order with allocation rows is rejected; the message names the
                // allocation step.
                var opickDetailList = opickDetailRepertory.GetByQuery(d => d.OTRANSFER_ID == item.OTRANSFER_ID, true, true);
                if (opickDetailList != null && opickDetailList.Any())
                {
                    throw new BusinessException(item.OTRANSFER_ID + "," + string.Format(C.R("OutboundInfoService_000062"), C.R("分配")));
                }

                //8.30.1.0 删除后添加日志
                ScopedTask.Run((taskUnity) =>
                {
                    // The header is mapped to an edit DTO and serialized to JSON, so the log keeps
                    // the order as it was before removal.
                    MessageTool.SaveEventLog("WMS", C.R("货权转移删除"), JsonConvert.JsonSerializer(CommonMethod.MapData<inv_otransfer, InvOtransferEditDTO>(item, new InvOtransferEditDTO())), user, userssid, wh: wh);
                });
                // Duplicate ids in keyValues only repeat an entry here, which the Contains filters
                // below tolerate.
                ids.Add(item.OTRANSFER_ID);
            }

            //考虑在循环里重复执行SQL，修改合并删除操作为一个循环只删除一次
            opickDetailRepertory.Delete(d => ids.Contains(d.OTRANSFER_ID));
            // Children go before the header: allocation rows, detail lines, then status rows,
            // which are matched on ORDER_ID.
            detailRepertory.Delete(d => ids.Contains(d.OTRANSFER_ID));
            statusRepertory.Delete(d => ids.Contains(d.ORDER_ID));
            repertory.Delete(d => ids.Contains(d.OTRANSFER_ID));


            // One commit makes the deletes for every order in the batch persist together.
            unitwork.Commit(true);
        }
        #endregion


        /// <summary>
        /// 关闭订单
        /// </summary>
        /// <param name="otransferid"></param>
        public string OtransferClosed(string otransferid)
        {
            // No warehouse argument is passed here, unlike the other two methods.
            var unity = UnityTool.GetUnityContainer();
            var repertory = unity.Resolve<CrudRepository<inv_otransfer>>();
            var detailRepertory = unity.Resolve<CrudRepository<inv_otransfer_detail>>();
            var opickRep = unity.Resolve<CrudRepository<inv_otransfer_opick_detail>>();
            var invFunction = unity.Resolve<InvFunction>();
            var unitwork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var Commonmethod = unity.Resolve<InvCommonMethod>();
            var resultList = new List<SyncResult>();
            // Used only to turn the Voided code into its display name for the error message.
            SysCodeSetting sysCodeSetting = new SysCodeSetting(SysCodeSetting.OTRANSFER_STATUS, unity);
            //提交修改
            try
            {
                // An id with no header makes this line throw, and the catch below turns that into
                // an error result.
                var oStatus = repertory.GetByID(otransferid).OTRANSFER_STATUS_SC;
                if (oStatus.Equals(InvOtransferStatus.Voided))
                {
                    throw new BusinessException(string.Format(C.R("InvInfoService_000561"), sysCodeSetting.GetDetailName(InvOtransferStatus.Voided.ToString())));
                }

                var detailList = detailRepertory.GetByQuery(q => q.OTRANSFER_ID == otransferid);
                // Lines are closed one at a time; the first line with an allocated quantity above
                // zero returns a message before unitwork.Commit is reached.
                foreach (var detail in detailList)
                {
                    if (detail.OTRANSFER_ALLOCATED_QTY > 0)
                    {
                        // The message reads order id, line id, then the resource text, for example
                        // "OT01,3,<text>".
                        var msg = "{0},{1}," + C.R("InvInfoService_000389");
                        return string.Format(msg, otransferid, detail.LINE_ID.ToString());
                    }
                    else
                    {
                        detail.OTRANSFER_STATUS_SC = InvOtransferStatus.Closed;
                        detailRepertory.Update(detail);
                    }
                }

                // Allocation rows are closed without checking their quantities.
                var opickDetailList = opickRep.GetByQuery(q => q.OTRANSFER_ID == otransferid);
                foreach (var opickDetail in opickDetailList)
                {
                    opickDetail.OTRANSFER_STATUS_SC = InvOtransferStatus.Closed;
                    opickRep.Update(opickDetail);
                }
                // Line and allocation-row changes are committed before the header update, which
                // runs separately and reports problems as a returned string instead of an
                // exception.
                unitwork.Commit(true);
                var result = invFunction.UpdateInvOtransferStatus(otransferid, InvOtransferStatus.Closed);
                // A non-empty string from the header update becomes a failure result with no line
                // id.
                if (!string.IsNullOrEmpty(result))
                {
                    resultList.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = otransferid,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = C.R("VAS_000273") + "," + C.R("VAS_000274") + ":" + result
                    });
                }
            }
            catch (Exception e)
            {
                // Any exception, business or otherwise, is converted into a failure result, and
                // the Close operation log is written only on this path.
                resultList.Add(new SyncResult()
                {
                    WH_ID = "",
                    DATA_ID = otransferid,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("VAS_000288") + ":" + e.Message
                });

                CommonMethod.GetSysCodeDictonary("OTransferStatus", unity);
                _operationLogProcessor.Log(new OperationInfo
                {
                    BussnessId = otransferid,
                    OperationModule = OperationModule.OTRANSFER,
                    Operation = Operation.Close
                });
            }
            // Results are split by whether they carry a line id: line-level failures versus
            // order-level failures.
            List<SyncResult> revOK = resultList.Where(w => w.IS_OK == "N" && w.DATA_LINE_ID != "").ToList();
            List<SyncResult> revNG = resultList.Where(w => w.IS_OK == "N" && w.DATA_LINE_ID == "").ToList();
            if (revOK.Count > 0)
            {
                List<SyncResult> revNGOK = resultList.Where(w => w.IS_OK == "Y" && w.DATA_LINE_ID != "").ToList();
                // Arguments are total minus order-level failures, successful line results, failed
                // line results, then line messages followed by order messages, each joined with
                // ";".
                return string.Format(C.R("InvInfoService_000562"), new object[] { resultList.Count - revNG.Count, revNGOK.Count, revOK.Count, string.Join(";", revOK.Select(s => s.ERROR_MSG).ToArray()) + string.Join(";", revNG.Select(s => s.ERROR_MSG).ToArray()) });
            }
            else if (revNG.Count > 0)
            {
                // Order-level messages are joined with ";", so messages A and B give "A;B".
                return string.Join(";", revNG.Select(s => s.ERROR_MSG).ToArray());
            }
            else
            {
                // An empty string means the order closed without reported errors.
                return "";
            }
        }

        #region 前台界面-订单分配-手动分派
        /// <summary>
        /// 订单分配-手动分派
        /// </summary>
        /// <param name="invdataList"></param>
        /// <param name="lineid"></param>
        /// <returns></returns>
        public List<SyncResult> OtransferManualAllocate(List<InvOtransferDataQueryDTO> invdataList, string otransferid, string lineid, WHConfigQueryDTO wh = null)
        {
            // Compared with the line's PACK_FACTOR after allocation; only a factor of exactly 1
            // rewrites the line quantities.
            int packfactor = 1;
            List<SyncResult> resultList = new List<SyncResult>();

            var unity = UnityTool.GetUnityContainer(ref wh);

            var invFunction = unity.Resolve<InvFunction>();
            var invTransRecord = unity.Resolve<InvTransRecord>();
            var invCommonMethod = unity.Resolve<InvCommonMethod>();
            var detailRepertory = unity.Resolve<CrudRepository<inv_otransfer_detail>>();
            var skuRuleRepertory = unity.Resolve<CrudRepository<sku_rule>>();
            var skuRepertory = unity.Resolve<CrudRepository<owner>>();
            var unitwork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // The interception manager is set up for the Otransfer module and given the provider,
            // which receives the detail line before Intercept runs.
            var orderInterceptionManager = unity.Resolve<IOrderInterceptionManager>();
            var provide = unity.Resolve<IInvOtransferProcessDataProvide>();
            //调用接口
            orderInterceptionManager.Init(Module.Otransfer);
            orderInterceptionManager.SetProvide(provide);
            // The explicit transaction wraps repository changes and the ExecuteSpInventory calls,
            // so the rollback in the catch undoes them together.
            Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction trans = unitwork.DataContext.Database.BeginTransaction();
            try
            {
                CheckWavePickTaskDoing(unity);

                // A non-numeric lineid throws here and comes back as a failure result.
                decimal linidec = decimal.Parse(lineid);
                // Detail lines are keyed by order id plus numeric line id.
                var odetail = detailRepertory.GetByID(otransferid, linidec);
                provide.SetProcessData(new List<inv_otransfer_detail>() { odetail });
                orderInterceptionManager.Intercept(otransferid);
                // odetailNoQty is the open quantity the loop consumes; when it starts at zero or
                // below the line cannot be allocated.
                var odetailNoQty = CommonMethod.GetDecReduce(odetail.OTRANSFER_QTY, odetail.OTRANSFER_ALLOCATED_QTY);
                if (odetailNoQty <= 0) throw new BusinessException(C.R("InvInfoService_000563!"));
                var dataSumQTY = invdataList.Sum(s => s.AVAILABLE_QTY);
                //要拆份的数量
                List<inv_otransfer_opick_detail> oassignDetailList = new List<inv_otransfer_opick_detail>();
                foreach (var data in invdataList)
                {
                    // Stock rows with nothing available are skipped.
                    if (data.AVAILABLE_QTY == 0) continue;
                    // With PACK_FACTOR 0, a stock row is used only if it alone covers the open
                    // quantity; with open 6 and rows of 4 and 8, the 4 is skipped and the 8 used.
                    if (odetail.PACK_FACTOR != 0 || data.AVAILABLE_QTY >= odetailNoQty)
                    {
                        // The row starts as a copy of the detail line and is then overlaid with
                        // the stock row's fields, mapped with the FROM_ prefix.
                        var oassignDetail = CommonMethod.MapData<inv_otransfer_detail, inv_otransfer_opick_detail>(odetail, new inv_otransfer_opick_detail());
                        oassignDetail = CommonMethod.MapData<InvOtransferDataQueryDTO, inv_otransfer_opick_detail>(data, oassignDetail, null, "FROM_");
                        oassignDetail.OTRANSFER_STATUS_SC = InvOtransferStatus.New;
                        //to需要在关联的lot表方式取会更好，有的单据没有从库存表带lot用的
                        if (string.IsNullOrEmpty(odetail.TO_LOC)) oassignDetail.TO_LOC = data.LOC;
                        else oassignDetail.TO_LOC = odetail.TO_LOC;
                        // Target location, LPN and case default to the stock row's own values when
                        // the detail line leaves them empty.
                        if (CommonMethod.CheckIsNull(odetail.TO_LPN_ID)) oassignDetail.TO_LPN_ID = data.LPN_ID;
                        else oassignDetail.TO_LPN_ID = odetail.TO_LPN_ID;
                        if (CommonMethod.CheckIsNull(odetail.TO_CASE_ID)) oassignDetail.TO_CASE_ID = data.CASE_ID;
                        else oassignDetail.TO_CASE_ID = odetail.TO_CASE_ID;
                        oassignDetail.TO_SKU_ID = odetail.TO_SKU_ID;
                        oassignDetail.TO_SKU_NAME = odetail.TO_SKU_NAME;
                        oassignDetail.TO_OWNER_ID = odetail.TO_OWNER_ID;
                        oassignDetail.TO_SKU_OWNER_ID = odetail.TO_SKU_OWNER_ID;
                        // Each allocation row gets a fresh 32-character hex GUID.
                        oassignDetail.GUID = Guid.NewGuid().ToString("N");
                        //将库存货格数分配到当前行
                        if (odetail.ALLOCATE_CONTROL == "40" || odetail.ALLOCATE_CONTROL == "30" || odetail.ALLOCATE_CONTROL == "20")
                        {
                            // Controls 20, 30 and 40 take the whole available quantity, so open 6
                            // with a row of 8 allocates 8 and leaves odetailNoQty at -2.
                            odetail.OTRANSFER_ALLOCATED_QTY = odetail.OTRANSFER_ALLOCATED_QTY + data.AVAILABLE_QTY;
                            oassignDetail.OTRANSFER_QTY = data.AVAILABLE_QTY;
                            odetailNoQty -= data.AVAILABLE_QTY;
                        }
                        else
                        {
                            // Other controls cap at the open quantity: open 6 with a row of 8
                            // allocates 6 and leaves 0.
                            if (odetailNoQty >= data.AVAILABLE_QTY)
                            {
                                odetail.OTRANSFER_ALLOCATED_QTY = odetail.OTRANSFER_ALLOCATED_QTY + data.AVAILABLE_QTY;
                                oassignDetail.OTRANSFER_QTY = data.AVAILABLE_QTY;
                                odetailNoQty -= data.AVAILABLE_QTY;
                            }
                            else
                            {
                                odetail.OTRANSFER_ALLOCATED_QTY = odetail.OTRANSFER_ALLOCATED_QTY + odetailNoQty;
                                oassignDetail.OTRANSFER_QTY = odetailNoQty;
                                odetailNoQty = 0;
                            }
                        }

                        // With a positive pack factor the target quantity is quantity times
                        // factor, e.g. 6 × 12 = 72; otherwise the line's TO_OTRANSFER_QTY is
                        // copied.
                        oassignDetail.TO_OTRANSFER_QTY = odetail.PACK_FACTOR > 0 ? oassignDetail.OTRANSFER_QTY * odetail.PACK_FACTOR : odetail.TO_OTRANSFER_QTY;
                        oassignDetail.TO_KEY_LOT = "";
                        oassignDetail.TO_LOT = "";

                        CommonMethod.CheckQty(oassignDetail);

                        CommonMethod.ConvertNULL(oassignDetail);
                        AutoFillModelData(oassignDetail);

                        //添加
                        oassignDetailList.Add(oassignDetail);

                        // The inventory movement for each row is recorded through the same unit of
                        // work, inside the open transaction.
                        invTransRecord.ExecuteSpInventory(unitwork, oassignDetail, "inv_otransfer_opick_detail", "N",
                            InvOperationType.TransferAllocate, CommonMethod.GetDecValue(oassignDetail.OTRANSFER_QTY));
                        // The loop stops once the open quantity is used up, except under control
                        // 40, which continues through every remaining qualifying row.
                        if (odetail.ALLOCATE_CONTROL != "40" && odetailNoQty <= 0) break;
                    }
                }
                if (oassignDetailList.Count > 0)
                {
                    //不一定使用sql分配就一定有分配数量
                    unitwork.DataContext.inv_otransfer_opick_detail.AddRange(oassignDetailList);
                }
                else
                {
                    // No allocation row means nothing to save; the exception rolls back the
                    // transaction.
                    throw new BusinessException(C.R("InvInfoService_000564"));
                }

                // The line counts as fully allocated when allocated reaches the ordered quantity;
                // with pack factor 1, quantity 6 and allocated 8, both quantities become 8.
                if (CommonMethod.GetDecReduce(odetail.OTRANSFER_ALLOCATED_QTY, odetail.OTRANSFER_QTY) >= 0)
                {
                    if (odetail.PACK_FACTOR == packfactor)
                    {
                        odetail.OTRANSFER_QTY = odetail.OTRANSFER_ALLOCATED_QTY;
                        odetail.TO_OTRANSFER_QTY = odetail.OTRANSFER_ALLOCATED_QTY;
                    }
                    odetail.OTRANSFER_STATUS_SC = InvOtransferStatus.Allocated;
                    detailRepertory.Update(odetail);
                }
                else
                {
                    // Otherwise the line stays open as PartAllocated and can be allocated again
                    // later.
                    odetail.OTRANSFER_STATUS_SC = InvOtransferStatus.PartAllocated;
                    detailRepertory.Update(odetail);
                }

                // The unit of work is committed before the transaction; the header update then
                // runs after the transaction and is always asked for Allocated, even when this
                // line ended PartAllocated.
                unitwork.Commit(true);
                //提交修改
                trans.Commit();
                //更新单据状态
                invFunction.UpdateInvOtransferStatus(otransferid, InvOtransferStatus.Allocated);
            }
            catch (Exception e)
            {
                //出现异常回滚事务
                trans.Rollback();
                // Unlike the close method, this failure result carries the line id.
                resultList.Add(new SyncResult
                {
                    DATA_ID = otransferid,
                    DATA_LINE_ID = lineid,
                    IS_OK = "N",
                    ERROR_MSG = e.Message
                });
            }
            finally
            {
                //释放资源
                trans.Dispose();
            }

            if (resultList.FirstOrDefault(f => f.IS_OK == "N") != null)
            {
                // A child container is created only on failure and disposed by the using block.
                using (var child = UnityTool.GetCreateChildContainer(ref wh))
                {
                    var childUnity = child.WorkContext as IWmsWorkContext;
                    var taskInvCommon = childUnity.Resolve<InvCommonMethod>();
                    CommonMethod.GetSysCodeDictonary("OTransferStatus", unity);

                    // The ManualAllocation operation log is written only when allocation failed.
                    _operationLogProcessor.Log(new OperationInfo
                    {
                        BussnessId = otransferid,
                        OperationModule = OperationModule.OTRANSFER,
                        Operation = Operation.ManualAllocation
                    });
                };
            }
            // An empty list means the allocation succeeded.
            return resultList;
        }
        #endregion
    }
}
