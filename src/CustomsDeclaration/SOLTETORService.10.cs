using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.AppCommon;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Exceptions;
using SCM.Contract.Configration.IService;
using SCM.Contract.RoleManage;
using SCM.Contract.RoleManage.Service;
using SCM.Contract.WMS7.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.AfterTransaction;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.AfterTransaction;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SOLTETORService : BaseService, IYLLYService
    {

        public object GetDataLOCLPNView(List<string> whs)
        {
            var models = GetListWmsWareHouses();
            if (whs.Count > 0)
            {
                // An empty list means all warehouses are kept; otherwise only the listed WH_IDs.
                models = models.FindAll(d => whs.Contains(d.WH_ID));
            }
            // The shared SQL and result lists are cleared first so totals from an earlier call are
            // not added again.
            locsqls.Clear();
            lpnsqls.Clear();
            listloc.Clear();
            listlpn.Clear();
            GetavaQty(models, "", "");


            excuteSQLLocList();
            excuteSQLLPNList();

            // The UDF fields are summed as integers; a null converts to 0, while any non-numeric
            // text throws.
            var ltty = models?.Select(d => d.WHCONFIGUDF11).Sum(d => Convert.ToInt32(d));
            var locqqxz = listloc?.Count;
            var lpnkcl = models?.Select(d => d.WHCONFIGUDF14).Sum(d => Convert.ToInt32(d));
            var lpnly = models?.Select(d => d.WHCONFIGUDF12).Sum(d => Convert.ToInt32(d));
            var lpnky = models?.Select(d => d.WHCONFIGUDF13).Sum(d => Convert.ToInt32(d));
            return new
            {
                ltty,
                locqqxz,
                lpnkcl,
                lpnly,
                lpnky
            };
        }


        public ReceiptDetailHistoryEditDTO GetRecevingModelByReceipt(string RECEIPT_ID, decimal LINE_ID)
        {
            //取收货头
            var model = _repo
                .GetByQuery<v_receipt_list>(d => d.RECEIPT_ID == RECEIPT_ID)
                .FirstOrDefault();

            var receiptdetailmodel = _repo.Get<v_receipt_detail_list>(d => d.RECEIPT_ID == RECEIPT_ID && d.LINE_ID == LINE_ID);


            // Quantities are turned from base units into packs only when a pack size exists and
            // something is expected. Example: expected 100, received 40, pack 10 gives remaining 6
            // packs and expected 10.
            if (receiptdetailmodel.PACK_QTY != null && receiptdetailmodel.EXPECTED_QTY > 0)
            {
                // RECEIVED_QTY is reused to hold the still-outstanding quantity, not the quantity
                // already received.
                receiptdetailmodel.RECEIVED_QTY = receiptdetailmodel.EXPECTED_QTY - receiptdetailmodel.RECEIVED_QTY;
                receiptdetailmodel.RECEIVED_QTY = receiptdetailmodel.RECEIVED_QTY / Convert.ToDecimal(receiptdetailmodel.PACK_QTY);
                receiptdetailmodel.EXPECTED_QTY = receiptdetailmodel.EXPECTED_QTY / Convert.ToDecimal(receiptdetailmodel.PACK_QTY);
                receiptdetailmodel.REJECTED_QTY = receiptdetailmodel.REJECTED_QTY / Convert.ToDecimal(receiptdetailmodel.PACK_QTY);
            }

            ReceiptDetailHistoryEditDTO histData = null;

            var histModel = _repo.Get<v_receipt_detail_history>(d => d.RECEIPT_ID == receiptdetailmodel.RECEIPT_ID && d.RECEIPT_LINE_ID == receiptdetailmodel.LINE_ID);


            // No history yet: defaults come from the lot record, then the detail line overwrites
            // shared fields because it is mapped last.
            if (histModel == null)
            {
                histData = new ReceiptDetailHistoryEditDTO();
                var lotModel = _repo.Get<receipt_detail_lot>(d => d.RECEIPT_ID == receiptdetailmodel.RECEIPT_ID && d.LINE_ID == receiptdetailmodel.LINE_ID);
                //数据赋值
                Mapper.Map(lotModel, histData);
                Mapper.Map(receiptdetailmodel, histData);
            }
            else
            {
                histData = Mapper.Map(histModel, histData);
                histData.RECEIPT_STATUS_SC = receiptdetailmodel.RECEIPT_STATUS_SC;
                histData.EXPECTED_QTY = receiptdetailmodel.EXPECTED_QTY.Value;
                histData.RECEIVED_QTY = receiptdetailmodel.RECEIVED_QTY;
                histData.DAMAGE_REASON_SC = receiptdetailmodel.DAMAGE_REASON_SC;
                histData.REJECTED_QTY = receiptdetailmodel.REJECTED_QTY;
                histData.UOM_ID = receiptdetailmodel.UOM_ID;
                // Cleared so the loaded history row is presented as a new entry.
                histData.GUID = string.Empty;
            }

            //期望到货量-备案量
            histData.ALREADY_IN_USE_QTY = histData.EXPECTED_QTY - histData.RECEIVED_QTY.Value < 0 ? 0 : histData.EXPECTED_QTY - histData.RECEIVED_QTY.Value;
            histData.VENDOR_ID = receiptdetailmodel.VENDOR_ID;
            histData.VENDOR_NAME = receiptdetailmodel.VENDOR_NAME;
            //如果之前没收货过则带出送货日期
            if (model.TOTAL_RECEIVED_QTY == 0 && receiptdetailmodel.RECEIPT_DATE != null && receiptdetailmodel.RECEIPT_DATE.Value != DateTime.MinValue)
            {
                histData.RECEIPT_DATE = receiptdetailmodel.RECEIPT_DATE;
            }
            else
            {
                histData.RECEIPT_DATE = DateTime.Now;
            }

            //如果收货数量小于零则设置成零
            if (histData.RECEIVED_QTY < 0)
            {
                histData.RECEIVED_QTY = 0;
            }

            // When owner setting SYS-10028 is "N", no receiving quantity is prefilled.
            var ownermodel = CacheMethod.GetSetting("SYS-10028", receiptdetailmodel.OWNER_ID);

            if (ownermodel != null && !string.IsNullOrEmpty(ownermodel.VALUE) && ownermodel.VALUE == "N")
                histData.RECEIVED_QTY = null;



            return histData;
        }

        public void CheckLpn(string lpnId)
        {
            var model = _repo.GetByID<lpn>(lpnId);


            // Unknown containers are created active and committed at once, so later steps can
            // reference the LPN id; an existing one is left unchanged.
            if (model == null)
            {
                model = new lpn();
                model.LPN_ID = lpnId;
                model.IS_ACTIVE = "Y";
                model.STATUS = "OK";
                AutoFillModelData(model);
                _repo.Insert(model);
                _unitofWork.Commit();
            }
        }


#if CANNOT_COMPILE // never called; its inputs (_orderId/_lpnId/_loc/_pickInfo/_canPickStatus, set by the IYLLYService.SetParam forms nobody wrote) and the checks it runs (CheckOrderExist/CheckOrderStaus/CheckOrderDetailExist/CheckCanPickOrderDetail...) are written nowhere in the tree
        public bool PickByLot(decimal qty, LotAttributeDTO LotAttribute)
        {
            // These checks run before the transaction opens and must populate CanPickOrderDetail,
            // whose first line is the one picked.
            CheckOrderExist();
            CheckOrderStaus();
            CheckOrderDetailExist();
            CheckCanPickOrderDetail();
            using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    var options = new ShippingOrderOptions
                    {
                        IsNotReloadDetail = false
                    };

                    decimal allocatedTotal = 0M;
                    decimal pickedTotal = 0M;

                    var orderdetail = CanPickOrderDetail.First();
                    // Quantity still to pick: ordered minus picked, reviewed and shipped; a null
                    // quantity counts as zero.
                    decimal unAllQty = Convert.ToDecimal(orderdetail.ORDER_QTY) - Convert.ToDecimal(orderdetail.PICKED_QTY) - Convert.ToDecimal(orderdetail.REVIEWED_QTY) - Convert.ToDecimal(orderdetail.SHIPPED_QTY);

                    if (qty > unAllQty)
                    {
                        throw new Exception($"数量不能大于待拣量{unAllQty}");
                    }
                    var pickList = new List<shipping_pick_detail>();//交易分配的所有单明细

                    _allocationProc.SetProcessData(orderdetail.SHIPPING_ORDER_ID, orderdetail.LINE_ID);
                    _allocationProc.SetOptions(options);




                    var lstPick = new List<ShippingPickDetailQueryDTO>();

                    // Only rows with a positive available quantity can be allocated; the lot
                    // attribute filter is applied on top of these.
                    var models = Vinventoies.Where(d => d.AVAILABLE_QTY != null && d.AVAILABLE_QTY > 0);
                    var qq = new SearchParameters();

                    CommonMethod.GetSqlWhereByModel<LotAttributeDTO, vinventory>(qq, LotAttribute, "");
                    models = models.AsQueryable().Where(qq.QueryModel).ToList();

                    // No stock row matches the lot attributes, so nothing can be picked and the
                    // transaction is rolled back by the catch below.
                    if (models == null || !models.Any())
                    {
                        throw new Exception($"库存量不足");
                    }


                    // Walks matching stock in query order, taking all of each row's available
                    // quantity until qty reaches zero. Example: qty 7 over rows 5 and 4 allocates
                    // 5 then 2, leaving the second row with 2.
                    foreach (var n in models.ToList())
                    {
                        decimal? v = n.AVAILABLE_QTY;
                        if (qty >= n.AVAILABLE_QTY)
                        {
                            // Here the whole row is used, so v keeps the row's full AVAILABLE_QTY
                            // as the allocated amount.
                            qty = CommonMethod.GetDecReduce(qty, n.AVAILABLE_QTY);
                        }
                        else
                        {
                            // Only part of the row is needed; v becomes the remainder and qty
                            // drops to zero so the loop stops after this row.
                            v = qty;
                            qty = 0;
                        }
                        n.AVAILABLE_QTY = CommonMethod.GetDecReduce(n.AVAILABLE_QTY, v);
                        // One pick number is drawn per stock row used, so a line spread over three
                        // rows gets three pick ids.
                        string pickId = _nextNumberGenService.GenNextNumStr("SHIPPING_PICK_DETAIL", _whModel);
                        var pickModel = new ShippingPickDetailQueryDTO();

                        SCM.WMS7.DTO.AutoMapper.Extend<ShippingPickDetailQueryDTO, vinventory>(pickModel, n);

                        pickModel.WH_ID = _whModel.WH_GID;
                        pickModel.SHIPPING_ORDER_ID = orderdetail.SHIPPING_ORDER_ID;
                        pickModel.ORDER_LINE_ID = orderdetail.LINE_ID;
                        pickModel.ORDER_STATUS_SC = OrderStatus.New.ToString();
                        pickModel.OWNER_ID = orderdetail.OWNER_ID;
                        pickModel.SKU_ID = orderdetail.SKU_ID;
                        pickModel.SKU_NAME = orderdetail.SKU_NAME;
                        pickModel.ALLOCATED_QTY = v.GetValueOrDefault();
                        pickModel.PACK_ID = _allocationProc.Detail.PACK_ID;
                        pickModel.PACK_QTY = orderdetail.PACK_QTY ?? 0;
                        pickModel.UOM_ID = _allocationProc.Detail.UOM_ID;
                        pickModel.EA_UOM_ID = _allocationProc.Detail.EA_UOM_ID;
                        pickModel.PICK_ID = pickId;

                        lstPick.Add(pickModel);

                        if (qty == 0)
                        {
                            break;
                        }
                    }
                    // Allocation runs first on the built pick rows; the pick step then consumes
                    // the allocation's own PickDetails, not lstPick.
                    _allocationProc.ManualExceute(lstPick);

                    allocatedTotal += _allocationProc.PickDetails.Sum(s => s.ALLOCATED_QTY ?? 0);

                    _pickProc.SetProcessData(_allocationProc.Order, _allocationProc.Detail, null, true, false, true, false, true, false);//载入处理数据
                    _pickProc.UpdateWave = false;//不跟波次订单
                    _pickProc.HasStockup = false;//不备货
                    _pickProc.SetOptions(options);
                    _pickProc.IgnoreStatus();//忽略订单状态

                    _pickProc.ManualExceute(_allocationProc.PickDetails);

                    var detailQty = _pickProc.PickDetails.Sum(d => d.PICKED_QTY) ?? 0M;


                    pickedTotal += detailQty;


                    pickList.AddRange(_pickProc.PickDetails);
                    //订单信息变更必须执行
                    _allocationProc.UpdateOrderInfo(allocatedTotal); //订单未拣量发生变更
                    _pickProc.UpdateOrderInfo(pickedTotal);
                    ProceExecuteSqlCommand(); //执行变更的SQL                      

                    if (pickList.Any())
                    {
                        _unitofWork.DataContext.shipping_pick_detail.AddRange(pickList);
                    }
                    _unitofWork.Commit();

                    // Order status is derived after the pick rows are committed, so it sees the
                    // new picked quantities.
                    _pickProc.UpdateOrderStatus();//订单状态
                    _unitofWork.Commit();

                    _unitofWork.Commit();
                    tran.Commit();
                    // Notification runs after the database transaction commits; a failure here is
                    // only logged and does not undo the pick.
                    try
                    {
                        _pickProc.SendMessageToOMS();
                    }
                    catch (Exception er)
                    {
                        Quantum.FrameWorkCore.Log.LogEx.LogInfo(er.Message ?? "");
                    }

                }
                catch (Exception er)
                {

                    // Any failure before the transaction commit, including the quantity and stock
                    // checks, undoes all inserts and updates of this pick.
                    tran.Rollback();
                    throw er;
                }
            }
            //订单的波次状态处理
            UpdateWaveStatus();
            return true;
        }
#endif
    }
}
