/*
 * Builds one inbound receipt from a list of inventory count detail rows, using each row's
 * difference quantity as the expected quantity. The owner's receipt process settings for the count
 * receipt type are read first, and if they or their steps are absent an error entry is returned
 * before anything is inserted. Otherwise the process header and its steps, the receipt header and
 * its arrival, trade partner, transport and UDF rows are inserted. The detail rows then go to the
 * inbound service's SaveReceiptDetail with the same unit of work, which is committed last.
 * Failures come back as entries in the returned list rather than as exceptions, so an empty list
 * means success.
 */
using Dapper;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum;
using Quantum.Applications;
using SCM.Contract.Common.EnumEx;
using SCM.Contract.Common.SqlEx;
using SCM.Contract.TMS7.DbModel.Custom.Repair.Models;
using SCM.Contract.WMS7.Common.Domain.Enums;
using SCM.Contract.WMS7.Common.Domain.Models;
using SCM.Contract.WMS7.DbModel.Custom;
using SCM.RoleManage.DTO.RoleManage;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Dto;
using SCM.WMS7.DTO.Dto.InventoryDto;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.NetWeighData;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.SOrder.Edit;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Repository;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.Framework.WebApp;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.OperationLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Transactions;

namespace SCM.WMS7.Service
{
    /// <summary> 
    /// (中间类)盘点处理类 
    /// </summary>  
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        //盘点生成入库单
        private List<object> GenInBoundByCount(List<inv_count_detail> countDetailList)
        {
            // Collects error entries for the caller; each entry is itself a List<object> whose
            // first element is the message text.
            List<object> list = new List<object>();
            try
            {
                #region model初始化

                var crudReceipt = this.pubunity.Resolve<CrudRepository<receipt>>();
                var crudReceiptarrival = this.pubunity.Resolve<CrudRepository<receipt_arrival>>();
                var crudReceipttransport = this.pubunity.Resolve<CrudRepository<receipt_transport>>();
                var crudReceipttradePartner = this.pubunity.Resolve<CrudRepository<receipt_trade_partner>>();
                var crudReceiptudf = this.pubunity.Resolve<CrudRepository<receipt_udf>>();
                var crudownerRpsetting = this.pubunity.Resolve<CrudRepository<owner_rp_setting>>();
                var crudownerRpsettingList = this.pubunity.Resolve<CrudRepository<owner_rp_setting_list>>();
                var crudReceiptProcess = this.pubunity.Resolve<CrudRepository<receipt_process>>();
                var crudReceiptprocessList = this.pubunity.Resolve<CrudRepository<receipt_process_list>>();
                var _nextNumGenService = pubunity.Resolve<NextNumGenService>();
                var InboundInfo = pubunity.Resolve<InboundInfoService>();
                UnitOfWork<scmwmsContext> unit = pubunity.Resolve<UnitOfWork<scmwmsContext>>();
                #region 生成入库单
                #region rec_main;

                var receiptmodel = new receipt();
                // The receipt id is generated before validation because the process rows,
                // companion rows and detail rows all key on it.
                receiptmodel.RECEIPT_ID = _nextNumGenService.GenNextNumStr("RECEIPT");
                // Header fields come from the first count row only, so all rows are expected to
                // share owner and count id; an empty list throws here and the catch below returns
                // that message.
                receiptmodel.OWNER_ID = countDetailList[0].OWNER_ID;
                receiptmodel.SKU_OWNER_ID = countDetailList[0].SKU_OWNER_ID;
                receiptmodel.EXTERNAL_RECEIPT_ID = countDetailList[0].INVCOUNT_ID;
                receiptmodel.RECEIPT_TYPE_SC = "InvCount";//来源类型为盘点
                receiptmodel.RECEIPT_DATE = DateTime.Now;
                receiptmodel.EXPENSE_CHARGE_DATE = receiptmodel.RECEIPT_DATE;
                receiptmodel.RECEIPT_FROM_SC = "FromImport";//单据来源
                receiptmodel.RECEIPT_STATUS_SC = ReceiptStatus.New;
                receiptmodel.PT_STATUS_SC = ReceiptStatus.New;


                // Counts distinct SKUs, e.g. rows for SKU A, A and B give 2.
                receiptmodel.SKU_COUNT = countDetailList != null && countDetailList.Any() ? countDetailList.Select(s => s.SKU_ID).Distinct().Count() : 0;//SKU品项
                #endregion

                #region  入库业主作业流程设置查询

                // The setting is matched on the SKU owner and the "InvCount" type set above; only
                // the first match is used.
                var owner_rp_settingmodel = crudownerRpsetting
              .GetByQuery(d => d.OWNER_ID == receiptmodel.SKU_OWNER_ID && d.RECEIPT_TYPE_SC == receiptmodel.RECEIPT_TYPE_SC)
              .FirstOrDefault();
                if (owner_rp_settingmodel == null)
                {
                    // No process setting for this owner and type: the receipt is abandoned before
                    // any insert.
                    list.Add(new List<object>() { C.R("BaseInfoService_000010") + receiptmodel.OWNER_ID + C.R("InvInfoService_000509") });
                    return list;

                }
                var rpsLists = new List<owner_rp_setting_list>();
                if (owner_rp_settingmodel != null)
                {
                    // Steps are read in SEQ_NO order so the process list rows are built and
                    // inserted in step order.
                    rpsLists = crudownerRpsettingList.GetByQuery(d => d.ORPS_GUID == owner_rp_settingmodel.ORPS_GUID).OrderBy(o => o.SEQ_NO).ToList();

                    // A setting with no steps is treated like a missing setting and stops the
                    // receipt.
                    if (rpsLists.Count == 0)
                    {
                        list.Add(new List<object>() { C.R("BaseInfoService_000010") + receiptmodel.OWNER_ID + " " + C.R("RECEIPT_TYPE_SC") + ":" + C.R("InvInfoService_000510") + " " + C.R("InboundInfoService_000013") });
                        return list;
                    }
                    //入库单作业流程(入库日期_入库单通知号，中转作业生成入库时所需)
                    var receiptprocessModel = new receipt_process
                    {
                        RECEIPT_ID = receiptmodel.RECEIPT_ID,
                        IS_RECEIPT_ARRIVAL = owner_rp_settingmodel.IS_ARRIVAL,
                        IS_RECEIPT_PREQC = owner_rp_settingmodel.IS_PREQC,
                        IS_RECEIPT_PALLETIZED = owner_rp_settingmodel.IS_PALLETIZED,
                        IS_RECEIPT_QC = owner_rp_settingmodel.IS_QC,
                        IS_RECEIPT_PTQC = owner_rp_settingmodel.IS_PTQC,
                        IS_RECEIPT_PUTAWAY = owner_rp_settingmodel.IS_PUTAWAY,

                        ORPS_GUID = owner_rp_settingmodel.ORPS_GUID,

                        RECEIPT_OPERATION_FLOW = owner_rp_settingmodel.RECEIPT_OPERATION_FLOW
                    };
                    AutoFillModelData(receiptprocessModel);
                    crudReceiptProcess.Insert(receiptprocessModel);

                    var rl = new List<receipt_process_list>();
                    //处理入库作业步骤
                    foreach (var item in rpsLists)
                    {
                        var datarl = new receipt_process_list
                        {
                            GUID = Guid.NewGuid().ToString("N"),
                            RECEIPT_ID = receiptmodel.RECEIPT_ID,
                            SEQ_NO = item.SEQ_NO,
                            EXECUTE_RPSTEP_SC = item.EXECUTE_STEP_SC,
                            EXECUTE_RPSTEP_DESCR = item.EXECUTE_STEP_DESCR
                        };
                        // The step whose code equals the New receipt status is marked Complete at
                        // once, since creating the receipt fulfils it; every other step starts as
                        // New.
                        datarl.PROCESS_STATUS = item.EXECUTE_STEP_SC.Equals(ReceiptStatus.New) ? ProcessStatus.Complete : ProcessStatus.New;
                        datarl.EXECUTE_B_DATE = DateTime.Now;
                        datarl.EXECUTE_E_DATE = DateTime.Now;
                        rl.Add(datarl);

                        AutoFillModelData(datarl);
                        //保存作业步骤到作业步骤表
                        crudReceiptprocessList.Insert(datarl);
                    }
                    // Recomputes the operation flow string from the collected step rows with the
                    // "IN" direction.
                    receiptprocessModel.RECEIPT_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(receiptmodel.RECEIPT_ID, receiptprocessModel.RECEIPT_OPERATION_FLOW, rl, "IN", true);

                }
                if (list != null && list.Count > 0) return list;
                #endregion

                // Header defaults are filled and nulls normalised before insert; the companion
                // rows below follow the same pattern and carry only the receipt id.
                AutoFillModelData(receiptmodel);
                CommonMethod.ConvertNULL<receipt>(receiptmodel);
                crudReceipt.Insert(receiptmodel);


                // The arrival, trade partner, transport and UDF rows are created empty so later
                // inbound steps find a row for this receipt.
                receipt_arrival receiptarrivalmodel = new receipt_arrival();
                receiptarrivalmodel.RECEIPT_ID = receiptmodel.RECEIPT_ID;
                AutoFillModelData(receiptarrivalmodel);
                CommonMethod.ConvertNULL<receipt_arrival>(receiptarrivalmodel);
                crudReceiptarrival.Insert(receiptarrivalmodel);

                receipt_trade_partner receipttradepartnermodel = new receipt_trade_partner();
                receipttradepartnermodel.RECEIPT_ID = receiptmodel.RECEIPT_ID;
                AutoFillModelData(receipttradepartnermodel);
                CommonMethod.ConvertNULL<receipt_trade_partner>(receipttradepartnermodel);
                crudReceipttradePartner.Insert(receipttradepartnermodel);

                receipt_transport receipttransportmodel = new receipt_transport();
                receipttransportmodel.RECEIPT_ID = receiptmodel.RECEIPT_ID;
                AutoFillModelData(receipttransportmodel);
                CommonMethod.ConvertNULL<receipt_transport>(receipttransportmodel);
                crudReceipttransport.Insert(receipttransportmodel);

                var receiptudfModel = new receipt_udf();
                receiptudfModel.RECEIPT_ID = receiptmodel.RECEIPT_ID;
                AutoFillModelData(receiptudfModel);
                crudReceiptudf.Insert(receiptudfModel);

                List<Object> errList;
                List<object> receiptdetails = new List<object>();
                ReceiptDetailEditDTO receiptdetailEditModel = null;
                foreach (var detail in countDetailList)
                {
                    // Each count row is copied by the mapper into a receipt detail DTO and then
                    // linked to the new receipt.
                    receiptdetailEditModel = new DTO.Edit.ReceiptDetailEditDTO();
                    WmsAutoMapper.Mapper.Map(detail, receiptdetailEditModel);
                    receiptdetailEditModel.RECEIPT_ID = receiptmodel.RECEIPT_ID;
                    // The count difference becomes both expected and original quantity, e.g.
                    // DIFF_QTY 3.5 gives 3.5 for each; a null difference gives 0.
                    receiptdetailEditModel.EXPECTED_QTY = detail.DIFF_QTY.HasValue ? decimal.Parse(detail.DIFF_QTY.ToString()) : 0;
                    receiptdetailEditModel.ORIGINAL_QTY = detail.DIFF_QTY.HasValue ? decimal.Parse(detail.DIFF_QTY.ToString()) : 0;
                    receiptdetailEditModel.PACK_ID = detail.PACK_ID;
                    receiptdetailEditModel.UOM_ID = detail.UOM_ID;
                    receiptdetails.Add(receiptdetailEditModel);
                }
                //明细保存
                errList = InboundInfo.SaveReceiptDetail("", receiptdetails, receiptmodel, pubunity, unit, null);
                // Entries from SaveReceiptDetail hold their message at index 1; all messages are
                // joined with ";" (errors "a" and "b" give "a;b") and thrown, so the catch returns
                // them as one entry and the commit is skipped.
                if (errList.Count > 0)
                {
                    //过程中出错

                     throw new BusinessException(string.Join(";", (from p in errList select (((List<object>)p)[1]).ToString()).ToList()));
                }

                // Logs the new receipt number against the count id under the count module.
                _operationLogProcessor.UdfLog(new UdfOperationInfo()
                {
                    BussnessId = countDetailList[0].INVCOUNT_ID,
                    OperationModule = OperationModule.COUNT,
                    OperationLog = "#生成##入库单##单号#:" + receiptmodel.RECEIPT_ID
                });

                // Commits only after every detail row saved without errors; any exception earlier
                // skips this line.
                unit.Commit();
                #endregion
                #endregion
            }
            catch (Exception err)
            {
                // Any exception, including the joined detail errors, is turned into a
                // single-message entry so the caller always receives a list.
                list.Add(new List<object>() { err.Message });
                return list;
            }
            return list;
        }
    }

}
