/*
 * Serves the serial-number collection for a picked shipping order, selected by Init.
 * GetPickDetails returns the serial-tracked pick quantities that need serials, and Collect takes
 * the scanned serials, saves them and marks the matching inventory serials as waiting to ship.
 * Both methods read the same lazily cached pick rows, filtered by orderId. They also share the
 * checks that the order is picked and not yet collected. Init must run before either method,
 * because the pick rows are cached on first read and a later Init does not reload them.
 */
using Quantum.FrameWorkCore.EFEx;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.CustomsDeclaration.AlreLia.AlreLiaWcfSer;
using SCM.WMS7.Model.Models;
using AutoMapper;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.CloudMQ.PolyPost.EventMsg;
using Quantum.FrameWorkCore.CloudMQ.PolyPost.Enum;

namespace SCM.WMS7.Service.CustomsDeclaration.AlreLia
{
    public partial class SerialCollectProcess
    {
        private CrudRepositoryBase repo;
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;
        private BaseService baseService;
        private string orderId;
        private MessageTool messageTool;
        /// <summary>
        /// Resolved from the work context on first use and reused after that.
        /// </summary>
        private MessageTool MessageTool => messageTool ??= unity.Resolve<MessageTool>();
        private Quantum.Framework.IWmsWorkContext unity;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public SerialCollectProcess(CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork, Quantum.Framework.IWmsWorkContext unity)
        {
            this.repo = repo;
            this.unitOfWork = unitOfWork;
            this.unity = unity;
            this.baseService = unity.Resolve<BaseService>();
        }
        private List<v_shipping_pick_list> pickDetails;
        /// <summary>
        /// Filters by the orderId in effect at the first read. Every later read, including a call
        /// after another Init, returns the same cached list.
        /// </summary>
        private List<v_shipping_pick_list> PickDetails => pickDetails ?? (pickDetails = repo.GetByQuery<v_shipping_pick_list>(x => x.SHIPPING_ORDER_ID == orderId, true));

        public void Init(string orderId)
        {
            this.orderId = orderId;
        }

        /// <summary>
        /// Returns one anonymous row per SKU and external lot. It throws a BusinessException if the
        /// order is not picked, is already collected, has no pick rows, or has no serial-tracked
        /// SKU left after the product-type filter.
        /// </summary>
        public object GetPickDetails(List<string> productTypes)
        {
            CheckOrderIsPicked();
            CheckOrderIsCollected();
            CheckPickDetailExist();

            var serialSkus = GetSerialSkus(productTypes);
            var serialSkuIds = serialSkus.Keys.ToList();
            CheckHasSerialSku(serialSkuIds);

            // Keeps only pick rows whose SKU is serial-tracked and passed the productTypes filter.
            var details = PickDetails.Where(x => serialSkuIds.Contains(x.SKU_ID)).ToList();

            var packids = details.Select(x => x.PACK_ID).Distinct().ToList();
            var lpmMap = GetLpnPackQtyMap(packids);

            var result = new List<object>();
            // Rows with the same SKU and lot merge into one. For example, two rows for SKU X, lot
            // L, with 4 and 6 picked give one row with PICKED_QTY 10.
            var groups = details.GroupBy(x => new { x.SKU_ID, x.EXTERNAL_LOT });
            foreach (var group in groups)
            {
                // Owner, name and pack come from the group's first row. If that pack has no
                // level-4 quantity, PACK_QTY becomes 0.
                var detail = group.First();
                var sku = serialSkus[detail.SKU_ID];
                result.Add(new
                {
                    OWNER_ID = detail.OWNER_ID,
                    SKU_ID = detail.SKU_ID,
                    SKU_NAME = detail.SKU_NAME,
                    EXTERNAL_LOT = detail.EXTERNAL_LOT,
                    OWNER_NAME = sku.OWNER_NAME,
                    SKU_NAME2 = sku.SKU_NAME2,
                    PICKED_QTY = group.Sum(x => x.PICKED_QTY),
                    PACK_QTY = lpmMap.GetValueOrDefault(detail.PACK_ID),
                    SKU_UDF5 = sku.SKU_UDF5,
                });
            }
            return result;
        }

