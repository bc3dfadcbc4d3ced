using Panda.DynamicWebApi.Attributes;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.HttpEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Result;
using Quantum.FrameWorkCore.Security;
using Quantum.FrameWorkCore.SplitWord;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework.WebApp;
using Quantum.Infrastructure;
using SCM.Contract.ConvertValue.Model;
using SCM.Contract.ConvertValue.Service;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.Model;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Condition;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.IVAS.Input;
using SCM.WMS7.DTO.IVAS.Output;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Output;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Upgrade;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Enum;
using SCM.WMS7.Service.Common.OMStatusHelper;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.ThirdPartyInterface;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Model.Leave;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Transactions;
using System.Web;
using SCM.WMS7.DTO.Excel;
using AutofacRouter;
using SCM.Contract.RoleManage;
using static SCM.WMS7.DTO.Enum.WOConfigEnum;
using SCM.WMS7.Service.Common.VasAppExtension;
using SCM.WMS7.Service.Common.VasRules;
using SCM.WMS7.Service.Common.VasRules.Receipt;
using static SCM.WMS7.DTO.Enum.WOConfigEnum.COPY_PO_CONFIG;
using SCM.WMS7.Service.Common.VasRules.Shippingorder;
using SCM.WMS7.DTO.WebAPIModels;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        private List<sku_store> GetCustomerSku(ShippingOrderEditDTO shippingOrderEdit)
        {
            CrudRepositoryBase crudRepositoryBase = unity.Resolve<CrudRepositoryBase>();
            // Blank customer SKU ids are left out, so lines without one never match a store SKU.
            var customerSkuIds = shippingOrderEdit.ShippingOrderDetailList.Where(c => !string.IsNullOrEmpty(c.CUSTOMER_SKU_ID)).Select(c => c.CUSTOMER_SKU_ID);
            // Store SKUs must match both the order's customer and owner, as well as one of the
            // line ids.
            return crudRepositoryBase.GetByQuery<sku_store>(c => c.CUSTOMER_ID == shippingOrderEdit.CUSTOMER_ID
             && c.OWNER_ID == shippingOrderEdit.OWNER_ID
             && customerSkuIds.Contains(c.CUSTOMER_SKU_ID)).ToList();
        }

        /// <summary>
        /// Returns true only when some line has a CUSTOMER_SKU_ID but no SKU_ID. A null or empty
        /// detail list returns false.
        /// </summary>
        private bool IsNeedConvert(ShippingOrderEditDTO shippingOrderEdit)
        {
            //判断是否存在需要转换的维度，有商品的时候肯定需要转换，
            if (shippingOrderEdit.ShippingOrderDetailList == null || shippingOrderEdit.ShippingOrderDetailList.Count == 0)
            {
                return false;
            }
            //自管仓采用的是货主的SKU_ID,自管仓传值转换下系统SKU值
            //服务仓//1.服务仓//2接口传入SKU是自管仓,回传应该是服务仓SKU值,这样通知报表拿到服务仓SKU值上传
            if (!shippingOrderEdit.ShippingOrderDetailList.Any(c => string.IsNullOrEmpty(c.SKU_ID) && !string.IsNullOrEmpty(c.CUSTOMER_SKU_ID)))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Owner is checked before customer. The first missing value throws.
        /// </summary>
        private void CheckRequired(ShippingOrderEditDTO shippingOrderEdit)
        {
            if (string.IsNullOrEmpty(shippingOrderEdit.OWNER_ID))
            {
                throw new BusinessException(C.R("OWNER_ID") + C.R("不能为空"));
            }
            if (string.IsNullOrEmpty(shippingOrderEdit.CUSTOMER_ID))
            {
                throw new BusinessException(C.R("CUSTOMER_ID") + C.R("不能为空"));
            }
        }

        public List<SyncResult> ExecResult
        {
            get
            {
                return execResult;
            }
        }

        public void SetIsConvertValue(bool isConvertValue)
        {
            this._isConvertValue = isConvertValue;
        }

        public void SetAdditionalProcess(IAdditionProcessor<string> additionalProcess)
        {
            this.additionalProcess = additionalProcess;
        }

        public string SaveJsonAndOutDetail(string operation, string objlistjson, WHConfigQueryDTO wh, out List<object> obj)
        {
            return SaveJson2(operation, objlistjson, wh, out obj);
        }

        // 此方法为了满足内部调用，因为当前设计的BaseInfoService要对外提供webapi，不能对外提供详情行,内部如果要使用Saveson需要详情行，所以输出参数可以将详情返回
        private string SaveJson2(string operation, string objlistjson, WHConfigQueryDTO wh, out List<object> obj)
        {
            var results = new List<object>();
            obj = new List<object>();
            var unity = UnityTool.GetUnityContainer(ref wh);

            switch (operation)
            {
                //*入库通知
                case "RECEIPT":
                    _inboundInfoService = unity.Resolve<InboundInfoService>();
                    var receiptlist = JsonConvert.DeserializeObject<List<ReceiptEditDTO>>(objlistjson);
                    foreach (var item in receiptlist)
                    {
                        obj.Add(item);
                    }
                    // The list is reset only for RECEIPT and SHIPPING_ORDER. For other operations,
                    // ExecResult still returns the previous call's results.
                    execResult = new List<SyncResult>();
                    results = _inboundInfoService.SaveReceipt("", obj, unity, wh, isPreview: false, execResult: execResult, isCheckUserExist: true);
                    break;

                //*入库商品通知明细
                case "RECEIPT_DETAIL":
                    _inboundInfoService = unity.Resolve<InboundInfoService>();
                    var receiptDetailUnitOfWork = unity.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>();
                    // With change detection off, EF Core no longer scans tracked entities on each
                    // call. Changes are saved only when they are marked explicitly, as Update does
                    // below.
                    receiptDetailUnitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;

                    var receiptDetailEditList = JsonConvert.DeserializeObject<List<ReceiptDetailEditDTO>>(objlistjson);
                    results = _inboundInfoService.SaveReceiptDetail("", receiptDetailEditList.ToList<object>(), null, unity, receiptDetailUnitOfWork, null, false, false, false, isMergeLine: true, isCheckUserExist: true);
                    #region 201906新增需求

                    // The header flag is copied only when every line carries the same
                    // IS_GENERATE_QC value. The receipt is taken from the first line's RECEIPT_ID,
                    // so all lines are expected to belong to one receipt. An empty list gives a
                    // distinct count of 0, so the header is left alone.
                    if (receiptDetailEditList.Select(s => s.IS_GENERATE_QC).Distinct().ToList().Count == 1)
                    {
                        CrudRepository<receipt> receiptDbs = unity.Resolve<CrudRepository<receipt>>();
                        string id = receiptDetailEditList.FirstOrDefault().RECEIPT_ID;
                        receipt rcvdb = receiptDbs.GetByID(id);
                        if (rcvdb != null)
                        {
                            rcvdb.IS_GENERATE_QC = receiptDetailEditList.FirstOrDefault().IS_GENERATE_QC;
                            receiptDbs.Update(rcvdb);
                        }
                    }
                    #endregion
                    // The commit runs after the optional header update.
                    receiptDetailUnitOfWork.Commit();
                    break;

                //*出库通知
                case "SHIPPING_ORDER":
                    var shippingOrderList = JsonConvert.DeserializeObject<List<ShippingOrderEditDTO>>(objlistjson);
                    _outboundInfoService = unity.Resolve<OutboundInfoService>();
                    foreach (var item in shippingOrderList)
                    {
                        obj.Add(item);
                    }
                    execResult = new List<SyncResult>();
                    // The conversion flag set on this service reaches only the shipping order
                    // path.
                    _outboundInfoService.SetIsConvertValue(this._isConvertValue);
                    results = _outboundInfoService.SaveShippingOrder("", obj, unity, wh, isCheckLock: false, isPreview: false, execResult: execResult, isCheckUserExist: true);
                    break;

                //出库商品通知明细
                case "SHIPPING_ORDER_DETAIL":
                    _outboundInfoService = unity.Resolve<OutboundInfoService>();
                    var shippingOrderDetailUnitOfWork = unity.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>();
                    shippingOrderDetailUnitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
                    var shippingOrderDetailEditList = JsonConvert.DeserializeObject<List<ShippingOrderDetailEditDTO>>(objlistjson);
                    results = _outboundInfoService.SaveShippingOrderDetail("", shippingOrderDetailEditList.ToList<object>(), null, unity, shippingOrderDetailUnitOfWork, null, null, null, null,
                        isCheckSUMPer: false, isPreview: false, isJCQty: true, isMergeLine: true, isCheckUserExist: true);
                    shippingOrderDetailUnitOfWork.Commit();
                    break;

                //内部库存转移
                case "INV_OTRANSFER":
                    _invInfoService = unity.Resolve<InvInfoService>();
                    var orderlist = JsonConvert.DeserializeObject<List<InvOtransferEditDTO>>(objlistjson);
                    results = _invInfoService.SaveInvOtransfer(orderlist, wh);
                    break;

                case "RECEIPT_APPOINTMENT_DETAIL":
                    //添加此出来，发预约入库通知给客户
                    _inboundInfoService = unity.Resolve<InboundInfoService>();
                    var receiptAppDetailUnitOfWork = unity.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>();
                    receiptAppDetailUnitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
                    var receiptAppDetailEditList = JsonConvert.DeserializeObject<List<ReceiptAppointmentDetailEditDTO>>(objlistjson);
                    results = _inboundInfoService.SaveAppointmentDetail(receiptAppDetailEditList, unity, receiptAppDetailUnitOfWork);
                    receiptAppDetailUnitOfWork.Commit();
                    break;

                // These operations are accepted but save nothing and return an empty string. An
                // unmatched operation ends the same way.
                case "PACK":
                case "LOT_TEMPLATE":
                case "SKU":
                case "SKU_REPLENISHMENT":
                    break;
            }

            string returnmsg = string.Empty;

            if (results != null && results.Count > 0)
            {
                // Each result must be a List<object> with at least two items, or the cast or index
                // throws. Item 1 is the message, and a null item adds nothing. Messages are joined
                // with no separator, so "A" and "B" give "AB".
                foreach (List<object> li in results)
                {
                    returnmsg += li[1]?.ToString();
                }
            }
            return returnmsg;
        }
        /// <summary>
        /// The saved details are discarded here. Internal callers that need them use
        /// SaveJsonAndOutDetail.
        /// </summary>
        public string SaveJson(string operation, string objlistjson, WHConfigQueryDTO wh)
        {
            List<object> outdetaillist = new List<object>();//如果内部要使用需要用SaveJsonAndOutDetail
            return SaveJson2(operation, objlistjson, wh, out outdetaillist);
        }

        public void DeleteJson(string operation, string keyValuesjson, WHConfigQueryDTO wh, string externalid = "")
        {
            var results = new List<object[]>();
            var unity = UnityTool.GetUnityContainer(ref wh);
            _inboundInfoService = unity.Resolve<InboundInfoService>();
            _outboundInfoService = unity.Resolve<OutboundInfoService>();
            if (string.IsNullOrEmpty(keyValuesjson) && !string.IsNullOrEmpty(externalid))
            {
                if (operation == "RECEIPT")
                {
                    // Found ids are shaped like the key JSON, so "R1" and "R2" become
                    // [["R1"],["R2"]]. This lets the single deserialize below serve both paths.
                    // Lookup by external id applies only to RECEIPT and SHIPPING_ORDER.
                    keyValuesjson = _inboundInfoService.GetIdByExtID(unity, externalid).Select(s => new object[] { s }).ToList().JsonSerializer(false);
                }
                else if (operation == "SHIPPING_ORDER")
                {
                    keyValuesjson = _outboundInfoService.GetIdByExtID(unity, externalid).Select(s => new object[] { s }).ToList().JsonSerializer(false);
                }
            }
            results = JsonConvert.DeserializeObject<List<object[]>>(keyValuesjson);
            switch (operation)
            {
                case "RECEIPT": //*入库通知
                    _inboundInfoService.DeleteReceipt(results, unity, true);
                    break;
                case "RECEIPT_DETAIL"://*入库商品
                    var receiptDetailUnitOfWork = unity.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>();
                    receiptDetailUnitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
                    _inboundInfoService.DeleteReceiptDetail(results, unity, receiptDetailUnitOfWork);
                    receiptDetailUnitOfWork.Commit();
                    break;
                case "SHIPPING_ORDER"://*出库
                    _outboundInfoService.DeleteShippingOrder(results, unity, true);
                    break;

                case "SHIPPING_ORDER_DETAIL"://*出库商品
                    var shippingOrderDetailUnitOfWork = unity.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>();
                    shippingOrderDetailUnitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
                    _outboundInfoService.DeleteShippingOrderDetail(results, unity, shippingOrderDetailUnitOfWork);
                    shippingOrderDetailUnitOfWork.Commit();
                    break;

                case "RECEIPT_APPOINTMENT_DETAIL":
                    var receiptAppDetailUnitOfWork = unity.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>();
                    receiptAppDetailUnitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
                    _inboundInfoService.DeleteAppointmentDetail(results, unity, receiptAppDetailUnitOfWork);
                    receiptAppDetailUnitOfWork.Commit();
                    break;

                // These operations are accepted and delete nothing.
                case "PREALLOCATE_RULE":
                //* 预分配规则
                case "ALLOCATE_RULE"://*库存分配规则
                case "ROTATION_RULE"://*先后进先出
                case "QC_RULE"://*qc
                case "AREA"://*库区
                case "INV_MOVE": //*移位
                case "INV_TRANSFER": //*转换
                case "OWNEROPSETTING": //*货主作业规则
                case "OWNERRPSETTING": //*货主出入库设置
                case "IMPORT_SETTING": //*货主导入模版维护
                case "VALIDATION_OT_RULE": //*出库验证规则
                case "QC":
                case "QC_DETAIL":
                    break;
            }
        }
        public void CancelReceipt(string keyValuesjson, WHConfigQueryDTO wh, string externalid = "")
        {
            var results = new List<object[]>();
            var unity = UnityTool.GetUnityContainer(ref wh);
            string returnMsg = string.Empty;
            // Keys take priority over the external id. If both are empty, an empty list is passed
            // on.
            if (!string.IsNullOrEmpty(keyValuesjson))//通过主键取消
            {
                results = JsonConvert.DeserializeObject<List<object[]>>(keyValuesjson);
            }
            else if (!string.IsNullOrEmpty(externalid))//通过外部单据取消
            {
                results = _inboundInfoService.GetIdByExtID(unity, externalid).Select(s => new object[] { s }).ToList();
            }

            // An empty message means success. Any text is raised as a BusinessException.
            returnMsg = _inboundInfoService.CancelReceipt(results, unity, true);
            if (!string.IsNullOrEmpty(returnMsg))
            {
                throw new BusinessException(returnMsg);
            }
        }
        public void BatchReceiving(string id, string lineid, WHConfigQueryDTO wh, string externalid = "", List<string> userIds = null)
        {
            BatchReceivingMain(id, lineid, wh, externalid, userIds);
        }


        public void BatchReceivingMain(string id, string lineid, WHConfigQueryDTO wh, string externalid = "", List<string> userIds = null,
     IWmsWorkContext inunity = null)
        {
            // A supplied context is used as is. Otherwise one is resolved from wh.
            var unity = inunity ?? UnityTool.GetUnityContainer(ref wh);
            if (string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(externalid))
            {
                // When an external id matches several receipts, only the first id is used.
                id = _inboundInfoService.GetIdByExtID(unity, externalid).FirstOrDefault();
            }
            List<DTOQueryUserInfo> userEntitys = new List<DTOQueryUserInfo>();
            // User ids are checked before anything is received. An invalid set throws with the ids
            // serialized into the message.
            if (!JudgeUserIDS(userIds, ref userEntitys))
            {
                throw new BusinessException(C.R("WebApiService_000008") + JsonConvert.JsonSerializer(userIds, false));
            }
            var receiptDBs = unity.Resolve<CrudRepository<receipt>>();
            var receiptDetailDbs = unity.Resolve<CrudRepository<receipt_detail>>();
            var qcodb = receiptDBs.GetByID(id);
            // Lines are read before receiving runs, while they are still below Received. The
            // performance records further down are written from this earlier read.
            List<receipt_detail> receiptDetails = new List<receipt_detail>();
            // An empty lineid or "0" means every line of the receipt not yet Received.
            if (string.IsNullOrEmpty(lineid) || lineid.Equals("0"))
            {
                receiptDetails = receiptDetailDbs.GetByQuery(q => q.RECEIPT_ID == id && q.RECEIPT_STATUS_SC < ReceiptStatus.Received).ToList();
            }
            else
            {
                // lineid is a comma-separated list of integers, so "1,,3" gives 1 and 3 as
                // decimals. Text that is not an integer makes Convert.ToInt32 throw.
                List<decimal> linelist = lineid.Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries).ToList().Select(s => (decimal)Convert.ToInt32(s)).ToList();
                receiptDetails = receiptDetailDbs.GetByQuery(d => d.RECEIPT_ID == id && linelist.Contains(d.LINE_ID) && d.RECEIPT_STATUS_SC < ReceiptStatus.Received).ToList();
            }
            var results = _inboundInfoService.BatchReceiving(id, lineid, unity, wh);

            // The first failing result aborts the call with its message, after the whole list is
            // logged. No performance records are written in that case.
            if (results.Count > 0 && results.FirstOrDefault(s => s.IS_OK == "N") != null)
            {
                LogEx.LogError(results.JsonSerializer(false));
                throw new BusinessException(results.FirstOrDefault(s => s.IS_OK == "N").ERROR_MSG);
            }

            if (userEntitys.Count > 0)
            {
                // The receiving has already completed at this point. Failures here are only
                // logged, so the call still succeeds.
                try
                {
                    foreach (var li in receiptDetails)
                    {
                        var skuId = CommonMethod.GetSkuIDBySkuBarcode("IN", id, qcodb.OWNER_ID, li.SKU_ID, unity);
                        InsertUserPerformance(userEntitys, id, qcodb.EXTERNAL_RECEIPT_ID, qcodb.OWNER_ID, skuId,
                    "20", "IN", "RF", li.EXPECTED_QTY.GetValueOrDefault(), unity);
                    }
                }
                catch (Exception ex)
                {
                    LogEx.LogInfo(C.R("WebApiService_000009") + ex.Message);
                }
            }

        }
        public void AutoPutaway(string ids, string lineids, WHConfigQueryDTO wh, string externalids = "")
        {
            var results = new List<SyncResult>();
            var unity = UnityTool.GetUnityContainer(ref wh);
            if (string.IsNullOrEmpty(ids) && !string.IsNullOrEmpty(externalids))
            {
                var idsarr = _inboundInfoService.GetIdByExtID(unity, externalids).ToArray();
                if (idsarr.Length > 0)
                {
                    // Matching ids are joined as "R1,R2". When none match, ids keeps its empty
                    // value.
                    ids = string.Join(",", idsarr);
                }
            }
            results = _inboundInfoService.AutoPutaway(ids, lineids, wh);
            string returnMsg = string.Empty;
            // One successful result is enough to clear any error. The first error is raised only
            // when nothing succeeded, and an empty result list raises nothing.
            if (results.FirstOrDefault(s => s.IS_OK == "Y") != null)
            {
                returnMsg = "";
            }
            else if (results.FirstOrDefault(s => s.IS_OK == "N") != null)
            {
                returnMsg = results.FirstOrDefault(s => s.IS_OK == "N").ERROR_MSG;
            }
            if (!string.IsNullOrEmpty(returnMsg))
            {
                throw new BusinessException(returnMsg);
            }
        }
        public void CancelShippingOrder(string keyValuesjson, WHConfigQueryDTO wh, string externalids = "")
        {
            var results = new List<object[]>();
            var unity = UnityTool.GetUnityContainer(ref wh);
            string returnMsg = string.Empty;
            // Keys take priority over the external ids. If both are empty, an empty list is passed
            // on.
            if (!string.IsNullOrEmpty(keyValuesjson))//通过主键取消
            {
                results = JsonConvert.DeserializeObject<List<object[]>>(keyValuesjson);
            }
            else if (!string.IsNullOrEmpty(externalids))//通过外部单据取消
            {
                results = _outboundInfoService.GetIdByExtID(unity, externalids).Select(s => new object[] { s }).ToList();
            }

            returnMsg = _outboundInfoService.CancelOrder(results, unity, true, null, null, false, true);
            // A non-empty message from the cancel is raised as a BusinessException.
            if (!string.IsNullOrEmpty(returnMsg))
            {
                throw new BusinessException(returnMsg);
            }
        }

    }
}
