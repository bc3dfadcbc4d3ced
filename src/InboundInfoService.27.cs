/*
 * Saves inbound receipts and copies existing ones. SaveReceipt sorts incoming ReceiptEditDTO
 * objects into new orders and updates to existing orders, checking each update against the stored
 * receipt. It then passes both groups to the ReceiptAppService resolved for the current warehouse,
 * and returns only the failures. CopyReceiptInfo rebuilds a stored receipt with its lines as a
 * fresh New order under a newly generated number, and saves it through a SaveReceipt overload.
 * ReceiptToConvertValue turns receipt type codes or descriptions into codes with a single lookup
 * against the system code table.
 */
using Dapper;
using Panda.DynamicWebApi.Attributes;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Inbound;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.InventoryManagement;
using SCM.WMS7.Service.Labor;
using SCM.WMS7.Service.Mobile;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using Quantum.Framework;
using Quantum.Framework.Auth;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.DTO.Other.PIM;
using SCM.WMS7.DTO.Enum.PIM;
using SCM.WMS7.Service.WarehouseManagement;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.Contract.RoleManage.WHConfig.Parma;
using SCM.Contract.WebApi.Mobile;
using SCM.WMS7.DTO.Data;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 订单基本信息服务操作
    /// </summary>
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        /// <summary>
        /// 代入库订单保存
        /// </summary>
        /// <param name="operation">操作</param>
        /// <param name="objectList">要保存的对象数据</param>
        public List<object> SaveReceipt(string operation, List<object> objectList, bool isNullSet = true)
        {
            // Any operation name containing "DTO" skips the new-or-update sorting below, so every
            // object in the list is saved as a new import.
            var isDTO = operation.Contains("DTO") ? true : false;
            var orders = new List<ReceiptEditDTO>();
            var orderUpdates = new List<ReceiptEditDTO>();
            WHConfigQueryDTO whConfig = null;
            // The warehouse config is captured inside the child scope because the app service
            // resolved after the scope ends is chosen by it.
            using (var workContextScope = UnityTool.GetCreateChildContainer())
            {
                var work = workContextScope.WorkContext as IWmsWorkContext;
                whConfig = CommonMethod.GetWh(work);

                // An empty list also takes the else branch, which then adds nothing.
                if (objectList.Count > 0 && !isDTO)
                {
                    foreach (var o in objectList)
                    {
                        var order = o as ReceiptEditDTO;
                        if (order == null) continue;
                        // Only an order with no RECEIPT_ID and a blank or New status is treated as
                        // a new order; anything else goes through the update checks.
                        if ((string.IsNullOrWhiteSpace(order.RECEIPT_STATUS_SC)
                            || order.RECEIPT_STATUS_SC == ReceiptStatus.New.ToString())
                            && string.IsNullOrEmpty(order.RECEIPT_ID))
                        {
                            orders.Add(order);
                        }
                        else
                        {
                            var receiptCrud = work.Resolve<CrudRepository<receipt>>();
                            var isWebInvoke = !string.IsNullOrEmpty(order.RECEIPT_ID);
                            var receiptEditDto = new ReceiptEditDTO();
                            // The SYS-10015 setting is read with the OWNER_ID of the DTO just
                            // created, before any stored data has been mapped into it.
                            var settingMode = CacheMethod.GetSetting("SYS-10015", receiptEditDto.OWNER_ID, work);
                            //如果当前操作是前台页面操作
                            if (isWebInvoke)
                            {
                                // An ID that has no stored receipt is handled as a new order with
                                // that ID, not as an update.
                                var oldOrder = receiptCrud.GetByID(order.RECEIPT_ID);
                                if (oldOrder == null)
                                {
                                    orders.Add(order);
                                    continue;
                                }

                                // The stored header, arrival, transport and trade partner data are
                                // layered into one DTO, which serves as the baseline for merging
                                // or comparing.
                                WmsAutoMapper.Mapper.Map(oldOrder, receiptEditDto);
                                WmsAutoMapper.Mapper.Map(oldOrder.receipt_arrival, receiptEditDto);
                                WmsAutoMapper.Mapper.Map(oldOrder.receipt_transport, receiptEditDto);
                                WmsAutoMapper.Mapper.Map(oldOrder.receipt_trade_partner, receiptEditDto);

                                // A receipt still in New status is merged rather than compared:
                                // the incoming values are laid over the stored ones and queued as
                                // the update.
                                if (receiptEditDto.RECEIPT_STATUS_SC == OrderStatus.New.ToString())
                                {
                                    // An empty stored line list becomes null, so the merged DTO
                                    // holds no detail list rather than an empty one.
                                    if (receiptEditDto.ReceiptDetailList != null && !receiptEditDto.ReceiptDetailList.Any())
                                    {
                                        receiptEditDto.ReceiptDetailList = null;
                                    }

                                    // isNullSet is passed on and controls how Extend handles null
                                    // values in the incoming order.
                                    receiptEditDto.Extend(order, isNullSet: isNullSet);

                                    //判断是否根据重量体积计算表计算价格
                                    if (settingMode != null && !string.IsNullOrEmpty(settingMode.VALUE) && settingMode.VALUE == "Y")
                                    {
                                        receiptEditDto.TOTAL_GROSS_WGT = oldOrder.TOTAL_GROSS_WGT ?? 0;
                                        receiptEditDto.TOTAL_NET_WGT = oldOrder.TOTAL_NET_WGT ?? 0;
                                        receiptEditDto.TOTAL_VOLUME = oldOrder.TOTAL_VOLUME ?? 0;
                                    }

                                    orderUpdates.Add(receiptEditDto);
                                    continue;
                                }

                                //判断是否根据重量体积计算表计算价格
                                if (settingMode != null && !string.IsNullOrEmpty(settingMode.VALUE) && settingMode.VALUE == "Y")
                                {
                                    receiptEditDto.TOTAL_GROSS_WGT = oldOrder.TOTAL_GROSS_WGT ?? 0;
                                    receiptEditDto.TOTAL_NET_WGT = oldOrder.TOTAL_NET_WGT ?? 0;
                                    receiptEditDto.TOTAL_VOLUME = oldOrder.TOTAL_VOLUME ?? 0;
                                }

                            }

                            // The stored user-defined fields are mapped in too, so the edit check
                            // below compares them as well.
                            var oldUdf = work.Resolve<CrudRepository<receipt_udf>>().GetByID(receiptEditDto.RECEIPT_ID);
                            WmsAutoMapper.Mapper.Map(oldUdf, receiptEditDto);
                            receiptEditDto.OWNER_ID = receiptEditDto.OWNER_ID ;

                            // For a receipt past New, the incoming order is checked against the
                            // stored baseline. An empty result means the edit is allowed, and the
                            // incoming order itself, not the merged DTO, is queued.
                            var result = CommonMethod.CheckIsEditData<ReceiptEditDTO>(work, receiptEditDto, order, "");
                            if (result.Count == 0) 
                            {
                                orderUpdates.Add(order);
                            }
                            else
                            {
                                // The first rejected edit returns its messages at once, so nothing
                                // collected so far in this call is saved.
                                return result;
                            }

                        }
                    }
                }
                else
                {
                    foreach (var o in objectList)
                    {
                        var order = o as ReceiptEditDTO;
                        if (order == null) continue;
                        // Every object on this path is marked as coming from import before it is
                        // queued for creation.
                        order.RECEIPT_FROM_SC = "FromImport";

                        orders.Add(order);
                    }
                }
            }

            var receiptAppService = UnityTool.GetUnityContainer(whConfig).Resolve<ReceiptAppService>();

            if (orderUpdates.Count > 0)
            {
                var receiptIds = orderUpdates.Select(n => n.RECEIPT_ID).ToList();
                var receiptRelated = unity.Resolve<CacheReceiptRelatedData>();
                var receipts = new List<receipt>();
                // Fill loads the stored receipts for the queued update IDs. Any update whose ID is
                // not returned is moved to the create list. For example, with 3 update IDs and 2
                // receipts found, the unmatched DTO is created instead of edited.
                receiptRelated.Fill(receiptIds, receipts);
                if (receipts.Count != receiptIds.Count)
                {
                    receiptIds = receipts.Select(n => n.RECEIPT_ID).ToList();
                    var notMatchedEdits = orderUpdates.Where(n => !receiptIds.Contains(n.RECEIPT_ID)).ToList();
                    orderUpdates.RemoveAll(notMatchedEdits);
                    orders.AddRange(notMatchedEdits);
                }
            }

            foreach (var dto in orders)
            {
                // PIM data is saved for each new order before creation, with the last flag true;
                // updates later pass false.
                CommonMethod.SaveDtoInfoPIM(dto, dto.RECEIPT_TYPE_SC, dto.SKU_OWNER_ID, "Receipt", CommonMethod.BuildReceiptPimDtoField(), true);
            }
  
            // Creation results start the result list; edit and overload results are appended to
            // it.
            var resultInfos = receiptAppService.CreateReceiptAsPossible(orders, operation);

            if (orderUpdates.Count > 0)
            {
                // If any update has no lines, all updates are edited at header level; only when
                // every update carries lines are they resaved through the overload.
                if (orderUpdates.Any(a => a.ReceiptDetailList == null || !a.ReceiptDetailList.Any()))
                {
                    foreach (var dto in orderUpdates)
                    {
                        CommonMethod.SaveDtoInfoPIM(dto, dto.RECEIPT_TYPE_SC, dto.SKU_OWNER_ID, "Receipt", CommonMethod.BuildReceiptPimDtoField(),false);
                    }

                    resultInfos.AddRange(receiptAppService.EditReceiptAsPossible(orderUpdates));
                }
                else
                {
                    var result0 = SaveReceipt("", orderUpdates.Select(s => s as object).ToList(), unity, null, false, null, true);
                    if (result0.Any())
                    {
                        // Each overload failure is a list whose first item is the DTO, used for
                        // DATA_ID when it is a ReceiptEditDTO, and whose last item is the error
                        // message.
                        resultInfos.AddRange(result0.Select(s => new SyncResult
                        {
                            IS_OK = "N",
                            DATA_ID = (s as List<object>).First() is ReceiptEditDTO ordersResult ? ordersResult.RECEIPT_ID : "",
                            ERROR_MSG = (s as List<object>).Last().ToString()
                        }).ToList());
                    }

                }
            }

            // Only failed results are returned, each as a two-item list of DATA and ERROR_MSG; an
            // empty list means every order was saved.
            return resultInfos.Where(w => w.IS_OK == "N").Select(n => new List<object> { n.DATA, n.ERROR_MSG }).ToList<object>();
        }


        /// <summary>
        /// 复制订单信息
        /// </summary>
        public string CopyReceiptInfo(string id, ref string newId)
        {
            string error = string.Empty;
            var list = new List<object>();
            var receiptCopyInfo = new ReceiptEditDTO();
            var unity = UnityTool.GetUnityContainer();
            var crud = unity.Resolve<CrudRepository<receipt>>();
            var crudOwner = unity.Resolve<CrudRepository<owner>>();
            var crudUdf = unity.Resolve<CrudRepository<receipt_udf>>();
            var crudDetail = unity.Resolve<CrudRepository<receipt_detail>>();
            var crudDetailLot = unity.Resolve<CrudRepository<receipt_detail_lot>>();
            var crudDetailUdf = unity.Resolve<CrudRepository<receipt_detail_udf>>();
            var inboundMethod = unity.Resolve<InboundCommonMethod>();
            // The header, transport, trade partner and UDF data of the source receipt are gathered
            // into one DTO that becomes the copy.
            var receiptInfo = crud.GetByID(id);
            WmsAutoMapper.Mapper.Map(receiptInfo, receiptCopyInfo);
            WmsAutoMapper.Mapper.Map(receiptInfo.receipt_transport, receiptCopyInfo);
            WmsAutoMapper.Mapper.Map(receiptInfo.receipt_trade_partner, receiptCopyInfo);
            var receiptUdf = crudUdf.GetByID(id);
            WmsAutoMapper.Mapper.Map(receiptUdf, receiptCopyInfo);
            var ownerInfo = crudOwner.GetByID(receiptInfo.OWNER_ID);
            var detailCopyInfoList = new List<ReceiptDetailEditDTO>();
            ReceiptDetailEditDTO detailCopyInfo = null;
            // Each line is loaded along with its lot and UDF rows, which are keyed by receipt ID
            // and LINE_ID.
            var receiptDetails = crudDetail.GetByQuery(q => q.RECEIPT_ID == id, true);
            foreach (var rdetailInfo in receiptDetails)
            {
                detailCopyInfo = new ReceiptDetailEditDTO();
                WmsAutoMapper.Mapper.Map(rdetailInfo, detailCopyInfo);
                var detailLot = crudDetailLot.GetByID(id, rdetailInfo.LINE_ID);
                WmsAutoMapper.Mapper.Map(detailLot, detailCopyInfo);
                var detailUdf = crudDetailUdf.GetByID(id, rdetailInfo.LINE_ID);
                WmsAutoMapper.Mapper.Map(detailUdf, detailCopyInfo);
                // Progress on the line is cleared: quantities handled so far, LPN and case IDs,
                // receipt date and distribution status, so the copied line starts as New.
                detailCopyInfo.RECEIPT_STATUS_SC = CommonStatus.New.ToString();
                detailCopyInfo.PALLETIZED_QTY = 0;
                detailCopyInfo.RECEIVED_QTY = 0;
                detailCopyInfo.REJECTED_QTY =0M;
                detailCopyInfo.PREQC_QTY = 0M;
                detailCopyInfo.LPN_ID = string.Empty;
                detailCopyInfo.CASE_ID = string.Empty;
                detailCopyInfo.RECEIPT_DATE = null;
                detailCopyInfo.DISTRIBUTE_STATUS_SC = ProcessStatus.New;
                // The expected quantity is divided by the pack quantity, e.g. 120 with PACK_QTY 12
                // becomes 10.
                detailCopyInfo.EXPECTED_QTY = detailCopyInfo.EXPECTED_QTY / detailCopyInfo.PACK_QTY.GetDecValue();
                detailCopyInfoList.Add(detailCopyInfo);
            }
            receiptCopyInfo.ReceiptDetailList = detailCopyInfoList;
            // The new ID is the owner's ASN_ALPHA_PREFIX, or "" when the owner is not found,
            // followed by the next number from the "RECEIPT" sequence.
            receiptCopyInfo.RECEIPT_ID = (ownerInfo==null?"":ownerInfo.ASN_ALPHA_PREFIX) + NextNumGenService.GetInstance().GenNextNumStr("RECEIPT");
            receiptCopyInfo.RECEIPT_STATUS_SC = CommonStatus.New.ToString();
            receiptCopyInfo.RECEIPT_FROM_SC = "FromManual";
            // newId is set before the save, so the caller gets the generated ID even when the save
            // reports errors.
            newId = receiptCopyInfo.RECEIPT_ID;//返回新复制出来的ID
            receiptCopyInfo.EXTERNAL_RECEIPT_ID = string.Empty;
            receiptCopyInfo.EXTERNAL_RECEIPT_ID2 = string.Empty;
            receiptCopyInfo.INBOUND_ID = string.Empty;
            // Header totals, external IDs and workflow dates are cleared so the copy does not
            // carry over amounts or history from the source.
            receiptCopyInfo.TOTAL_AMOUNT = 0M;
            receiptCopyInfo.TOTAL_EXPECTED_QTY = 0M;
            receiptCopyInfo.TOTAL_GROSS_WGT = 0M;
            receiptCopyInfo.TOTAL_NET_WGT = 0M;
            receiptCopyInfo.TOTAL_PUTAWAY_QTY = 0M;
            receiptCopyInfo.TOTAL_RECEIVED_QTY = 0M;
            receiptCopyInfo.TOTAL_REJECTED_QTY = 0M;
            receiptCopyInfo.TOTAL_VOLUME = 0M;
            receiptCopyInfo.RECEIPT_DATE = null;
            receiptCopyInfo.EXPENSE_CHARGE_DATE = null;

            receiptCopyInfo.PT_STATUS_SC = CommonStatus.New.ToString();
            receiptCopyInfo.IS_APPOINTMENT = "N";
            receiptCopyInfo.ACTUAL_ARRIVAL_DATE = null;
            receiptCopyInfo.ARRIVAL_CONFIRM_DATE = null;
            receiptCopyInfo.CLOSED_DATE = null;
            receiptCopyInfo.EXPECTED_ARRIVAL_DATE = null;
            receiptCopyInfo.CREATED_DATE = null;
            //保存订单
            list.Add(receiptCopyInfo);
            // The copy goes through the SaveReceipt overload as a single-item list.
            var result = SaveReceipt("", list, unity, null, false, null, true);
            if (result != null && result.Count > 0)
            {
                foreach (List<object> item in result)
                {
                    // Each result holds its error text at index 1, and all of them are joined into
                    // one string.
                    error += item[1]?.ToString();
                }
            }
            // Operation history is recorded against the source receipt, with the new ID added to
            // the message, only when no error text came back.
            if (string.IsNullOrEmpty(error))
            {
                //保存操作历史
                ReceiptOperationNew(id, "InboundInfoService_000333", "{1}"+newId, "InboundInfoService_000001", null, null);
            }
            return error;
        }


        /// <summary>
        /// 入库类转换
        /// </summary>
        private void ReceiptToConvertValue(List<ReceiptEditDTO> orders, CrudRepositoryBase crud)
        {
            // Conversion runs only while _isConvertValue is false.
            if (_isConvertValue == false)
            {
                var orderTypes = orders.Select(n => n.RECEIPT_TYPE_SC).Distinct().ToArray();
                // One query loads every ReceiptType code whose code, Chinese description or
                // English description matches any distinct type in the batch, so there is no
                // lookup per order.
                var codes =crud.GetQueryableByQuery<sys_code_detail>(n => n.SYS_CODE_TYPE == "ReceiptType" && (orderTypes.Contains(n.SYS_CODE) || orderTypes.Contains(n.SYS_CODE_DESCR_CH) || orderTypes.Contains(n.SYS_CODE_DESCR_EN))).ToList();
                foreach (var item in orders)
                {
                    // A code match is preferred, then the Chinese description, then the English
                    // one. An order with no match keeps its value unchanged; a matched one gets
                    // the canonical SYS_CODE.
                    var code = codes.FirstOrDefault(n => n.SYS_CODE == item.RECEIPT_TYPE_SC) ?? codes.FirstOrDefault(n => n.SYS_CODE_DESCR_CH== item.RECEIPT_TYPE_SC)  ?? codes.FirstOrDefault(n => n.SYS_CODE_DESCR_EN == item.RECEIPT_TYPE_SC);
                    if (code != null)
                    {
                        item.RECEIPT_TYPE_SC = code.SYS_CODE;
                    }
                }
            }
        }

    }
}
