/*
 * Runs after stock-up confirmation for a batch of shipping pick details on one pallet. It first
 * finds the batch's shipping order. If that order has a waybill, it finds or creates the load
 * order for that waybill under a lock and adds one load detail per pick detail. Next it copies UDF
 * settings onto the pick details with a "PICK_" prefix. Last, it ties the pallet's LPN details to
 * the shipping order and marks them pick-confirmed. Init must be called before Exceute.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.CustomsDeclaration;
using SCM.WMS7.Service.Outbound.LoadOrder;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.Dalvavex
{
    public partial class StockupConfirmAfterAdditionalProcess : IDataProcessor<shipping_pick_detail>
    {
        /// <summary>
        /// Optional; when it is null, ProcessPickDetail changes nothing.
        /// </summary>
        private UDFSettingDTO detailUdf;

        private CrudRepositoryBase repo;

        private List<shipping_pick_detail> data;

        private ILoadOrderServiceNew loadOrderServiceNew;

        private ILoadOrderRelatedData relatedData;

        private IWmsWorkContext unity;

        /// <summary>
        /// View row for the shipping order; it supplies the waybill, vehicle, carrier and driver
        /// for a new load order.
        /// </summary>
        private v_shipping_list vorder;

        private CacheLotData lotData;

        /// <summary>
        /// Pallet id; it becomes PALLET_ID on every load detail and selects the LPN details to
        /// update.
        /// </summary>
        private string lpnId;

        private string loadOrderId;

        /// <summary>
        /// Set in ProcessLoadOrder and read by ProcessLpnDetail, so ProcessLoadOrder has to run
        /// first.
        /// </summary>
        private string shippingOrderId;

        /// <summary>Takes the work context and the services the fields hold from it (nothing set them).</summary>
        public StockupConfirmAfterAdditionalProcess(IWmsWorkContext unity)
        {
            this.unity = unity;
            repo = unity.Resolve<CrudRepositoryBase>();
            loadOrderServiceNew = unity.Resolve<ILoadOrderServiceNew>();
            relatedData = unity.Resolve<ILoadOrderRelatedData>();
        }

        public void Init(string lpnId, UDFSettingDTO detailUdf)
        {
            this.lpnId = lpnId;
            this.detailUdf = detailUdf;
        }


        public void Exceute(List<shipping_pick_detail> data)
        {
            // A null or empty batch returns before any step runs. A missing shipping order throws
            // before any pick or LPN detail is changed.
            if (data == null || !data.Any())
            {
                return;
            }

            this.data = data;

            ProcessLoadOrder();

            ProcessPickDetail();

            ProcessLpnDetail();
        }



        private void ProcessPickDetail()
        {
            if (detailUdf != null)
            {
                foreach (var item in data)
                {
                    // The pick details are changed in memory; this class does not save them.
                    item.Extend(detailUdf, "PICK_");
                }
            }
        }

        private void ProcessLoadOrder()
        {
            // The first pick detail's SHIPPING_ORDER_ID is used for the whole batch.
            shippingOrderId = data.First().SHIPPING_ORDER_ID;

            vorder = repo.Get<v_shipping_list>(n => n.SHIPPING_ORDER_ID == shippingOrderId, true);
            if (vorder == null)
            {
                throw new BusinessException(C.R("SHIPPING_ORDER_ID") + shippingOrderId + ",不存在");
            }

            if (vorder.WAYBILL_NO.IsEmpty())
            {
                // With no waybill, no load order is made, but Exceute still goes on to the pick
                // and LPN steps.
                return;
            }


            // The lock is keyed on "ContainerLoad" plus the waybill within the warehouse, so the
            // find-or-create of the load order is serialized per waybill; the using block disposes
            // the lock at the end.
            using (var loadOrderLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ContainerLoad", vorder.WAYBILL_NO))
            {
                loadOrderLock.SetWhId(unity.GetWhGid());
                loadOrderLock.Lock();

                // The existing load order is looked up by waybill number under the lock.
                loadOrderId = repo.Get<load_order>(n => n.EXTERNAL_ORDER_ID == vorder.WAYBILL_NO, false)?.LOAD_ID;

                if (string.IsNullOrEmpty(loadOrderId))
                {
                    // A new id is drawn from the "LOAD_ORDER" number sequence for the warehouse.
                    loadOrderId = NextNumGenService.GetInstance().GenNextNumStr("LOAD_ORDER", unity.GetWh());

                    LoadOrderEditDTO dto = new LoadOrderEditDTO()
                    {

                        VIN_NUMBER = vorder.VEHICLE_NUMBER,
                        LOAD_ID = loadOrderId,
                        EXTERNAL_ORDER_ID = vorder.WAYBILL_NO,
                        LOAD_MODE = LoadOrderMode.ShippingPick,
                        CARRIER_ID = vorder.CARRIER_ID,
                        CARRIER_NAME = vorder.CARRIER_NAME,
                        DRIVER_NAME = vorder.DRIVER_NAME
                    };

                    loadOrderServiceNew.Add(dto);
                }
                else
                {
                    // The existing order is registered so that Builder can read it and its highest
                    // line id from relatedData.
                    relatedData.Register(loadOrderId);
                }

                var details = Builder();
                // The options are set just before AddDetails so that they apply to this call.
                loadOrderServiceNew.SetOptins(new Service.Outbound.LoadOrder.LoadOrderOptions
                {
                    IsIgnoreLoadStatusAddDetail = true
                });
                loadOrderServiceNew.AddDetails(loadOrderId, details);
            }
        }


        /// <summary>
        /// Builds one load_order_detail per pick detail, with LOAD_QTY and PLAN_LOAD_QTY both set
        /// to PICKED_QTY. Line ids continue from MaxDetailLineId: with a maximum of 3 and two
        /// picks, the new lines are 4 and 5. An empty batch gives an empty list.
        /// </summary>
        public List<load_order_detail> Builder()
        {
            if (StringHelper.IsEmpty(data))
            {
                return new List<load_order_detail>();
            }

            var order = relatedData.GetOrder();
            var maxLineId = relatedData.MaxDetailLineId;

            return data.Select(n =>
            {
                var detail = new load_order_detail
                {
                    LOAD_ID = order.LOAD_ID,
                    OWNER_ID = n.OWNER_ID,
                    SKU_ID = n.SKU_ID,
                    LOAD_QTY = n.PICKED_QTY,
                    PLAN_LOAD_QTY = n.PICKED_QTY,
                    SKU_LOT = n.LOT_NUM,
                    SKU_OWNER_ID = n.OWNER_ID,
                    PALLET_ID = lpnId,
                    LINE_ID = ++maxLineId
                };
                // The status is set after both quantities, because GetLoadStatus compares them.
                detail.LOAD_STATUS = GetLoadStatus(detail);
                return detail;

            }).ToList();
        }


        /// <summary>
        /// A quantity of 0 gives New, equal quantities give Load, and a smaller loaded quantity
        /// gives PartLoad. Builder sets both quantities to PICKED_QTY, so a nonzero pick gives Load
        /// and a zero pick gives New.
        /// </summary>
        private string GetLoadStatus(load_order_detail detail)
        {
            if (detail.LOAD_QTY.GetDecValue() == 0)
            {
                return LoadOrderStatus.New.ToString();
            }
            else if (detail.PLAN_LOAD_QTY.GetDecValue() == detail.LOAD_QTY.GetDecValue())
            {
                return LoadOrderStatus.Load.ToString();
            }
            else if (detail.LOAD_QTY.GetDecValue() < detail.PLAN_LOAD_QTY.GetDecValue())
            {
                return LoadOrderStatus.PartLoad.ToString();
            }
            return LoadOrderStatus.New.ToString();
        }


        /// <summary>The LPN details of the pallet lpnId, tied to this shipping order and marked pick-confirmed (SetShippingPickConfirm), saved.</summary>
        private void ProcessLpnDetail()
        {
            var lpnDetails = repo.GetByQuery<lpn_detail>(n => n.LPN_ID == lpnId);
            foreach (var lpnDetail in lpnDetails)
            {
                SetShippingPickConfirm(lpnDetail);
                // Each LPN detail is updated on its own as soon as it is changed.
                repo.Update(lpnDetail);
            }
        }

        private void SetShippingPickConfirm(lpn_detail n)
        {
            n.SHIPPING_ORDER_ID = this.shippingOrderId;
            n.STATUS = LpnDetailStatus.Shipping_PickConfirm.Ordinal();
        }
    }
}
