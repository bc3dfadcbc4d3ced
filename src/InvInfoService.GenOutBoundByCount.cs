/*
 * Turns a list of inventory count difference rows into one new outbound shipping order and saves
 * it, all through one unit of work. The header, process steps, trade partner, transport and UDF
 * rows are built first. Then one detail DTO per count row goes to
 * OutboundInfoService.SaveShippingOrderDetail, and a single Commit follows. The owner's op setting
 * for order type "InvCount" and its ordered step list decide the process rows. If either is
 * missing, the method returns a message before any insert and before Commit. Failures come back as
 * message lists instead of being thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.Framework.Transaction;
using Quantum.Data;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Common;
using Qm = SCM.WMS7.Model.Models;
using Qe = SCM.WMS7.DTO.Query;
using Qed = SCM.WMS7.DTO.Edit;
using Qs = SCM.WMS7.DTO.Save;
using SCM.WMS7.DTO.Save;
using SCM.WMS7.DTO.ExportPara;
using SCM.WMS7.DTO.ExportModel;
using SCM.WMS7.DTO.MenuModel;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Quantum;
using SCM.WMS7.DTO.Enum;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.CollectionEx;
using Quantum.FrameWorkCore;
using SCM.WMS7.DTO.QueryPara;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.OperationLog;
using SCM.Contract.WMS7.DTO.QueryPara;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, SCM.WMS7.Service.IService.IOutboundInfoService
    {
        /// <summary>
        /// 库存调拨--生成出库单
        /// </summary>
        /// <param name="countDetailList">库存调整明细</param>
        /// <returns></returns>
        private List<object> GenOutBoundByCount(List<Qm.inv_count_detail> countDetailList)
        {
            // Each entry is itself a List<object> holding message text, so an empty result means
            // the order was generated and committed.
            List<object> msgList = new List<object>();
            try
            {
                // The same unit of work is later handed to SaveShippingOrderDetail, so header and
                // detail rows meet at the one Commit at the end.
                var uow = pubunity.Resolve<UnitOfWork<Qm.scmwmsContext>>();
                var repository = pubunity.Resolve<CrudRepository<Qm.shipping_order>>();
                var repository1 = pubunity.Resolve<CrudRepository<Qm.shipping_trade_partner>>();
                var repository2 = pubunity.Resolve<CrudRepository<Qm.shipping_transport>>();
                var repository3 = pubunity.Resolve<CrudRepository<Qm.owner_op_setting>>();
                var repository4 = pubunity.Resolve<CrudRepository<Qm.shipping_udf>>();
                var ownerListrepository = pubunity.Resolve<CrudRepository<Qm.owner_op_setting_list>>();
                var processrepository = pubunity.Resolve<CrudRepository<Qm.shipping_process>>();
                var processListRepository = pubunity.Resolve<CrudRepository<Qm.shipping_process_list>>();

                var nextNumGenService = pubunity.Resolve<NextNumGenService>();
                var outboundService = pubunity.Resolve<OutboundInfoService>();

                Qm.shipping_order shippingOrdermodel = new Qm.shipping_order();
                // The ID is generated first because the process row, every process list row and
                // every companion row are keyed on it.
                shippingOrdermodel.SHIPPING_ORDER_ID = nextNumGenService.GenNextNumStr("SHIPPING_ORDER");
                // Owner, SKU owner and external order ID come from the first row only. An empty
                // list throws here, and the catch below turns that into a returned message.
                shippingOrdermodel.OWNER_ID = countDetailList[0].OWNER_ID;
                shippingOrdermodel.SKU_OWNER_ID = countDetailList[0].SKU_OWNER_ID;
                shippingOrdermodel.EXTERNAL_ORDER_ID = countDetailList[0].INVCOUNT_ID;
                shippingOrdermodel.ORDER_TYPE_SC = "InvCount";
                shippingOrdermodel.ORDER_DATE = DateTime.Now;
                shippingOrdermodel.ORDER_FROM_SC = "FromImport";
                shippingOrdermodel.ORDER_STATUS_SC = OrderStatus.New;
                shippingOrdermodel.PRIORITY = "Middle";
                shippingOrdermodel.IS_ACTIVE = "Y";

                //添加订单流程信息
                var ownerOpSettingmodel = repository3.GetByQuery(d => d.OWNER_ID == shippingOrdermodel.OWNER_ID && d.ORDER_TYPE_SC == shippingOrdermodel.ORDER_TYPE_SC)?.FirstOrDefault();

                // No op setting for this owner and "InvCount" records a message. The check after
                // this branch then returns it before the header is inserted.
                if (ownerOpSettingmodel == null)
                {
                    msgList.Add(new List<object>() { C.R("BaseInfoService_000010") + ":" + shippingOrdermodel.OWNER_ID + "," + C.R("InvInfoService_000512") });
                }
                else
                {
                    List<Qm.owner_op_setting_list> ownerOpSettingLists = new List<Qm.owner_op_setting_list>();
                    // Steps are sorted by SEQ_NO so the process list rows and the operation flow
                    // follow the configured order.
                    if (ownerOpSettingmodel != null)
                        ownerOpSettingLists = ownerOpSettingLists = ownerListrepository.GetByQuery(d => d.OOPS_GUID == ownerOpSettingmodel.OOPS_GUID).OrderBy(o => o.SEQ_NO).ToList();
                    // A setting with no steps cannot drive the process, so the method returns at
                    // once.
                    if (ownerOpSettingLists.Count == 0)
                    {
                        msgList.Add(new List<object>() { C.R("BaseInfoService_000010") + ":" + shippingOrdermodel.OWNER_ID + "," + C.R("InvInfoService_000513") + ":" + C.R("InvInfoService_000514") + " " + C.R("InboundInfoService_000013") });
                        return msgList;
                    }
                    // IS_ORDER_WAVE takes IS_WAVE_AFTER_ALLOCATE when that is "Y" and IS_WAVE
                    // otherwise. For example, after-allocate "Y" with IS_WAVE "N" gives "Y".
                    Qm.shipping_process process = new Qm.shipping_process()
                    {
                        ORDER_ID = shippingOrdermodel.SHIPPING_ORDER_ID,
                        IS_ORDER_HANDOVER = ownerOpSettingmodel.IS_HANDOVER,
                        IS_ORDER_REVIEW = ownerOpSettingmodel.IS_REVIEW,
                        IS_ORDER_LOADING = ownerOpSettingmodel.IS_LOADING,
                        IS_ORDER_STOCKUP = ownerOpSettingmodel.IS_STOCKUP,
                        IS_ORDER_WAVE = ownerOpSettingmodel.IS_WAVE_AFTER_ALLOCATE == "Y" ? ownerOpSettingmodel.IS_WAVE_AFTER_ALLOCATE : ownerOpSettingmodel.IS_WAVE,
                        IS_ORDER_WEIGHT = ownerOpSettingmodel.IS_WEIGHT,
                        OOPS_GUID = ownerOpSettingmodel.OOPS_GUID
                    };
                    List<Qm.shipping_process_list> processLists = new List<Qm.shipping_process_list>();
                    foreach (var o in ownerOpSettingLists)
                    {
                        Qm.shipping_process_list list = new Qm.shipping_process_list()
                        {
                            GUID = Guid.NewGuid().ToString("N"),
                            ORDER_ID = shippingOrdermodel.SHIPPING_ORDER_ID,
                            SEQ_NO = o.SEQ_NO,
                            PROCESS_STATUS = ProcessStatus.New,
                            EXECUTE_OPSTEP_SC = o.EXECUTE_STEP_SC,
                            EXECUTE_OPSTEP_DESCR = o.EXECUTE_STEP_DESCR
                        };
                        // The order is created in New status, so a step whose code is
                        // OrderStatus.New is already done. It is marked Complete with its begin
                        // and end times set to now.
                        if (o.EXECUTE_STEP_SC.Equals(OrderStatus.New))
                        {
                            list.PROCESS_STATUS = ProcessStatus.Complete;
                            list.EXECUTE_B_DATE = DateTime.Now;
                            list.EXECUTE_E_DATE = DateTime.Now;
                        }
                        AutoFillModelData(list, true);
                        processLists.Add(list);
                    }
                    AutoFillModelData(process, true);
                    // This runs after the loop because the flow string is derived from the
                    // finished processLists.
                    process.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(shippingOrdermodel.SHIPPING_ORDER_ID, ownerOpSettingmodel.ORDER_OPERATION_FLOW, processLists, "OT", true);
                    processrepository.Insert(process); //生成出库单执行步骤表
                    // Process list rows are added to the context's set directly rather than
                    // through a repository.
                    uow.DataContext.shipping_process_list.AddRange(processLists); //生成出库单执行步骤列表
                }

                // Only the null-setting branch leaves messages here, and it stops the method
                // before any header row is written.
                if (msgList.Count > 0)
                    return msgList;

                AutoFillModelData(shippingOrdermodel, true);

                // ConvertNULL is applied after the auto-fill and before the insert.
                CommonMethod.ConvertNULL(shippingOrdermodel, true);
                repository.Insert(shippingOrdermodel);

                // The trade partner, transport and UDF rows are created empty apart from the order
                // ID and auto-filled fields. They give the order its companion records.
                Qm.shipping_trade_partner snMode = new Qm.shipping_trade_partner();
                snMode.SHIPPING_ORDER_ID = shippingOrdermodel.SHIPPING_ORDER_ID;
                AutoFillModelData(snMode, true);
                repository1.Insert(snMode);

                Qm.shipping_transport transportModel = new Qm.shipping_transport();
                transportModel.SHIPPING_ORDER_ID = shippingOrdermodel.SHIPPING_ORDER_ID;
                AutoFillModelData(transportModel, true);
                repository2.Insert(transportModel);

                Qm.shipping_udf udfModel = new Qm.shipping_udf();
                udfModel.SHIPPING_ORDER_ID = shippingOrdermodel.SHIPPING_ORDER_ID;
                AutoFillModelData(udfModel, true);
                repository4.Insert(udfModel);

                List<object> param = new List<object>();

                Qed.ShippingOrderDetailEditDTO outBoundModel = null;
                foreach (var detailModel in countDetailList)
                {
                    outBoundModel = new Qed.ShippingOrderDetailEditDTO();
                    // The mapper copies matching fields from the count row. Order ID, quantity and
                    // pack are then set explicitly over whatever it mapped.
                    WmsAutoMapper.Mapper.Map(detailModel, outBoundModel);
                    outBoundModel.SHIPPING_ORDER_ID = shippingOrdermodel.SHIPPING_ORDER_ID;
                    // Quantity is the negated count difference. A count that found 5 fewer than
                    // booked (DIFF_QTY -5) gives ORDER_QTY 5.
                    outBoundModel.ORDER_QTY = -detailModel.DIFF_QTY;
                    outBoundModel.PACK_ID = detailModel.PACK_ID;
                    param.Add(outBoundModel);
                }
                // The new header and the shared unit of work are passed in, so detail validation
                // and saving happen inside the same pending transaction.
                var resultMsg = outboundService.SaveShippingOrderDetail("", param, shippingOrdermodel, pubunity, uow);
                if (resultMsg.Count > 0)
                {
                    // Each returned message is read as a list with its text at index 1, and the
                    // texts are joined with ";". Throwing skips Commit, and the catch below
                    // returns the joined text.
                    throw new BusinessException(string.Join(";", resultMsg.Select(p => (p as List<object>)[1].ToString())));
                }
                //生成订单日志
                _operationLogProcessor.UdfLog(new UdfOperationInfo()
                {
                    BussnessId = countDetailList[0].INVCOUNT_ID,
                    OperationModule = OperationModule.COUNT,
                    OperationLog = string.Format("#生成##出库单##单号#:{0}", shippingOrdermodel.SHIPPING_ORDER_ID)
                });
                // Commit is the last step, reached only when the header, process rows, companion
                // rows and details all succeeded.
                uow.Commit();
            }
            catch (Exception e)
            {
                // Any exception, including the BusinessException above, is wrapped as a
                // one-element message list and returned instead of rethrown.
                msgList.Add(new List<object>() { e.Message });
            }
            return msgList;
        }
    }
}
