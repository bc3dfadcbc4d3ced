/*
 * Validates the stockup (備貨) lines chosen by a caller and loads their picks into open shipping
 * containers. SetProcessData takes "order|line" entries. The lazy properties then read, once each,
 * the matching stockup details, their target LPN ids, the open containers and Pick-status rows for
 * those ids, and the LPN settings for their SKUs. ContainerProcess writes one container's lines
 * and type rows and moves it to Pick status. Commit wraps any such action in a database
 * transaction. All of these share the cached lists, so the order data must be set before anything
 * reads them.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Mapper;
using Quantum.FrameWorkCore.Reflections.Emit;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Base9;
using SCM.WMS7.DTO.Base9.Root;
using SCM.WMS7.DTO.CustomsDeclaration.TBrarito;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Excels;
using SCM.WMS7.DTO.Mobile;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Result;
using SCM.WMS7.DTO.Transfer;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.BatchServiceNo;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.OrderContenxt;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.ShippingWaveStockupMode;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.Common.UomDealConvertRule;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.CustomsDeclaration.TBrarito
{
    public partial class StockupPickAndLoadServiceNew
    {
        IWmsWorkContext _unity;
        private UnitOfWork<scmwmsContext> _unitOfWork;
        private Common.EFEx.UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;
        private CrudRepositoryBase _repo;

        public StockupPickAndLoadServiceNew(IWmsWorkContext unity)
        {
            _unity = unity;
            _unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            _unitOfWorkWrap = unity.Resolve<Common.EFEx.UnitOfWorkWrap<scmwmsContext>>();
            _repo = unity.Resolve<CrudRepositoryBase>();
        }
        /// <summary>
        /// These fields are caches behind the lazy properties below. Each property queries once on
        /// first read and keeps the result for the life of the instance, so SetProcessData must run
        /// first, and calling it again does not refresh lists already loaded.
        /// </summary>
        List<string> _orderLines;
        /// <summary>
        /// Maps each shipping order id to its requested line numbers. Only the keys drive the
        /// stockup query; the per-line filter is done against the raw entries in _orderLines.
        /// </summary>
        Dictionary<string, List<decimal>> _orderLineDic;
        List<shipping_stockup_detail> _shippingStockupDetails;
        List<shipping_container> _shippingContainers;
        List<shipping_container_status> _containerStatus;
        List<sku_lpn_setting> _skuLpnSettings;
        Dictionary<string, string> _containerTypeMap;

        private List<shipping_stockup_detail> ShippingStockupDetails
        {
            get
            {
                if (_shippingStockupDetails == null)
                {
                    // Loads all stockup details of the requested orders. It then keeps only rows
                    // whose CommonMethod.GenerateUniqueKey of order id and line id equals one of
                    // the raw entries in _orderLines, so those entries must have the same form as
                    // that key. Other lines of the same orders are dropped.
                    _shippingStockupDetails = _repo.GetByIDs<shipping_stockup_detail>(x => x.SHIPPING_ORDER_ID, _orderLineDic.Keys.ToList(), false).Where(x => _orderLines.Contains(CommonMethod.GenerateUniqueKey(x.SHIPPING_ORDER_ID, x.LINE_ID.ToString()))).ToList();
                }
                return _shippingStockupDetails;
            }
        }
        string _pickUserId;
        List<string> _toLpnIds;
        List<string> ToLpnIds
        {
            get
            {
                if (_toLpnIds == null)
                {
                    // The distinct target LPN ids of the loaded details serve as the container ids
                    // for the container and status lookups and for CheckContainerExist.
                    _toLpnIds = ShippingStockupDetails.Select(x => x.TO_LPN_ID).Distinct().ToList();
                }
                return _toLpnIds;
            }
        }

        private List<shipping_container> ShippingContainers
        {
            get
            {
                if (_shippingContainers == null)
                {
                    // Only containers in New status are loaded. A container that
                    // UpdateContainerStatus has already moved to Pick is therefore absent when a
                    // later instance reads this list, and it fails CheckContainerExist.
                    _shippingContainers = _repo.GetByQuery<shipping_container>(x => ToLpnIds.Contains(x.SHIPPING_CONTAINER_ID) && x.STATUS == CommonStatus.New);
                }
                return _shippingContainers;
            }
        }

        private List<shipping_container_status> ContainerStatus
        {
            get
            {
                if (_containerStatus == null)
                {
                    // Status rows are matched by ORDER_ID against the container ids and kept only
                    // in Pick status; UpdateContainerStatus stamps the row of its container.
                    _containerStatus = _repo.GetByQuery<shipping_container_status>(x => ToLpnIds.Contains(x.ORDER_ID) && x.STATUS == ShippingContainerStatus.Pick);
                }
                return _containerStatus;
            }
        }

        private List<sku_lpn_setting> SkuLpnSettings
        {
            get
            {
                if (_skuLpnSettings == null)
                {
                    // One lookup covers every distinct SKU; the owner is matched later in
                    // CreateContainerType.
                    var skuIds = ShippingStockupDetails.Select(x => x.SKU_ID).Distinct().ToList();
                    _skuLpnSettings = _repo.GetByIDs<sku_lpn_setting>(x => x.SKU_ID, skuIds, false);

                }
                return _skuLpnSettings;
            }
        }

        private Dictionary<string, string> ContainerTypeMap
        {
            get
            {
                if (_containerTypeMap == null)
                {
                    // Maps container type code to description; a code missing from it gets an
                    // empty description in CreateContainerType.
                    _containerTypeMap = CommonMethod.GetSysCodeDictonary("ContainersType", _unity);
                }
                return _containerTypeMap;
            }
        }

        public void SetPickUserId(string userId)
        {
            _pickUserId = userId;
        }

        public void SetProcessData(string ids)
        {
            // ids is a comma-separated list of order|line entries. For "SO1|1,SO1|2,SO2|1" the map
            // becomes SO1 → [1, 2] and SO2 → [1]. An entry without "|" throws an index error on
            // info[1], and a repeated entry adds its line twice.
            _orderLines = ids.Split(",").ToList();
            _orderLineDic = new Dictionary<string, List<decimal>>();
            foreach (var l in _orderLines)
            {
                var info = l.Split("|");
                if (_orderLineDic.ContainsKey(info[0]))
                {
                    _orderLineDic[info[0]].Add(info[1].ToDecimal());
                }
                else
                {
                    _orderLineDic.Add(info[0], new List<decimal>() { info[1].ToDecimal() });
                }
            }
        }

        private void CheckStockupDetailExist()
        {
            // Reading the property here runs the stockup query; if no requested line matched,
            // processing stops with this error.
            if (ShippingStockupDetails == null || !ShippingStockupDetails.Any())
            {
                throw new BusinessException("備貨明細不存在 ");
            }
        }

        private void CheckContainerExist()
        {
            var containerIds = ShippingContainers.Select(x => x.SHIPPING_CONTAINER_ID).ToList();
            // Every target LPN needs an open container. With ToLpnIds A, B, C and only A loaded,
            // the message lists B,C.
            var exceptContainers = ToLpnIds.Except(containerIds).ToList();
            if (exceptContainers.Any())
            {
                throw new BusinessException("容器不存在或不是開放狀態，" + string.Join(",", exceptContainers));
            }
        }

        private void ContainerProcess(string containerId, List<shipping_pick_detail> pickDetails)
        {
            // A container with no picks is left untouched. Otherwise it gets new lines and rebuilt
            // type rows, and its status moves to Pick.
            if (pickDetails.Any())
            {
                var container = ShippingContainers.Find(x => x.SHIPPING_CONTAINER_ID == containerId);
                CreateContainerDetail(container, pickDetails);
                CreateContainerType(container, pickDetails);
                UpdateContainerStatus(container);
            }
        }

        /// <summary>
        /// One container line per pick row loaded into the container, numbered after its last line
        /// (as ShippingContainerService builds container lines from picks).
        /// </summary>
        private void CreateContainerDetail(shipping_container container, List<shipping_pick_detail> pickDetails)
        {
            // Numbering continues after the highest LINE_ID stored for the container. With none
            // stored, Max yields null and the first line is 1; with a stored maximum of 3 and two
            // picks, the new lines are 4 and 5. Each picked quantity becomes that line's container
            // quantity.
            var lineId = _repo.GetQueryableByQuery<shipping_container_detail>(x => x.SHIPPING_CONTAINER_ID == container.SHIPPING_CONTAINER_ID).Max(x => x.LINE_ID) ?? 0;
            foreach (var pick in pickDetails)
            {
                var detail = new shipping_container_detail()
                {
                    SHIPPING_CONTAINER_ID = container.SHIPPING_CONTAINER_ID,
                    LINE_ID = ++lineId,
                    LOT = pick.LOT,
                    OWNER_ID = pick.OWNER_ID,
                    SKU_ID = pick.SKU_ID,
                    SKU_NAME = pick.SKU_NAME,
                    SHIPPING_ORDER_ID = pick.SHIPPING_ORDER_ID,
                    PICK_ID = pick.PICK_ID,
                    WAVE_ID = pick.WAVE_ID,
                    SCONTAINER_QTY = pick.PICKED_QTY
                };
                CommonMethod.AutoFillModelData(detail, _unity);
                _repo.Insert(detail);
            }
        }

        private void CreateContainerType(shipping_container container, List<shipping_pick_detail> pickDetails)
        {
            try
            {
                var containerTypes = new List<shipping_container_type>();
                // When the container itself has a type code, one row with quantity 1 records it
                // and carries the container's LPN number in UDF1.
                if (!string.IsNullOrWhiteSpace(container.SHIPPING_CONTAINER_TYPE))
                {
                    var qtyType = new shipping_container_type()
                    {
                        SHIPPING_CONTAINER_ID = container.SHIPPING_CONTAINER_ID,
                        CONTAINER_SYS_CODE = container.SHIPPING_CONTAINER_TYPE,
                        CONTAINER_DESCRIPTION = ContainerTypeMap.ContainsKey(container.SHIPPING_CONTAINER_TYPE) ? ContainerTypeMap[container.SHIPPING_CONTAINER_TYPE] : string.Empty,
                        SCONTAINER_QTY = 1,
                        UDF1 = container.LPN_NO
                    };
                    CommonMethod.AutoFillModelData(qtyType, _unity);
                    containerTypes.Add(qtyType);
                }

                // Picks are summed per owner and SKU. A group whose SKU has no LPN setting for
                // that owner adds no row.
                var skuGroup = pickDetails.GroupBy(x => new { x.OWNER_ID, x.SKU_ID });

                foreach (var item in skuGroup)
                {
                    var sku = SkuLpnSettings.Find(x => x.OWNER_ID == item.Key.OWNER_ID && x.SKU_ID == item.Key.SKU_ID);
                    if (sku != null)
                    {
                        // The package count is the picked sum divided by the standard number
                        // raised by the tolerance percent, rounded up. 250 picked with standard
                        // 100 and tolerance 10 gives 250 / 110 ≈ 2.27, so 3. A missing tolerance
                        // counts as 0, giving 2.5, also 3. A standard number of 0 throws
                        // divide-by-zero, which the catch below turns into a BusinessException.
                        decimal pickedQty = item.Sum(x => x.PICKED_QTY).Value;
                        var skuType = new shipping_container_type()
                        {
                            SHIPPING_CONTAINER_ID = container.SHIPPING_CONTAINER_ID,
                            CONTAINER_SYS_CODE = sku.LPN_CODE,
                            CONTAINER_DESCRIPTION = sku.LPN_NAME,
                            SCONTAINER_QTY = (int)Math.Ceiling(pickedQty / ((decimal)sku.STANDARD_NUMBER * (1 + sku.TOLERANCE_RATIO.GetValueOrDefault() / 100)))
                        };

                        CommonMethod.AutoFillModelData(skuType, _unity);
                        containerTypes.Add(skuType);
                    }

                }

                //先删除容器所对应的类型
                _repo.BatchDelete<shipping_container_type>(x => x.SHIPPING_CONTAINER_ID == container.SHIPPING_CONTAINER_ID);

                // Existing rows are deleted first, so a rerun replaces the type rows instead of
                // doubling them. If nothing was built, the container is left with no type rows.
                if (containerTypes.Any())
                {
                    _repo.BatchInsert<shipping_container_type>(containerTypes.ToArray());
                }
            }
            catch (Exception ex)
            {
                // A failure while building, deleting or inserting is rethrown as a
                // BusinessException carrying the original message text; the original exception
                // object itself is not attached.
                throw new BusinessException(C.R("創建容器類型明細失敗，" + ex.Message));
            }

        }

        private void UpdateContainerStatus(shipping_container container)
        {
            
            // This is the cached object from ShippingContainers, so the cached list sees the new
            // status too.
            container.STATUS = ShippingContainerStatus.Pick;
            _repo.Update(container);

            var containerStatus = ContainerStatus.Find(x => x.ORDER_ID == container.SHIPPING_CONTAINER_ID);
            // A container without a Pick status row only has its own status changed. A matching
            // row gets start and end time set to now and the logged-in user as executor.
            if (containerStatus != null)
            {
                var loginUser = UserContext.GetLoginUser();
                containerStatus.EXECUTE_B_DATE = DateTime.Now;
                containerStatus.EXECUTE_E_DATE = DateTime.Now;
                containerStatus.EXECUTE_BY = loginUser.UserID;
                _repo.Update(containerStatus);
            }
        }

        private void Commit(Action action)
        {
            // The action, the wrap's OnlyCommitToUnitOfWork and the unit of work's Commit all run
            // inside one database transaction, in that order. An exception from any of them rolls
            // everything back and is rethrown to the caller.
            using (var tran = _unitOfWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    action.Invoke();
                    _unitOfWorkWrap.OnlyCommitToUnitOfWork();
                    _unitOfWork.Commit(true);
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    tran.Rollback();
                    throw ex;
                }
            }
        }
    }
}