        /// <summary>
        /// Each check runs before anything is written, so a failed check throws a BusinessException
        /// and leaves no serial rows, status changes or messages behind.
        /// </summary>
        public void Collect(List<ShippingSerialDetailHistoryEditDTO> details)
        {
            // Runs before the database checks because it needs only the input list.
            CheckSerialIsRepeat(details);

            CheckOrderIsPicked();
            CheckOrderIsCollected();

            CheckSerialCountIsMatch(details);

            // Must run before the inserts so that the serial rows and messages carry the order id
            // as stored on the pick rows.
            SetDefault();

            CreateShippingSerialDetail(details);

            UpdateInvSerialToWaitShipping(details);

            SaveMessage(details);
        }

        /// <summary>
        /// Stamps each input DTO with the warehouse and order ids before logging it, so the
        /// caller's objects are changed. The serial number is passed as the log key.
        /// </summary>
        private void SaveMessage(List<ShippingSerialDetailHistoryEditDTO> details)
        {
            string whGid = CommonMethod.GetWhGid(unity);
            foreach (var model in details)
            {
                model.WH_ID = whGid;
                model.SHIPPING_ORDER_ID = orderId;
                MessageTool.SaveUdfPostEventLog("出库单序列号采集", model, model.SERIAL_NO);
            }
        }

        private void SetDefault()
        {
            // With no pick rows, orderId keeps the value Init gave it.
            if (PickDetails.Count == 0)
            {
                return;
            }

            orderId = PickDetails.First().SHIPPING_ORDER_ID;
        }

        private void CreateShippingSerialDetail(List<ShippingSerialDetailHistoryEditDTO> details)
        {
            var serialDetails = new List<shipping_serial_detail_history>();
            foreach (var detail in details)
            {
                var serialDetail = WmsAutoMapper.Mapper.Map<shipping_serial_detail_history>(detail);
                // Each serial row gets a new GUID and starts in the New status, whatever the DTO
                // held.
                serialDetail.SERIAL_GUID = CommonMethod.GenerateGUID();
                serialDetail.SHIPPING_ORDER_ID = orderId;
                serialDetail.SHIPPING_SERIAL_STATUS = ShippingOrderSerialStatus.New;
                baseService.AutoFillModelData(serialDetail);
                serialDetails.Add(serialDetail);
            }
            repo.BatchInsert(serialDetails.ToArray());
        }

        private void UpdateInvSerialToWaitShipping(List<ShippingSerialDetailHistoryEditDTO> details)
        {
            var queryModel = new QueryModel();
            // Matches inventory serials on serial number alone, with duplicates removed from the
            // list, and sets all of them to WaitShipping in one update.
            queryModel.Items.Add(new ConditionItem { Field = "SERIAL_NO", Method = QueryMethod.Contain, Value = details.Select(x => x.SERIAL_NO).Distinct().ToList() });
            unitOfWork.BatchUpdate<inv_serial>(queryModel, x => new inv_serial
            {
                SERIAL_STATUS = InvSerialStatus.WaitShipping
            });
        }

        /// <summary>
        /// The pallet pack quantity of each pack (PACK_QTY at PACK_LEVEL "4", as the other AlreLia
        /// processes read it); packs without that level are left out.
        /// </summary>
        private Dictionary<string, decimal> GetLpnPackQtyMap(List<string> packIds)
        {
            return repo.GetQueryableByQuery<pack_detail>(x => packIds.Contains(x.PACK_ID) && x.PACK_LEVEL == "4", false)
                .ToList()
                .ToDictionary(x => x.PACK_ID, x => x.PACK_QTY ?? 0);
        }

