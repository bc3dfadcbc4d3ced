using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WCFEx;
using Quantum.FrameWorkCore.WCFEx.ServiceReference;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Model;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.DTO.Other;
using System.ServiceModel;
using SCM.Configration.Service.Interface.Basic;
using SCM.Configration.DTO.Edit;
using System.ComponentModel.DataAnnotations;
using SCM.WMS7.Service.Common;
using SCM.RoleManage.DTO;
using Quantum.FrameWorkCore.UserSession;
using Quantum.Framework.WebApp;
using Autofac;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// CISEN系统序列号推送方法
        /// </summary>
        /// <param name="args"></param>
        /// <param name="lotAttributeDTOs"></param>
        /// <returns></returns>
        public List<DTO.Model.receipt> JALVOVIKAddReceiptSerial(List<receipt_serial_detail> args, List<LotAttributeDTO> lotAttributeDTOs)
        {
            try
            {
                CrudRepository<SCM.WMS7.Model.Models.receipt_serial_detail> receiptSerialCrud = unity.Resolve<CrudRepository<SCM.WMS7.Model.Models.receipt_serial_detail>>();
                CrudRepository<SCM.WMS7.Model.Models.sku_alias> skuAliasCrud = unity.Resolve<CrudRepository<SCM.WMS7.Model.Models.sku_alias>>();
                CrudRepository<SCM.WMS7.Model.Models.receipt_detail_lot> receiptDetailLotCrud = unity.Resolve<CrudRepository<SCM.WMS7.Model.Models.receipt_detail_lot>>();
                UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> unitOfWork = unity.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
                List<string> exterlots = args.Select(x => x.EXTERNAL_LOT)?.ToList();
                // A single query loads every lot row for all incoming external lots. The loop
                // below then matches in memory instead of querying once per serial.
                List<SCM.WMS7.Model.Models.receipt_detail_lot> detail_Lots = receiptDetailLotCrud.GetByQuery(x => exterlots.Contains(x.EXTERNAL_LOT))?.ToList();
                LogEx.LogInfo($"共获取符合外部批次号{detail_Lots?.Count}条数据");
                foreach (var arg in args)
                {
                    //通过外部批次号关联入库单头和行号
                    var receiptDetailLotmodel = detail_Lots.Where(x => x.EXTERNAL_LOT == arg.EXTERNAL_LOT).FirstOrDefault();
                    if (receiptDetailLotmodel != null)
                    {
                        arg.RECEIPT_ID = receiptDetailLotmodel.RECEIPT_ID;
                        arg.RECEIPT_LINE_ID = receiptDetailLotmodel.LINE_ID;
                        LogEx.LogInfo($"正在赋值入库单号{receiptDetailLotmodel.RECEIPT_ID},行号{receiptDetailLotmodel.LINE_ID}的数据");
                    }
                    SCM.WMS7.Model.Models.sku_alias skuAlias = new Model.Models.sku_alias();
                    // UDF2 selects which vendor alias column (1–5) holds the incoming SKU code.
                    // Any other value, or no match, leaves SKU_ID unchanged.
                    switch (arg.RECEIPT_SERIAL_UDF2)
                    {
                        case "1":
                            skuAlias = skuAliasCrud.GetByQuery(x => x.VENDOR_ALIAS1 == arg.SKU_ID)?.FirstOrDefault();
                            if (skuAlias != null)
                            {
                                arg.SKU_ID = skuAlias.SKU_ID;
                            }
                            break;
                        case "2":
                            skuAlias = skuAliasCrud.GetByQuery(x => x.VENDOR_ALIAS2 == arg.SKU_ID)?.FirstOrDefault();
                            if (skuAlias != null)
                            {
                                arg.SKU_ID = skuAlias.SKU_ID;
                            }
                            break;
                        case "3":
                            skuAlias = skuAliasCrud.GetByQuery(x => x.VENDOR_ALIAS3 == arg.SKU_ID)?.FirstOrDefault();
                            if (skuAlias != null)
                            {
                                arg.SKU_ID = skuAlias.SKU_ID;
                            }
                            break;
                        case "4":
                            skuAlias = skuAliasCrud.GetByQuery(x => x.VENDOR_ALIAS4 == arg.SKU_ID)?.FirstOrDefault();
                            if (skuAlias != null)
                            {
                                arg.SKU_ID = skuAlias.SKU_ID;
                            }
                            break;
                        case "5":
                            skuAlias = skuAliasCrud.GetByQuery(x => x.VENDOR_ALIAS5 == arg.SKU_ID)?.FirstOrDefault();
                            if (skuAlias != null)
                            {
                                arg.SKU_ID = skuAlias.SKU_ID;
                            }
                            break;
                        default:
                            break;
                    }
                    // UDF2 is cleared once the mapping is done, so the alias selector is not
                    // stored with the serial row.
                    arg.RECEIPT_SERIAL_UDF2 = null;
                }
                var models = WmsAutoMapper.Mapper.Map<List<SCM.WMS7.DTO.Model.receipt_serial_detail>, List<SCM.WMS7.Model.Models.receipt_serial_detail>>(args).ToArray();
                // The serials are committed before the summaries are built. If a later step
                // throws, the inserted serials are still kept.
                receiptSerialCrud.BatchInsert(models);
                unitOfWork.Commit();
                LogEx.LogInfo("入库序列号表信息保存成功");
                var receiptCrud = unity.Resolve<CrudRepository<SCM.WMS7.Model.Models.receipt>>();
                List<SCM.WMS7.Model.Models.receipt> receiptsmodel = new List<Model.Models.receipt>();
                //将入库数量计算通过赋值获取
                foreach (var item in args)
                {
                    // A summary is built only for serials that carry both a quantity in UDF3 and a
                    // location. Every other serial is stored but left out of the result.
                    if(!string.IsNullOrEmpty(item.RECEIPT_SERIAL_UDF3)&&!string.IsNullOrEmpty(item.LOC))
                    {
                        LotAttributeDTO lotAttribute = new LotAttributeDTO();
                        var receipt_detail_lotmodel = receiptDetailLotCrud.GetByQuery(x => x.EXTERNAL_LOT == item.EXTERNAL_LOT)?.FirstOrDefault();
                        //将模型映射
                        WmsAutoMapper.Mapper.Map(receipt_detail_lotmodel, lotAttribute);
                        // If no lot row exists for the external lot, receipt_detail_lotmodel is
                        // null and reading its RECEIPT_ID throws here.
                        var receiptModel = receiptCrud.GetByQuery(x => x.RECEIPT_ID == receipt_detail_lotmodel.RECEIPT_ID)?.FirstOrDefault();
                        if (receiptModel != null)
                        {
                            //将对应的栈板号，坐标，货主code，外部批次号
                            var receiptmodel = new SCM.WMS7.Model.Models.receipt();
                            receiptmodel.RECEIPT_ID = receiptModel.RECEIPT_ID;
                            receiptmodel.RMA = item.LPN_ID;
                            receiptmodel.DOMAIN_NAME = item.LOC;
                            receiptmodel.SKU_OWNER_ID = item.SKU_ID;
                            receiptmodel.EXTERNAL_RECEIPT_ID2 = item.EXTERNAL_LOT;
                            // Convert.ToDecimal throws a FormatException when UDF3 is not numeric,
                            // and that ends the whole call after the serials are already saved.
                            receiptmodel.TOTAL_EXPECTED_QTY = Convert.ToDecimal(item.RECEIPT_SERIAL_UDF3);
                                receiptsmodel.Add( receiptmodel);                               
                            // The caller's list is extended in step with the result, one lot
                            // attribute per returned summary and in the same order.
                            lotAttributeDTOs.Add(lotAttribute);
                        }
                        else
                        {
                            LogEx.LogInfo($"为查询到符合外部批号为{item.EXTERNAL_LOT}的数据");
                        }
                    }
                    
                }
                LogEx.LogInfo($"共获取{receiptsmodel.Count}条数据");                    
                return WmsAutoMapper.Mapper.Map<List<SCM.WMS7.Model.Models.receipt>, List<DTO.Model.receipt>>(receiptsmodel);
            }
            catch (Exception ep)
            {
                throw ep;
            }
        }

        /// <summary>        
        /// 更新入库单详细数量
        /// </summary>
        /// <param name="recepitId"></param>
        /// <param name="details"></param>
        /// <param name="IsDel"></param>
        /// <returns></returns>
        public string UpdateReceiptDetailQty(string recepitId, List<Model.Models.receipt_detail> details, bool IsDel)
        {
            string msg = string.Empty;
            var loginUserInfo = UserContext.GetLoginUser();
            UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> unitOfWork = unity.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
            CrudRepository<Model.Models.receipt> receiptCrud = unity.Resolve<CrudRepository<Model.Models.receipt>>();
            CrudRepository<Model.Models.receipt_detail> receiptDetailCrud = unity.Resolve<CrudRepository<Model.Models.receipt_detail>>();
            var receiptProcessListCrud = unity.Resolve<CrudRepository<Model.Models.receipt_process_list>>();
            var InboundCommonMethod = unity.Resolve<InboundCommonMethod>();

            // Cancelled and Closed receipts are treated as not found, so their quantities are
            // never edited here.
            Model.Models.receipt receiptmodel = receiptCrud.Get(x => x.RECEIPT_ID == recepitId && x.RECEIPT_STATUS_SC != DTO.Enum.CommonStatus.Cancelled && x.RECEIPT_STATUS_SC != DTO.Enum.CommonStatus.Closed);
            if(receiptmodel==null)
            {
                msg += string.Format(C.R("CustomsDeclaration_000337"), recepitId);
                return msg;
            }
            //获取入库单明细
            var receiptdetaillist = receiptDetailCrud.GetByQuery(d => d.RECEIPT_ID == recepitId);
            if(receiptdetaillist.Count==0)
            {
                msg += string.Format(C.R("CustomsDeclaration_000342"), recepitId);
                return msg;
            }
            //头表总数量和金额
            bool hasReceived = false;
            // The header totals are zeroed and then fully rebuilt in the loop below. Nothing is
            // added on top of the stored values, so running this again gives the same result.
            receiptmodel.TOTAL_EXPECTED_QTY = 0;
            receiptmodel.TOTAL_AMOUNT = 0;
            receiptmodel.TOTAL_GROSS_WGT = 0;
            receiptmodel.TOTAL_NET_WGT = 0;
            receiptmodel.TOTAL_VOLUME = 0;
            foreach (var argDetail in details)
            {
                var receiptdetail = receiptdetaillist.FirstOrDefault(x => x.LINE_ID == argDetail.LINE_ID);
                // If one line id is unknown, the method returns at once without committing. Lines
                // already changed or deleted earlier in this loop are then not saved by this call.
                if (receiptdetail == null)
                {
                    msg += string.Format(C.R("CustomsDeclaration_000344"), recepitId);
                    return msg;
                }               
                if (IsDel)
                    receiptDetailCrud.Delete(receiptdetail);
                else
                {
                    // A line is changed only when its expected quantity differs. Its amount,
                    // weights and volume are then recalculated as quantity times unit value, for
                    // example 5 × 2.4 unit price = 12 amount.
                    if (receiptdetail.EXPECTED_QTY != argDetail.EXPECTED_QTY)
                    {
                        receiptdetail.EXPECTED_QTY = argDetail.EXPECTED_QTY;
                        receiptdetail.TOTAL_AMOUNT = receiptdetail.EXPECTED_QTY * receiptdetail.UNIT_PRICE;
                        receiptdetail.TOTAL_GROSS_WGT = receiptdetail.EXPECTED_QTY * receiptdetail.GROSS_WGT;
                        receiptdetail.TOTAL_NET_WGT = receiptdetail.EXPECTED_QTY * receiptdetail.NET_WGT;
                        receiptdetail.TOTAL_VOLUME = receiptdetail.EXPECTED_QTY * receiptdetail.VOLUME;
                        receiptdetail.UPDATED_DATE = DateTime.Now;
                        receiptdetail.UPDATED_BY = loginUserInfo.UserID;
                        // Reaching the received quantity marks this line Received and flags the
                        // receipt for closing, even when other lines are still open.
                        if (receiptdetail.EXPECTED_QTY == receiptdetail.RECEIVED_QTY)
                        {
                            receiptdetail.RECEIPT_STATUS_SC = DTO.Enum.ReceiptStatus.Received;
                            hasReceived = true;
                        }
                    }
                }
            }

            // The totals are rebuilt from every line loaded for the receipt, so lines absent from
            // details still count at their stored values. With IsDel the Delete calls come before
            // this loop, yet the deleted lines stay in receiptdetaillist and are still summed and
            // checked below.
            foreach (var item in receiptdetaillist)
            {
                receiptmodel.TOTAL_EXPECTED_QTY += item.EXPECTED_QTY;
                receiptmodel.TOTAL_AMOUNT += item.TOTAL_AMOUNT;
                receiptmodel.TOTAL_GROSS_WGT += item.TOTAL_GROSS_WGT;
                receiptmodel.TOTAL_NET_WGT += item.TOTAL_NET_WGT;
                receiptmodel.TOTAL_VOLUME += item.TOTAL_VOLUME;
            }
            receiptmodel.UPDATED_DATE = DateTime.Now;
            receiptmodel.UPDATED_BY = loginUserInfo.UserID;
            if (receiptdetaillist.All(x => x.EXPECTED_QTY == x.RECEIVED_QTY))
            {
                receiptmodel.RECEIPT_STATUS_SC = DTO.Enum.ReceiptStatus.Received;
                // Only this whole-receipt check writes a receipt operation record and sets the
                // process step; the per-line check further up never does. A receipt with no line
                // ids in details can still close here if every line was already fully received.
                InboundCommonMethod.ReceiptOperationNew(receiptmodel.RECEIPT_ID, string.Empty, "CustomsDeclaration_000347", "{1} {2}", "CustomsDeclaration_000347,InboundInfoService_000052", this.unity, unitOfWork);

                var receiptProcessLists= receiptProcessListCrud.GetByQuery(d => d.RECEIPT_ID == receiptmodel.RECEIPT_ID);
                var processList = receiptProcessLists.Where(x => x.RECEIPT_STATUS_SC == DTO.Enum.ReceiptStatus.Received).FirstOrDefault();
                SetReceiptProcess(this.unity, receiptmodel.RECEIPT_ID, processList, receiptProcessLists, loginUserInfo.UserID);

                hasReceived = true;
            }
            unitOfWork.Commit();
            // The close call is queued only after the commit, so the background task works on
            // stored data. Session and user id are captured first because the delegate logs under
            // them on another context.
            if (hasReceived)
            {
                var userid = loginUserInfo.UserID;
                var sessionId = UserContext.GetUserSessionID();
                var task = new Common.TaskContextWithWh(this.unity);
                // The call returns before the close finishes. A failure inside the task does not
                // reach the caller, and the method still returns an empty string.
                ScopedTask.Run(delegate
                {
                    LogEx.InitLog(sessionId, userid);
                    WMSAPI.CloseReceipt4(receiptmodel.RECEIPT_ID, userid,string.Empty, task);
                });
            }

            return "";

        }
        /// <summary>
        /// 批量添加供应商
        /// </summary>
        public void SaveVendorBatch(List<VendorEditDTO> vendorDTOList)
        {

            var serviceInfo = FindService.BasicHttpBinding<SCM.Configration.Service.Interface.IBaseInfoService>();
            var currentTime = DateTime.Now;
            try
            {
                serviceInfo.t.SaveVendorBatch(vendorDTOList);
            }
            catch (Exception ex)
            {
                // Business and fault exceptions are passed on unchanged so that their messages
                // reach the caller. Any other error is logged and replaced by a generic message
                // with the transaction id for tracing.
                if (ex is BusinessException || ex is FaultException)
                {
                    throw ex;
                }
                LogEx.LogError(ex);
                throw new Exception(C.R("CustomizationWebApiService_000173") + LogEx.GetTransactionId());
            }
        }
        /// <summary>
        /// 获取系统代码的所有代码值信息（系统代码的默认值、下拉框数据等）
        /// </summary>
        /// <param name="systemcodetype">系统代码值类型</param>
        /// <returns></returns>
        public List<SysCodeDetailQueryDTO> GetSysCoceList(string systemcodetype, WHConfigQueryDTO wh)
        {
            var models = UnityTool.GetUnityContainer(ref wh).CR(_sysCodeDetailCrud).GetByQuery(q => q.SYS_CODE_TYPE == systemcodetype && q.IS_ACTIVE == "Y").ToList();
            List<SysCodeDetailQueryDTO> ls = new List<SysCodeDetailQueryDTO>();

            foreach (SCM.WMS7.Model.Models.sys_code_detail md in models)
            {
                SysCodeDetailQueryDTO o = WmsAutoMapper.Mapper.Map<SCM.WMS7.Model.Models.sys_code_detail, SysCodeDetailQueryDTO>(md);
                o = o.ToConvertValue();
                // C.R is assumed to return the key itself when no resource exists. The localized
                // text replaces the description only when a real translation differs from the key.
                if (!string.IsNullOrEmpty(md.RESOURCE_KEY) && md.RESOURCE_KEY != C.R(md.RESOURCE_KEY))
                {
                    o.SYS_CODE_DESCR_CH = C.R(md.RESOURCE_KEY);
                }

                ls.Add(o);
            }
            // The result is sorted by SEQ_NO so that dropdown order follows the configured
            // sequence and not the query order.
            return ls.OrderBy(o => o.SEQ_NO).ToList();
        }
        public List<SyncResult> SaveSyscodedetail(SysCodeDetailEditDTO syscodedetail)
        {
            return new List<SyncResult>();
        }
    }
}
