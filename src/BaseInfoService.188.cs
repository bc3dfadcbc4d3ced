/*
 * Receives a batch of inbound lines against one receipt, and reads back the move detail lines
 * linked to a shipping order. BatchReceivingByList resolves repositories, services and a unit of
 * work from a warehouse-scoped container and opens a database transaction. For each line it builds
 * a receipt_detail_history row from the receipt detail, its lot row and the incoming DTO, checks
 * receiving rules, receives the line and commits the unit of work. After the loop it recomputes
 * the receipt status, commits the transaction, updates the status again and creates QC or putaway
 * tasks in a child container. GetCancelOrderMoveDetailById2 finds an active shipping order, then
 * its move order, and returns the order header with the move details at status 20.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Transactions;
using Dapper;
using MySqlConnector;
using Quantum.Framework;
using Quantum.Framework.WebCore;
using Quantum.Framework.WebUI.Utility;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.CrudFuncsExpansion;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Extensions;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Applications;
using Quantum.Framework.Core.NetCore;
using Quantum.Framework.Infrastructure;
using Quantum.Framework.SqlClientEx;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore.DynamicSql;
using Quantum.FrameWorkCore.EFEx.Additional;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.BaseClass;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Enums;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.NewSaveSearchModel;
using Quantum.FrameWorkCore.EFEx.UOW;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Helpers;
using SCM.Contract.ConvertValue.Helpers;
using SCM.Contract.Message.Common.DTO.Email;
using SCM.Contract.Message.Common.DTO.FTPFile;
using SCM.Contract.Message.Common.Serivce.Interface;
using SCM.Contract.Message.Common.Serivce.Service;
using SCM.Contract.WMS7;
using SCM.RoleManage.DTO;
using SCM.Util.Log;
using SCM.Util.Extensions;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.CustomClass;
using SCM.WMS7.DTO.CustomCommon;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Others;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.To;
using SCM.WMS7.DTO.WorkInboundDTO;
using SCM.WMS7.DTO.WorkInBoundDTO;
using SCM.WMS7.DTO.WorkInventoryDTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Behavior;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO.E80;
using SCM.WMS7.Service.Software;
using SCM.WMS7.Service.WebOpenApi.ProEntity;
using CR = Quantum.FrameWorkCore.WebUI.C;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础信息服务-内部
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region 批量入库(新的逻辑,支持并发锁,移除事务)
        /// <summary>
        /// 批量入库(新的逻辑,支持并发锁,移除事务)
        /// </summary>
        /// <param name="asnid">必填</param>
        /// <param name="receipthislist">必填</param>
        /// <param name="wh">必填</param>
        /// <param name="externalid"></param>
        public WebApiResult BatchReceivingByList(string asnid, List<ReceiptDetailHistoryEditDTO> receipthislist, WHConfigQueryDTO wh, string externalid = "", ReceivingParameter ReceivingPara = null)
        {
            #region 识别拆箱码情形
            // Starts as the passed ASN id; when that is empty it may be replaced by a lookup on
            // externalid.
            string receipt_id = asnid;
            #endregion
            string receivingResult = string.Empty;
            #region 初始化workcontext,container,工作单元
            // The unit of work, the repositories and both services below all come from this one
            // container.
            IWmsWorkContext container = UnityTool.GetUnityContainer(ref wh);
            UnitOfWork<scmwmsContext> uow = container.Resolve<UnitOfWork<scmwmsContext>>();
            CrudRepository<receipt> rep = container.Resolve<CrudRepository<receipt>>();
            CrudRepository<receipt_detail> repDetail = container.Resolve<CrudRepository<receipt_detail>>();
            CrudRepository<receipt_detail_lpn> repDetailLpn = container.Resolve<CrudRepository<receipt_detail_lpn>>();
            CrudRepository<receipt_detail_lot> repDetailLot = container.Resolve<CrudRepository<receipt_detail_lot>>();
            CrudRepository<receipt_detail_history> repDetailHistory = container.Resolve<CrudRepository<receipt_detail_history>>();
            CrudRepository<receipt_process> repProcess = container.Resolve<CrudRepository<receipt_process>>();
            CrudRepository<receipt_process_list> repProcessList = container.Resolve<CrudRepository<receipt_process_list>>();
            CrudRepository<lot_template_detail> repLotTemplateDetail = container.Resolve<CrudRepository<lot_template_detail>>();
            CrudRepository<sku_loc> repSkuLoc = container.Resolve<CrudRepository<sku_loc>>();
            CrudRepository<sku> repSku = container.Resolve<CrudRepository<sku>>();
            InboundFunction inboundService = container.Resolve<InboundFunction>();
            InboundCommonMethod commonservice = container.Resolve<InboundCommonMethod>();
            // The transaction is begun before any lookup. The early returns for a missing receipt
            // or a failed status check leave without commit or rollback, and the finally block
            // still disposes the transaction on those paths.
            var transcation = uow.DataContext.Database.BeginTransaction();
            #endregion

            try
            {
                // Only used when asnid is empty: the first receipt id found for the external id is
                // taken.
                if (string.IsNullOrEmpty(receipt_id) && !string.IsNullOrEmpty(externalid))
                {
                    receipt_id = _inboundInfoService.GetIdByExtID(container, externalid).FirstOrDefault();
                }

                // Collects the history rows of lines that were actually received; after the loop
                // it drives automatic QC or putaway task creation.
                List<receipt_detail_history> add = new List<receipt_detail_history>();

                //取入库单
                receipt rcDto = rep.GetByID(receipt_id);
                if (rcDto == null)
                {
                    // The error message comes from a localized resource key rather than a literal.
                    return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = CR.R("WebApiService_000054") };// "单号不存在" 
                }

                //校验入库单状态是否允许收货
                try
                {
                    // Runs once for the whole batch, before any line is touched; a state that does
                    // not allow the Receiving step throws, and that message becomes the N result.
                    inboundService.CheckReceiptStatus(container, rcDto.RECEIPT_ID, SCM.WMS7.DTO.Enum.ReceiptStep.Receiving, false);
                }
                catch (Exception statusEx)
                {
                    return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = statusEx.Message };
                }
                #region 逐条ASN明细处理
                foreach (ReceiptDetailHistoryEditDTO item in receipthislist)
                {
                    #region 识别拆箱码 情形(Y),则设定单号和明细
                    // Lines that carry no receipt id inherit the resolved one.
                    if (string.IsNullOrEmpty(item.RECEIPT_ID)) { item.RECEIPT_ID = receipt_id; }
                    #endregion
                    #region 取入单明细DTO
                    receipt_detail rdDto;
                    receipt_detail_lot rdLotDto;
                    receipt_detail_history rdHisAdd;

                    sku sku;
                    sku_loc skuLoc;
                    #endregion

                    #region 接收数量与期望数量均为0则跳过,接收数量为0时强制转化接受数量=期望数量
                    // Example: received 0 and expected 0 skips the line, so it is neither received
                    // nor added to add. Received 0 and expected 5 receives 5. Received 3 and
                    // expected 5 keeps 3.
                    if (item.RECEIVED_QTY == 0 && item.EXPECTED_QTY == 0)
                    {
                        continue;
                    }
                    if (item.RECEIVED_QTY == 0 && item.EXPECTED_QTY != 0)
                    {
                        item.RECEIVED_QTY = item.EXPECTED_QTY;
                    }
                    #endregion

                    #region 复制ASN明细数据到日志DTO
                    // The detail is fetched with receipt_id rather than item.RECEIPT_ID, then
                    // reloaded before it is copied into the new history row.
                    rdDto = repDetail.GetByID(receipt_id, item.RECEIPT_LINE_ID);
                    repDetail.Reload(rdDto);
                    //取lpn和lot备用
                    List<receipt_detail_lpn> rdLpnDtos = new List<receipt_detail_lpn>();
                    rdLotDto = repDetailLot.GetByQuery(d => d.RECEIPT_ID == receipt_id && d.LINE_ID == item.RECEIPT_LINE_ID).FirstOrDefault();
                    rdHisAdd = new receipt_detail_history();
                    // The history row is built in layers: detail fields first, then lot fields,
                    // then the incoming DTO through Extend, each applied on top of the previous
                    // one.
                    rdHisAdd = CommonMethod.MapData(rdDto, rdHisAdd);
                    //若无明细批次数据，查询批次类型属性设置默认值
                    if (rdLotDto == null)
                    {
                        // With no stored lot row, a new one gets "IN" defaults for the line's
                        // owner, SKU owner and SKU. It is still passed to ExecuteReceiving and to
                        // the lot Update below.
                        rdLotDto = new receipt_detail_lot();
                        CommonMethod.SetLotAttrDefault(container, rdLotDto, "IN", rdHisAdd.SKU_OWNER_ID, rdHisAdd.OWNER_ID, rdHisAdd.SKU_ID);
                    }
                    //日志 LOT 赋值
                    rdHisAdd = CommonMethod.MapData(rdLotDto, rdHisAdd);

                    //初始状态为新建或到货且明细已有收货日期、日志无收货日期时沿用明细收货日期,否则赋值当前时间为收货日期
                    if (new List<int>() { ReceiptStatus.New, ReceiptStatus.Arrival }.Contains(rdDto.RECEIPT_STATUS_SC)
                        && rdDto.RECEIPT_DATE != null && rdDto.RECEIPT_DATE != DateTime.MinValue
                        && (rdHisAdd.RECEIPT_DATE == null || rdHisAdd.RECEIPT_DATE == DateTime.MinValue))
                    {
                        // Example: a detail in New or Arrival status with a stored receipt date,
                        // and a history row without one, keeps the stored date. Any other
                        // combination stamps the current time.
                        rdHisAdd.RECEIPT_DATE = rdDto.RECEIPT_DATE;
                    }
                    else
                    {
                        rdHisAdd.RECEIPT_DATE = DateTime.Now;
                    }
                    //明细日志 和 lot 日志 合并   ,为于 ImportReceiptStatus(根据 History赋值状态) 得出对应状态
                    SCM.WMS7.DTO.AutoMapper.Extend(rdHisAdd, item);

                    // Received quantity, a new 32-hex-digit GUID (format "N", no hyphens) and the
                    // line id are set after Extend, so they replace whatever the DTO carried.
                    rdHisAdd.RECEIVED_QTY = item.RECEIVED_QTY;
                    rdHisAdd.GUID = Guid.NewGuid().ToString("N");
                    rdHisAdd.RECEIPT_LINE_ID = rdDto.LINE_ID;
                    #endregion

                    #region 取货品和货位缓存数据,设置默认库位,创建明细日志
                    // The SKU is keyed by SKU owner, but the SKU location is keyed by the line's
                    // owner.
                    sku = CacheMethod.GetSku(rdDto.SKU_OWNER_ID, rdDto.SKU_ID, container);
                    skuLoc = CacheMethod.GetSkuLoc(rdDto.OWNER_ID, rdDto.SKU_ID, container);

                    #region 设置默认库位
                    // A missing, empty or literal "null" location falls back to the detail's LOC.
                    // If that is empty too, GetReceivingLoc picks one from the SKU and SKU
                    // location data.
                    if (string.IsNullOrEmpty(rdHisAdd.LOC) || rdHisAdd.LOC.Equals("null"))//如果没传库位，或者传空自动                
                        rdHisAdd.LOC = string.IsNullOrEmpty(rdDto.LOC) ? inboundService.GetReceivingLoc(container, null, sku, skuLoc) : rdDto.LOC;
                    #endregion
                    #endregion

                    #region 库存预约验证
                    // The rule check gets a container freshly obtained from wh rather than
                    // container. Any rule with IS_OK "N" throws its message, which the outer catch
                    // turns into a rollback and an N result.
                    var rule = inboundService.ReceivingRuleCheck(UnityTool.GetUnityContainer(ref wh), rdHisAdd, null);
                    if (rule.FirstOrDefault(f => f.IS_OK == "N") != null)
                    {
                        throw new BusinessException(rule.FirstOrDefault(f => f.IS_OK == "N").ERROR_MSG);
                    }
                    // The first passing rule's ExcessQty is handed to ExecuteReceiving; with no
                    // passing rule it is 0.
                    decimal real_received = rule.FirstOrDefault(f => f.IS_OK == "Y") != null ? rule.FirstOrDefault(f => f.IS_OK == "Y").ExcessQty : 0;
                    #endregion
                    // The lot row is updated after receiving, so any lot values set during
                    // ExecuteReceiving are saved with it.
                    inboundService.ExecuteReceiving(container, uow, rcDto, rdDto, rdLotDto, rdHisAdd, sku, null, null, null, null, ReceivingPara, real_received);
                    repDetailLot.Update(rdLotDto);

                    #region 更新装箱明细的入库状态
                    // When the line names a packing (LPN) line, that row is marked received; an id
                    // that matches no row is ignored.
                    if (!string.IsNullOrEmpty(item.RDL_LINE_ID))
                    {
                        receipt_detail_lpn cr = repDetailLpn.GetByID(receipt_id, item.RDL_LINE_ID);
                        if (cr != null)
                        {
                            cr.IS_RECEIVED = "Y";
                            AutoFillModelData<receipt_detail_lpn>(cr);
                            repDetailLpn.Update(cr);
                        }
                    }
                    #endregion
                    // The unit of work is committed after every line, but the database transaction
                    // opened above is committed only after all lines pass.
                    uow.Commit(true);
                    // Only lines that reached this point are queued for automatic task creation.
                    add.Add(rdHisAdd);
                }
                #endregion
                //判断并改变ASN状态                
                rcDto.RECEIPT_STATUS_SC = commonservice.GetReceiptStatus(rcDto.RECEIPT_ID, container);
                // Records a receipt operation entry using localized message keys, then saves it
                // with the recomputed receipt status.
                commonservice.ReceiptOperationNew(rcDto.RECEIPT_ID, string.Empty, "BaseInfoService_000062", string.Empty, "InboundInfoService_000244", container, uow);
                uow.Commit(true);
                // Committed before the status update and task creation, which therefore run after
                // the received data is committed.
                transcation.Commit();
                // Any text returned here turns the final result into N, even though receiving
                // itself has already been committed.
                receivingResult += commonservice.UpdateReceiptStatusAsync(receipt_id, SCM.WMS7.DTO.Enum.ReceiptStep.Receiving, wh, false);

                #region 明细自动上架任务
                // Tasks are created only when at least one line was received. They run in a
                // disposable child container with its own work context and are typed "RECEIVING".
                if (add.Count > 0)
                {
                    using var childContainer = UnityTool.GetCreateChildContainer(ref wh);
                    var childcontext = childContainer.WorkContext as IWmsWorkContext;
                    inboundService.AutoAddQcOrPutaway(receipt_id, "", "", add, null, "RECEIVING", wh, childcontext);
                }
                #endregion
            }
            catch (Exception ex)
            {
                try
                {
                    // A failure on any line rolls back the changes for every line of the batch.
                    transcation.Rollback();
                }
                catch (Exception rx)
                {
                    LogEx.LogError("回滚报错：" + rx.Message);
                    LogEx.LogError(rx);
                    // If the rollback itself fails, its exception is logged twice and rethrown, so
                    // the caller gets that exception instead of an N result.
                    throw;
                }
                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = ex.Message };
            }
            finally
            {
                transcation.Dispose();
            }
            // Y only when the post-commit status update returned no message.
            if (string.IsNullOrEmpty(receivingResult))
                return new WebApiResult { EXEC_RESULT = "Y" };
            else
                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = receivingResult };
        }
        #endregion

        #region 移动单明细
        /// <summary>
        /// 移动单明细
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="wh"></param>
        public object GetCancelOrderMoveDetailById2(string orderId, WHConfigQueryDTO wh)
        {
            var dto = new List<InvMoveDetailQueryDTO>();
            var wmContext = UnityTool.GetUnityContainer(ref wh);
            ShippingOrderQueryDTO shippingOrderDto = null;
            var invmoverep = wmContext.Resolve<CrudRepository<inv_move>>();
            var invmovedetailrep = wmContext.Resolve<CrudRepository<inv_move_detail>>();
            var shippingorderrep = wmContext.Resolve<CrudRepository<shipping_order>>();
            var checkUnitOfWork = wmContext.Resolve<UnitOfWork<scmwmsContext>>();
            // Change detection is turned off on this unit of work's context because the method
            // only reads.
            checkUnitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;

            try
            {
                string errMsg = string.Empty;
                // An empty or blank id skips the search entirely; the result then has a null hdr
                // and an empty dtl.
                if (orderId == null || string.IsNullOrWhiteSpace(orderId))
                {
                    errMsg = errMsg + "1,查询单号不能为空";
                }

                if (string.IsNullOrWhiteSpace(errMsg))
                {
                    // Contains matching on four fields means a partial id can hit several orders.
                    // Example: "123" matches both "SO123" and "SO1234". Only active orders are
                    // kept, and the first one is used.
                    var shippingorder = wmContext.CR(shippingorderrep).GetByQuery(q => q.SHIPPING_ORDER_ID.Contains(orderId) || q.EXTERNAL_ORDER_ID.Contains(orderId) || q.EXTERNAL_ORDER_ID2.Contains(orderId) || q.WAYBILL_NO.Contains(orderId));
                    var shippingorderid = shippingorder.Where(a => a.IS_ACTIVE == "Y").Select(s => s.SHIPPING_ORDER_ID).ToList();
                    if (shippingorderid != null && shippingorderid.Count > 0)
                    {
                        string soid = shippingorderid[0];
                        // The header is mapped from the order whose id equals the chosen one.
                        shippingOrderDto = WmsAutoMapper.Mapper.Map<shipping_order, ShippingOrderQueryDTO>(shippingorder.First(n => n.SHIPPING_ORDER_ID == soid));
                        //查询对应的移动单
                        var invmove = wmContext.CR(invmoverep).GetByQuery(m => m.EXTERNAL_MOVE_ID == soid).FirstOrDefault();
                        // The move order must carry the shipping order id as its external move id;
                        // otherwise the method throws, and the catch below wraps that error.
                        if (invmove == null)
                        {
                            throw new Exception(CR.R("未查询到对应的移动单"));
                        }
                        //查询对应移动明细
                        var invmovedetail = wmContext.CR(invmovedetailrep).GetByQuery(s => s.MOVE_ID == invmove.MOVE_ID && s.MOVE_STATUS_SC == 20);
                        // Only move details with status 20 are returned.
                        if (invmovedetail != null && invmovedetail.Count > 0)
                        {
                            foreach (var item in invmovedetail)
                            {
                                //借用入库单号字段，替换为外部编号
                                item.RECEIPT_ID = invmove.EXTERNAL_MOVE_ID;
                                // Each detail is mapped to the query DTO and then passed through
                                // ToConvertValue(true).
                                var i = WmsAutoMapper.Mapper.Map<inv_move_detail, InvMoveDetailQueryDTO>(item);
                                i = i.ToConvertValue(true);
                                dto.Add(i);
                            }
                        }
                    }

                    else
                    {
                        // With no active order, only errMsg changes, so the caller gets a null hdr
                        // and an empty dtl.
                        errMsg += CR.R(string.Format("2,单号:{0}无法查询到上架信息", orderId));
                    }
                }

            }
            catch (Exception e)
            {
                // Every error is rethrown as a new Exception with a localized prefix and the
                // original message; the original exception is not attached as an inner exception.
                throw new Exception(CR.R("异常:") + e.Message.ToString());
            }
            // The result is an anonymous object with the order header as hdr and the move detail
            // list as dtl.
            var x = new
            {
                hdr = shippingOrderDto,
                dtl = dto
            };
            return x;
        }
        #endregion
    }
}