        private Dictionary<string, v_sku_list> GetSerialSkus(List<string> productTypes)
        {
            var skuIds = PickDetails.Select(x => x.SKU_ID).Distinct().ToList();
            // All SKUs are looked up under the owner of the first pick row, and only those flagged
            // IS_SERIAL "Y" are returned.
            var query = repo.GetQueryableByQuery<v_sku_list>(x => x.OWNER_ID == PickDetails.First().OWNER_ID && skuIds.Contains(x.SKU_ID) && x.IS_SERIAL == "Y");
            // A null or empty productTypes applies no product-type filter.
            if (productTypes != null && productTypes.Any())
            {
                query = query.Where(x => productTypes.Contains(x.SKU_UDF5));
            }
            return query.ToDictionary(x => x.SKU_ID, x => x);
        }

        private void CheckOrderIsPicked()
        {
            if (!repo.GetQueryableByQuery<shipping_order>(x => x.SHIPPING_ORDER_ID == orderId && x.ORDER_STATUS_SC == OrderStatus.Picked).Any())
            {
                throw new BusinessException("该出库单未完成拣货，不可采集序列号");
            }
        }

        private void CheckOrderIsCollected()
        {
            // Any existing serial row for the order counts as collected, so a second Collect is
            // refused.
            if (repo.GetQueryableByQuery<shipping_serial_detail_history>(x => x.SHIPPING_ORDER_ID == orderId).Any())
            {
                throw new BusinessException("该出库单已完成序列号采集，请勿重复采集");
            }
        }

        private void CheckPickDetailExist()
        {
            if (!PickDetails.Any())
            {
                throw new BusinessException("拣货明细不存在");
            }
        }

        private void CheckHasSerialSku(List<string> skuIds)
        {
            if (!skuIds.Any())
            {
                throw new BusinessException("非序列号采集订单，禁止操作");
            }
        }

        private void CheckSerialIsRepeat(List<ShippingSerialDetailHistoryEditDTO> details)
        {
            var serialNos = details.Select(x => x.SERIAL_NO).ToList();
            // Compares the count before and after Distinct. For example, serials A, B, A give 2
            // against 3 and fail.
            if (serialNos.Distinct().Count() != serialNos.Count)
            {
                throw new BusinessException("存在重复序列号");
            }
        }

        private void CheckSerialCountIsMatch(List<ShippingSerialDetailHistoryEditDTO> details)
        {
            // Number of scanned serials per SKU.
            var skuSerialQtyMap = details.GroupBy(x => x.SKU_ID).ToDictionary(x => x.Key, x => x.Count());

            // Checks every serial-tracked SKU on the order, without a product-type filter. Scanned
            // SKUs that are not among them are never checked.
            var serialSkus = GetSerialSkus(null);
            var downloadDetails = PickDetails.Where(x => serialSkus.ContainsKey(x.SKU_ID)).ToList();

            var packids = downloadDetails.Select(x => x.PACK_ID).Distinct().ToList();
            var lpmMap = GetLpnPackQtyMap(packids);
            var joSkuIds = serialSkus
                .Where(x=> IsJohnsonSku(x.Value))
                .Select(x => x.Value.SKU_ID)
                .ToList();
            foreach (var detailGroup in downloadDetails.GroupBy(x => x.SKU_ID))
            {
                // SKUs flagged by IsJohnsonSku count one serial per pallet pack, so they use the
                // level-4 pack quantity of the group's first pick row. All other SKUs count one
                // serial per unit.
                var packQty = joSkuIds.Contains(detailGroup.Key)?  lpmMap.GetValueOrDefault(detailGroup.First().PACK_ID) : 1;
                var picked = detailGroup.Sum(x => x.PICKED_QTY);
                // For example, a flagged SKU with pack quantity 10 and 3 serials expects 30
                // picked, and any other SKU with 3 serials expects 3. A serial-tracked SKU with no
                // scanned serials, or a flagged SKU whose pack has no level-4 row, expects 0.
                var downloaded = packQty * skuSerialQtyMap.GetValueOrDefault(detailGroup.Key);
                if (picked != downloaded)
                {
                    throw new BusinessException($"货品{detailGroup.Key}序列号数量{downloaded}和拣货数量{picked}不一致");
                }
            }
        }

        private bool IsJohnsonSku(v_sku_list sku)
        {
            // True only when SKU_UDF5 is one of the two listed values.
            return sku.SKU_UDF5.IsIn("强生产品", "LifeScan");
        }
    }
}
