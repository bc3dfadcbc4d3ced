/*
 * Routes requests for warehouse documents to the inbound, outbound and inventory services, and
 * also converts customer SKUs and auto-receives return orders. Save and delete requests name an
 * operation and carry JSON, and each one runs against a container resolved from its warehouse
 * config. Receiving, putaway and cancellation accept either internal ids or external ids, which
 * are first turned into internal ids, and they report a failed result as a BusinessException.
 * ConvertCustomerSku fills missing system SKU ids on a shipping order from the customer's
 * sku_store rows. A scheduled job receives qualifying receipts using the shipment history of the
 * shipped orders that share their external id. State shared across calls lives in fields:
 * execResult, _isConvertValue and the cached inbound and outbound service instances.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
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
using SCM.WMS7.Service.Common.OMStatusHelper;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.ThirdPartyInterface;
using SCM.WMS7.Service.IService;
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
using SCM.WMS7.Service.Common.VasAppExtension;
using SCM.WMS7.Service.Common.VasRules;
using SCM.WMS7.Service.Common.VasRules.Receipt;
using SCM.WMS7.Service.Common.VasRules.Shippingorder;
using SCM.WMS7.DTO.WebAPIModels;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// Loads the sku_store rows for this order's customer and owner whose customer SKU id
        /// appears on any detail line; lines with an empty customer SKU add no id to the filter.
        /// The repository comes from the class-level unity field, not from a per-warehouse
        /// container.
        /// </summary>
        private List<sku_store> GetCustomerSku(ShippingOrderEditDTO shippingOrderEdit)
        {
            CrudRepositoryBase crudRepositoryBase = unity.Resolve<CrudRepositoryBase>();
            var customerSkuIds = shippingOrderEdit.ShippingOrderDetailList.Where(c => !string.IsNullOrEmpty(c.CUSTOMER_SKU_ID)).Select(c => c.CUSTOMER_SKU_ID);
            return crudRepositoryBase.GetByQuery<sku_store>(c => c.CUSTOMER_ID == shippingOrderEdit.CUSTOMER_ID
             && c.OWNER_ID == shippingOrderEdit.OWNER_ID
             && customerSkuIds.Contains(c.CUSTOMER_SKU_ID)).ToList();
        }

        /// <summary>
        /// Decides whether ConvertCustomerSku has any work. It returns true only when at least one
        /// line has no SKU_ID but does have a CUSTOMER_SKU_ID. A null or empty detail list returns
        /// false, so such orders skip the OWNER_ID and CUSTOMER_ID checks as well.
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
        /// Both ids are part of the sku_store lookup in GetCustomerSku, so an empty value is
        /// rejected before any query runs; OWNER_ID is checked first and is the only one reported
        /// if both are missing.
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

        /// <summary>
        /// Results of the most recent RECEIPT or SHIPPING_ORDER save. Each of those two operations
        /// replaces the list with a new one, and the other operations leave the previous list in
        /// place.
        /// </summary>
        public List<SyncResult> ExecResult
        {
            get
            {
                return execResult;
            }
        }

        /// <summary>
        /// Stored for later and passed on to OutboundInfoService during a SHIPPING_ORDER save, so
        /// it must be set before SaveJson is called for that operation.
        /// </summary>
        public void SetIsConvertValue(bool isConvertValue)
        {
            this._isConvertValue = isConvertValue;
        }

        public void SetAdditionalProcess(IAdditionProcessor<string> additionalProcess)
        {
            this.additionalProcess = additionalProcess;
        }

        /// <summary>
        /// Internal entry point that also returns the deserialized header DTOs. These are the same
        /// objects handed to the save call, and the list stays empty for every operation other than
        /// RECEIPT and SHIPPING_ORDER.
        /// </summary>
        public string SaveJsonAndOutDetail(string operation, string objlistjson, WHConfigQueryDTO wh, out List<object> obj)
        {
            return SaveJson2(operation, objlistjson, wh, out obj);
        }

        // 此方法为了满足内部调用，因为当前设计的BaseInfoService要对外提供webapi，不能对外提供详情行,内部如果要使用Saveson需要详情行，所以输出参数可以将详情返回
        private string SaveJson2(string operation, string objlistjson, WHConfigQueryDTO wh, out List<object> obj)
        {
            // Stays empty for the PACK, LOT_TEMPLATE, SKU and SKU_REPLENISHMENT operations and for
            // any unknown operation name, which makes the method return an empty string without
            // doing anything.
            var results = new List<object>();
            obj = new List<object>();
            // This local container is picked from wh and shadows the class-level unity field, so
            // every service and repository in this method resolves against the requested
            // warehouse.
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
                    // A fresh list is assigned before the save call so that ExecResult shows only
                    // this call's per-order outcomes.
                    execResult = new List<SyncResult>();
                    results = _inboundInfoService.SaveReceipt("", obj, unity, wh, res: execResult);
                    break;

                //*入库商品通知明细
                case "RECEIPT_DETAIL":
                    _inboundInfoService = unity.Resolve<InboundInfoService>();
                    var receiptDetailUnitOfWork = unity.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>();
                    // Turns off automatic change detection on the shared unit of work for this
                    // batch. Nothing is persisted until the explicit Commit at the end of the
                    // case, which also covers the receipt header update below.
                    receiptDetailUnitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;

                    var receiptDetailEditList = JsonConvert.DeserializeObject<List<ReceiptDetailEditDTO>>(objlistjson);
                    results = _inboundInfoService.SaveReceiptDetail("", receiptDetailEditList.ToList<object>(), null, unity, receiptDetailUnitOfWork, null, false, false, false);
                    #region 201906新增需求

                    // Runs only when every detail line carries the same IS_GENERATE_QC value. For
                    // example, lines with Y,Y give one distinct value and the header of the first
                    // line's RECEIPT_ID is set to Y, while lines with Y,N leave the header
                    // unchanged. An empty list gives a count of 0 and is skipped.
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
                    // The conversion flag is forwarded before the save, because the outbound
                    // service is a freshly resolved instance that does not share this object's
                    // field.
                    _outboundInfoService.SetIsConvertValue(this._isConvertValue);
                    results = _outboundInfoService.SaveShippingOrder("", obj, unity, wh, res: execResult);
                    break;

                //出库商品通知明细
                case "SHIPPING_ORDER_DETAIL":
                    _outboundInfoService = unity.Resolve<OutboundInfoService>();
                    var shippingOrderDetailUnitOfWork = unity.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>();
                    shippingOrderDetailUnitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
                    var shippingOrderDetailEditList = JsonConvert.DeserializeObject<List<ShippingOrderDetailEditDTO>>(objlistjson);
                    // Detail saves share one unit of work with change detection turned off, and
                    // the single Commit below writes every line together.
                    results = _outboundInfoService.SaveShippingOrderDetail("", shippingOrderDetailEditList.ToList<object>(), null, unity, shippingOrderDetailUnitOfWork, null, null, null, null);
                    shippingOrderDetailUnitOfWork.Commit();
                    break;

                //内部库存转移
                case "INV_OTRANSFER":
                    _invInfoService = unity.Resolve<InvInfoService>();
                    var orderlist = JsonConvert.DeserializeObject<List<InvOtransferEditDTO>>(objlistjson);
                    results = _invInfoService.SaveInvOtransfer(orderlist, wh);
                    break;

                // Appointment detail lines are saved through the inbound service on their own unit
                // of work, which is committed once all lines have been handled.
                case "RECEIPT_APPOINTMENT_DETAIL":
                    //添加此出来，发预约入库通知给客户
                    _inboundInfoService = unity.Resolve<InboundInfoService>();
                    var receiptAppDetailUnitOfWork = unity.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>();
                    receiptAppDetailUnitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
                    var receiptAppDetailEditList = JsonConvert.DeserializeObject<List<ReceiptAppointmentDetailEditDTO>>(objlistjson);
                    results = _inboundInfoService.SaveAppointmentDetail(receiptAppDetailEditList, unity, receiptAppDetailUnitOfWork);
                    receiptAppDetailUnitOfWork.Commit();
                    break;

                case "PACK":
                case "LOT_TEMPLATE":
                case "SKU":
                case "SKU_REPLENISHMENT":
                    break;
            }

            // Each result is cast to List<object>, and its second element is appended without a
            // separator. For example, results [[a,"OK1"],[b,"OK2"]] return "OK1OK2", and a null
            // second element adds nothing.
            string returnmsg = string.Empty;

            if (results != null && results.Count > 0)
            {
                foreach (List<object> li in results)
                {
                    returnmsg += li[1]?.ToString();
                }
            }
            return returnmsg;
        }
        public string SaveJson(string operation, string objlistjson, WHConfigQueryDTO wh = null)
        {
            // The discarded out list exists only to satisfy the SaveJson2 signature, since callers
            // of this method do not receive the detail objects.
            List<object> outdetaillist = new List<object>();//如果内部要使用需要用SaveJsonAndOutDetail
            return SaveJson2(operation, objlistjson, wh, out outdetaillist);
        }

        public void DeleteJson(string operation, string keyValuesjson, WHConfigQueryDTO wh, string externalid = "")
        {
            var results = new List<object[]>();
            // Both services are resolved up front because the external-id lookup below may need
            // either one before the operation switch runs.
            var unity = UnityTool.GetUnityContainer(ref wh);
            _inboundInfoService = unity.Resolve<InboundInfoService>();
            _outboundInfoService = unity.Resolve<OutboundInfoService>();
            // An external id is used only when no key JSON is supplied. The ids it matches are
            // wrapped as single-element arrays and serialized, so the code below deserializes both
            // inputs the same way. For example, ids R1 and R2 become [[R1],[R2]].
            if (string.IsNullOrEmpty(keyValuesjson) && !string.IsNullOrEmpty(externalid))
            {
                if (operation == "RECEIPT")
                {
                    keyValuesjson = _inboundInfoService.GetIdByExtID(unity, externalid).Select(s => new object[] { s }).ToList().JsonSerializer(false);
                }
                else if (operation == "SHIPPING_ORDER")
                {
                    keyValuesjson = _outboundInfoService.GetIdByExtID(unity, externalid).Select(s => new object[] { s }).ToList().JsonSerializer(false);
                }
            }
            // Each inner array holds the key values of one record to delete. For operations other
            // than RECEIPT and SHIPPING_ORDER, an external id alone leaves keyValuesjson empty.
            results = JsonConvert.DeserializeObject<List<object[]>>(keyValuesjson);
            switch (operation)
            {
                case "RECEIPT": //*入库通知
                    _inboundInfoService.DeleteReceipt(results, unity, true);
                    break;
                case "RECEIPT_DETAIL"://*入库商品
                    // Detail deletes share one unit of work with change detection off, and they
                    // are written by the single Commit that follows.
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

                // These configuration and inventory operations are accepted but do nothing here.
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
        /// <summary>
        /// Keys given in JSON take precedence over externalid. If both are empty, an empty list is
        /// passed on to the cancel call. This method reads the _inboundInfoService field as it is
        /// already set and does not resolve it itself.
        /// </summary>
        public void CancelReceipt(string keyValuesjson, WHConfigQueryDTO wh, string externalid = "")
        {
            var results = new List<object[]>();
            var unity = UnityTool.GetUnityContainer(ref wh);
            string returnMsg = string.Empty;
            if (!string.IsNullOrEmpty(keyValuesjson))//通过主键取消
            {
                results = JsonConvert.DeserializeObject<List<object[]>>(keyValuesjson);
            }
            else if (!string.IsNullOrEmpty(externalid))//通过外部单据取消
            {
                results = _inboundInfoService.GetIdByExtID(unity, externalid).Select(s => new object[] { s }).ToList();
            }

            // A non-empty message from the inbound service means the cancellation failed, and it
            // is raised as a BusinessException.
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


        /// <summary>
        /// Receives either all unreceived lines of a receipt or a chosen set of them. It then
        /// records user performance for the lines that were pending before receiving. A caller may
        /// pass its own inunity, otherwise a container is resolved from wh. It reads the
        /// _inboundInfoService field as it is already set.
        /// </summary>
        public void BatchReceivingMain(string id, string lineid, WHConfigQueryDTO wh, string externalid = "", List<string> userIds = null,
     IWmsWorkContext inunity = null)
        {
            var unity = inunity ?? UnityTool.GetUnityContainer(ref wh);
            if (string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(externalid))
            {
                // Only the first internal id matched by the external id is used.
                id = _inboundInfoService.GetIdByExtID(unity, externalid).FirstOrDefault();
            }
            List<DTOQueryUserInfo> userEntitys = new List<DTOQueryUserInfo>();
            // JudgeUserIDS validates the ids and fills userEntitys. If validation fails, the whole
            // operation stops before anything is received.
            if (!JudgeUserIDS(userIds, ref userEntitys))
            {
                throw new BusinessException(C.R("WebApiService_000008") + JsonConvert.JsonSerializer(userIds, false));
            }
            var receiptDBs = unity.Resolve<CrudRepository<receipt>>();
            var receiptDetailDbs = unity.Resolve<CrudRepository<receipt_detail>>();
            var qcodb = receiptDBs.GetByID(id);
            List<receipt_detail> receiptDetails = new List<receipt_detail>();
            // The pending lines are read before BatchReceiving runs, so the list still holds lines
            // whose status is below Received. An empty lineid or "0" selects every such line.
            if (string.IsNullOrEmpty(lineid) || lineid.Equals("0"))
            {
                receiptDetails = receiptDetailDbs.GetByQuery(q => q.RECEIPT_ID == id && q.RECEIPT_STATUS_SC < ReceiptStatus.Received).ToList();
            }
            else
            {
                // lineid is a comma-separated list of integers, converted to decimal to match
                // LINE_ID. For example, "1,,3" gives [1, 3] because empty entries are dropped. A
                // non-integer entry throws a FormatException.
                List<decimal> linelist = lineid.Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries).ToList().Select(s => (decimal)Convert.ToInt32(s)).ToList();
                receiptDetails = receiptDetailDbs.GetByQuery(d => d.RECEIPT_ID == id && linelist.Contains(d.LINE_ID) && d.RECEIPT_STATUS_SC < ReceiptStatus.Received).ToList();
            }
            var results = _inboundInfoService.BatchReceiving(id, lineid, unity, wh);

            // The first result with IS_OK "N" aborts the method: all results are logged and that
            // result's ERROR_MSG is thrown. Results marked Y are ignored here.
            if (results.Count > 0 && results.FirstOrDefault(s => s.IS_OK == "N") != null)
            {
                LogEx.LogError(results.JsonSerializer(false));
                throw new BusinessException(results.FirstOrDefault(s => s.IS_OK == "N").ERROR_MSG);
            }

            // Performance is recorded only when users were supplied, with one entry per pending
            // line using its expected quantity (0 when null). The SKU id is resolved through
            // CommonMethod.GetSkuIDBySkuBarcode.
            if (userEntitys.Count > 0)
            {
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
                    // Failures while recording performance are only logged. By this point the
                    // receipt has already been received, so they do not undo or fail the
                    // receiving.
                    LogEx.LogInfo(C.R("WebApiService_000009") + ex.Message);
                }
            }

        }
        public void AutoPutaway(string ids, string lineids, WHConfigQueryDTO wh, string externalids = "")
        {
            var results = new List<SyncResult>();
            var unity = UnityTool.GetUnityContainer(ref wh);
            // External ids are turned into a comma-separated id list only when ids is empty. For
            // example, matches R1 and R2 give "R1,R2". This method reads the _inboundInfoService
            // field as it is already set.
            if (string.IsNullOrEmpty(ids) && !string.IsNullOrEmpty(externalids))
            {
                var idsarr = _inboundInfoService.GetIdByExtID(unity, externalids).ToArray();
                if (idsarr.Length > 0)
                {
                    ids = string.Join(",", idsarr);
                }
            }
            results = _inboundInfoService.AutoPutaway(ids, lineids, wh);
            string returnMsg = string.Empty;
            // A single Y result clears the message even if other results are N. An error is thrown
            // only when no result is Y and at least one is N. An empty result list throws nothing.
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
        /// <summary>
        /// Keys given in JSON take precedence over externalids. If both are empty, CancelOrder
        /// receives an empty list. This method reads the _outboundInfoService field as it is
        /// already set.
        /// </summary>
        public void CancelShippingOrder(string keyValuesjson, WHConfigQueryDTO wh, string externalids = "")
        {
            var results = new List<object[]>();
            var unity = UnityTool.GetUnityContainer(ref wh);
            string returnMsg = string.Empty;
            if (!string.IsNullOrEmpty(keyValuesjson))//通过主键取消
            {
                results = JsonConvert.DeserializeObject<List<object[]>>(keyValuesjson);
            }
            else if (!string.IsNullOrEmpty(externalids))//通过外部单据取消
            {
                results = _outboundInfoService.GetIdByExtID(unity, externalids).Select(s => new object[] { s }).ToList();
            }

            // A non-empty message from CancelOrder is treated as failure and thrown.
            returnMsg = _outboundInfoService.CancelOrder(results, unity, true, null, null, false, true);
            if (!string.IsNullOrEmpty(returnMsg))
            {
                throw new BusinessException(returnMsg);
            }
        }

        /// <summary>
        /// 转换客户SKU
        /// </summary>
        /// <param name="shippingOrderEdit"></param>
        public void ConvertCustomerSku(ShippingOrderEditDTO shippingOrderEdit)
        {
            // The order is returned unchanged unless some line has a customer SKU but no system
            // SKU. Only then are OWNER_ID and CUSTOMER_ID required.
            if (!IsNeedConvert(shippingOrderEdit))
            {
                return;
            }
            CheckRequired(shippingOrderEdit);
            var skuStores = GetCustomerSku(shippingOrderEdit);
            // Only lines without SKU_ID are filled, each with the first store row that matches
            // owner, customer and customer SKU. Lines with no match, or with no customer SKU, get
            // null.
            shippingOrderEdit.ShippingOrderDetailList.Where(c => string.IsNullOrEmpty(c.SKU_ID)).ForEach(item =>
            {
                item.SKU_ID = skuStores.FirstOrDefault(c => c.OWNER_ID == shippingOrderEdit.OWNER_ID
                                                            && c.CUSTOMER_ID == shippingOrderEdit.CUSTOMER_ID
                                                            && c.CUSTOMER_SKU_ID == item.CUSTOMER_SKU_ID)?.SKU_ID;
            });
            // Lines that still have a customer SKU but no system SKU are reported together. For
            // example, lines C1 and C2 with only C1 in sku_store get C1's SKU_ID filled, and then
            // an exception is thrown naming C2.
            var errorData = shippingOrderEdit.ShippingOrderDetailList.Where(c => string.IsNullOrEmpty(c.SKU_ID) && !string.IsNullOrEmpty(c.CUSTOMER_SKU_ID));
            if(errorData.Any())
            {
                var notExistSkus= string.Join(",", errorData.Select(c => c.CUSTOMER_SKU_ID).ToList());
                throw new BusinessException(C.R("CUSTOMER_SKU_ID") + notExistSkus + C.R("不存在"));
            }
        }
        /// <summary>
        /// 该任务是把满足条件的的入库通知单更新为已完成状态
        /// 换言之，当客户无法传输入库完成信息时，WMS定时更新入库通知单使入库流水完整（如销售退货）
        /// 此时入库通知单类型请加入到<see cref="WmsAutomaticReceivingOrderTypes"/>配置参数中
        /// </summary>
        /// <param name="orderType">入库类型</param>
        /// <param name="transactionId">跟踪号</param>
        public void WmsShippingOrderAutomatiReceiving(List<string> orderType, String transactionId)
        {
            // Log entries written during this run carry the supplied transaction id.
            LogEx.SetTransactionId(transactionId);
            var _CrudRepositoryBase = unity.Resolve<CrudRepositoryBase>();
            try
            {
                // Selects receipts of the configured types that have status code 10 and R_UDF20
                // set to "N". Setting R_UDF20 to "Y" further down is what stops a receipt from
                // being picked up again.
                var rdata = _CrudRepositoryBase.GetByQuery<v_receipt_list>(o =>
                    orderType.Contains(o.RECEIPT_TYPE_SC) && // 单据类型包括配置文件中
                    o.RECEIPT_STATUS_SC == 10 &&
                    o.R_UDF20 == "N"); // 未生成

                if (!rdata.Any())
                {
                    LogEx.LogInfo(string.Format(C.R("WebApiOutboundService_000026"), orderType.JsonSerializer(false)));
                    return;
                }
                // Distinct, non-empty external receipt ids. Each one is matched against shipping
                // orders with the same EXTERNAL_ORDER_ID.
                var receiptExId2s = rdata.Select(r => r.EXTERNAL_RECEIPT_ID).Distinct().Where(r => !string.IsNullOrEmpty(r)).ToList();
                if (receiptExId2s == null || !receiptExId2s.Any())
                {
                    LogEx.LogInfo(C.R("WebApiOutboundService_000027"));
                    return;
                }
                // Only shipping orders that are Shipped or Closed count as a source of received
                // quantities.
                var orderData = _CrudRepositoryBase.GetByQuery<shipping_order>(o =>
                                     receiptExId2s.Contains(o.EXTERNAL_ORDER_ID) && // 外部单号
                                     (o.ORDER_STATUS_SC == OrderStatus.Shipped || o.ORDER_STATUS_SC == CommonStatus.Closed));// 出库状态为出库完成或关闭
                if (!orderData.Any())
                {
                    LogEx.LogInfo(string.Format(C.R("WebApiOutboundService_000028"), receiptExId2s.JsonSerializer(false))); 
                    return;
                }
                //关联入库单和出库单
                var shippingOrderIds = orderData.Select(s => s.SHIPPING_ORDER_ID).ToList();
                var shippingDetailData = _CrudRepositoryBase.GetByQuery<shipping_order_detail>(s => shippingOrderIds.Contains(s.SHIPPING_ORDER_ID));
                // Shipment history for all matched orders is loaded once here and filtered per
                // order line inside the loop.
                var shippingDetailHistory = _CrudRepositoryBase.GetByQuery<shipping_detail_history>(s => shippingOrderIds.Contains(s.SHIPPING_ORDER_ID));
                if (!shippingDetailData.Any())
                {
                    LogEx.LogInfo(string.Format(C.R("WebApiOutboundService_000029"), shippingOrderIds.JsonSerializer(false)));
                    return;
                }
                unity.Resolve<InboundInfoService>();
                var receivingProcess = unity.Resolve<SCM.WMS7.Service.Common.Processor.DetailProcessor.ReceivingProcessor>();
                foreach (var item in rdata)
                {
                    //入库单
                    var shippingOrder = orderData.FirstOrDefault(s => s.EXTERNAL_ORDER_ID == item.EXTERNAL_RECEIPT_ID);
                    if (shippingOrder == null)
                    {
                        LogEx.LogInfo(string.Format(C.R("WebApiOutboundService_000030"), string.Join(", ", receiptExId2s)));
                        continue;
                    }

                    var receiptDetailData = _CrudRepositoryBase.GetByQuery<receipt_detail>(r => r.RECEIPT_ID == item.RECEIPT_ID);
                    if (!receiptDetailData.Any())
                    {
                        LogEx.LogInfo(string.Format(C.R("WebApiOutboundService_000031"), item.RECEIPT_ID));
                        continue;
                    }
                    var receiptLineIds = receiptDetailData.Select(r => r.EXTERNAL_LINE_ID).ToList();
                    List<string> errorResult = new List<string>();
                    // Keeps the order lines of this shipping order whose external line id appears
                    // on some line of the receipt. The two documents are linked line by line
                    // through EXTERNAL_LINE_ID.
                    var orderDetails = shippingDetailData?.FindAll(d => d.SHIPPING_ORDER_ID == shippingOrder.SHIPPING_ORDER_ID && receiptLineIds.Contains(d.EXTERNAL_LINE_ID));
                    if (orderDetails == null || !orderDetails.Any())
                    {
                        LogEx.LogInfo(string.Format(C.R("WebApiOutboundService_000032"), shippingOrder.SHIPPING_ORDER_ID));
                        continue;
                    }
                    // All lines of one receipt are received inside a single database transaction
                    // on _unitofWork, so either the receipt is received in full or none of its
                    // lines are.
                    using (var heldtx = _unitofWork.DataContext.Database.BeginTransaction())
                    {
                        try
                        {
                            foreach (var receiptDetail in receiptDetailData)
                            {
                                try
                                {
                                    // Each receipt line needs a matching order line and at least
                                    // one shipment history row. Otherwise the exception is caught
                                    // below and recorded as an error for this receipt.
                                    var orderDetail = orderDetails.FirstOrDefault(d => d.EXTERNAL_LINE_ID == receiptDetail.EXTERNAL_LINE_ID);
                                    if (orderDetail == null)
                                    {
                                        throw new BusinessException(string.Format(C.R("WebApiOutboundService_000033"), receiptDetail.EXTERNAL_LINE_ID));
                                    }

                                    //获取履历数据
                                    var hisSysVoucherH = shippingDetailHistory?.FindAll(s => orderDetail.LINE_ID == s.ORDER_LINE_ID && s.SHIPPING_ORDER_ID == orderDetail.SHIPPING_ORDER_ID);
                                    if (hisSysVoucherH == null || !hisSysVoucherH.Any())
                                    {
                                        throw new BusinessException(string.Format(C.R("WebApiOutboundService_000034"), orderDetail.SHIPPING_ORDER_ID, receiptDetail.EXTERNAL_LINE_ID));
                                    }

                                    var rHistoryList = new List<ReceiptDetailHistoryEditDTO>();
                                    foreach (var hisItem in hisSysVoucherH)
                                    {
                                        // Each shipment history row becomes one receipt history
                                        // row. It keeps the mapped fields, is re-keyed to this
                                        // receipt and line, gets a new GUID and takes the order
                                        // line's location. For example, two history rows for one
                                        // order line produce two receipt history rows.
                                        var receiptDetailHistory = hisItem.MapData(new ReceiptDetailHistoryEditDTO());
                                        receiptDetailHistory.RECEIPT_ID = item.RECEIPT_ID;
                                        receiptDetailHistory.RECEIPT_LINE_ID = receiptDetail.LINE_ID;
                                        receiptDetailHistory.GUID = Guid.NewGuid().ToString("N");// 随机数
                                        receiptDetailHistory.LOC = orderDetail.LOC;
                                        // Each history row is received with the quantity shipped
                                        // on that row. A missing shipped quantity becomes 0.
                                        receiptDetailHistory.RECEIVED_QTY = hisItem.SHIPPED_QTY.GetValueOrDefault();
                                        receiptDetailHistory.RECEIPT_DATE = DateTime.Now;
                                        // User fields carried over by MapData are cleared before
                                        // AutoFillModelData fills in the row's own model data.
                                        receiptDetailHistory.ClearInDtoUserInfo();
                                        AutoFillModelData(receiptDetailHistory);
                                        rHistoryList.Add(receiptDetailHistory);
                                    }
                                    // The processor must be initialised with the receipt line
                                    // before its history rows are set, and only then executed. The
                                    // same instance is reused for every line.
                                    receivingProcess.Init(receiptDetail);
                                    receivingProcess.SetProcessData(rHistoryList);
                                    receivingProcess.Exceute();
                                }
                                catch (Exception exception)
                                {
                                    var errorMsg = string.Format(C.R("WebApiOutboundService_000035"),receiptDetail.RECEIPT_ID,receiptDetail.LINE_ID, exception.Message);
                                    errorResult.Add(errorMsg);
                                    LogEx.LogInfo(errorMsg);
                                    // The first failing line stops processing of the remaining
                                    // lines of this receipt, and its message is kept in
                                    // errorResult.
                                    break;
                                }
                            }
                            // If any line failed, everything done for this receipt is rolled back.
                            // Otherwise the unit of work is saved first, inside the open
                            // transaction, and then the transaction is committed.
                            if (errorResult.Any())
                            {
                                heldtx.Rollback();
                            }
                            else
                            {
                                _unitofWork.Commit();
                                heldtx.Commit();
                            }

                        }
                        catch (Exception exception)
                        {
                            // Any other error rolls back this receipt and is rethrown. The outer
                            // catch then ends the whole run, so later receipts are not processed.
                            heldtx.Rollback();
                            var errorMsg = string.Format(C.R("WebApiOutboundService_000036"),item.RECEIPT_ID, exception.Message);
                            errorResult.Add(errorMsg);
                            throw new BusinessException(errorMsg);
                        }
                    }
                    // Outcome of this receipt: on failure the remark lists the errors and R_UDF20
                    // stays "N" so the receipt is tried again. On success R_UDF20 becomes "Y".
                    // This update is committed separately from the receiving transaction.
                    var ruData = _CrudRepositoryBase.Get<receipt_udf>(ru => ru.RECEIPT_ID == item.RECEIPT_ID); 

                    if (errorResult.Any())
                    {
                        ruData.R_REMARK = string.Format(C.R("WebApiOutboundService_000037"), item.RECEIPT_ID, string.Join(", ", errorResult));
                    }
                    else
                    {
                        ruData.R_UDF20 = "Y";
                        ruData.R_REMARK = string.Format(C.R("WebApiOutboundService_000038"), item.RECEIPT_ID);
                    }
                    AutoFillModelData(ruData);
                    _CrudRepositoryBase.Update(ruData);
                    _unitofWork.Commit();
                }
            }
            catch (Exception ex)
            {
                // Exceptions from any step are only logged, so the scheduled caller never sees a
                // failure. The completion message below is written in every case.
                LogEx.LogInfo(string.Format(C.R("WebApiOutboundService_000039"), ex.Message));
            }
            LogEx.LogInfo(C.R("WebApiOutboundService_000040"));
        }
    }
}
