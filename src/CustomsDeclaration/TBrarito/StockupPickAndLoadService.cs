/*
 * Picks the allocated stock of selected stock-up lines onto one shipping container and marks that
 * container picked. A caller passes order and line pairs to SetProcessData, which loads the
 * matching stock-up lines and the container named by their target LPN, and groups line ids by
 * order; SetPickUserId may add a picker. Exceute then validates that state in Check and runs
 * PickAndLoad in one database transaction. There the pick processor picks each order's allocated
 * pick details, container type rows are rebuilt, and the container moves to picked. Fields carry
 * state between calls, so SetProcessData must come first.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.Contract.WebApi;
using Quantum.Framework;
using Quantum.Framework.Core.Infrastructure;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.TBrarito
{
    public partial class StockupPickAndLoadService
    {
        private IWmsWorkContext _unity;
        private UnitOfWork<scmwmsContext> _unitOfWork;
        private UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;
        private CrudRepositoryBase _repo;
        /// <summary>
        /// Filled by PickAndLoad with every pick detail handed to the processor, then read by
        /// CreateContainerType to size per-SKU container rows.
        /// </summary>
        private List<shipping_pick_detail> _allPickDetails { get; set; }

        /// <summary>
        /// Loaded in SetProcessData from the TO_LPN_ID of the first stock-up line; Check later
        /// requires all lines to share that id.
        /// </summary>
        private shipping_container _shippingContainer { get; set; }
        /// <summary>
        /// Maps each shipping order id to the selected LINE_IDs of that order; set only when at
        /// least one stock-up line was found.
        /// </summary>
        private Dictionary<string, List<decimal>> _orderLineDic { get; set; }
        private List<shipping_stockup_detail> _shippingStockupDetails { get; set; }

        private string _pickUserId { get; set; }

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public StockupPickAndLoadService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            _unity = unity;
            _unitOfWork = unitOfWork;
            _unitOfWorkWrap = unitOfWorkWrap;
            // The repository comes from the work context rather than the constructor's parameters.
            _repo = unity.Resolve<CrudRepositoryBase>();
        }

        public void SetPickUserId(string userId)
        {
            _pickUserId = userId;
        }

        /// <summary>
        /// Expects comma-separated "orderId|lineId" pairs, e.g. "A|1,A|2,B|1" gives the dictionary
        /// A→[1,2], B→[1]; a line id that is not a number makes Convert.ToDecimal throw.
        /// </summary>
        public void SetProcessData(string processData)
        {
            //取備貨明細
            var orderLineIds = processData.Split(',');
            var orderIds = orderLineIds.Select(x => x.Split('|')[0]).ToList();
            // One query fetches all stock-up lines of the named orders; the loop below keeps only
            // the requested lines.
            var stockupDetails = _repo.GetByIDs<shipping_stockup_detail>(x => x.SHIPPING_ORDER_ID, orderIds);

            _shippingStockupDetails = new List<shipping_stockup_detail>();
            foreach (var orderLineId in orderLineIds)
            {
                var keyValue = orderLineId.Split('|');
                var f = stockupDetails.Find(x => x.SHIPPING_ORDER_ID == keyValue[0] && x.LINE_ID == Convert.ToDecimal(keyValue[1]));
                // Pairs with no matching stock-up line are dropped silently, so an all-unknown
                // input leaves the list empty and Check rejects it.
                if (f != null)
                {
                    _shippingStockupDetails.Add(f);
                }
            }

            if (_shippingStockupDetails.Any())
            {
                var containerId = _shippingStockupDetails.FirstOrDefault().TO_LPN_ID;
                _shippingContainer = _repo.GetByID<shipping_container>(containerId);

                _orderLineDic = _shippingStockupDetails.GroupBy(x => x.SHIPPING_ORDER_ID).ToDictionary(x => x.Key, x => x.Select(p => p.LINE_ID).ToList());
            }
        }

        #region SP_SWAP_PICK_LOAD_SHIPPING_ORDER_LINE_DETAIL

        /// <summary>
        /// Check runs before anything is written, so a rejected selection leaves the database
        /// untouched.
        /// </summary>
        public void Exceute()
        {
            Check();
            PickAndLoad();
        }

        private void Check()
        {
            if (_shippingStockupDetails == null || !_shippingStockupDetails.Any())
            {
                throw new BusinessException($"備貨明細不存在 ");
            }

            // All selected lines must target one LPN, because only the first line's TO_LPN_ID was
            // used to load the container.
            if (_shippingStockupDetails.Select(x => x.TO_LPN_ID).Distinct().Count() > 1)
            {
                throw new BusinessException($"所選數據目標託盤不一致 ");
            }

            if (_shippingStockupDetails.Select(x => x.CUSTOMER_ID).Distinct().Count() > 1)
            {
                throw new BusinessException($"所選數據客戶不一致 ");
            }

            if (_shippingContainer == null)
            {
                throw new BusinessException($"容器不存在請先發放 ");
            }

            if (_shippingContainer.STATUS != CommonStatus.New)
            {
                throw new BusinessException($"容器不是開放狀態 ");
            }

            // Comparing only the first line is enough here, since the previous check has already
            // made every line's customer the same.
            if (_shippingStockupDetails.First().CUSTOMER_ID != _shippingContainer.CUSTOMER_ID)
            {
                throw new BusinessException($"所選數據客戶和容器客戶不一致");
            }
        }
        #endregion

        /// <summary>
        /// Picks what is allocated on the selected order lines onto the container (its id is the
        /// target LPN of the stock-up lines) with the order pick processor, as
        /// PickAndAttachContainerService does, under the pick user when one is set; then records the
        /// container's types and sets it picked, all in one transaction.
        /// </summary>
        private void PickAndLoad()
        {
            Commit(() =>
            {
                var pickProcessor = _unity.Resolve<Common.Processor.OrderProcessor.PickProcessor>();
                pickProcessor.SetOptions(new Common.Processor.ShippingOrderOptions()
                {
                    IsNotReloadDetail = true,
                    ToInvKey = new DTO.Other.InvKeyDTO() { LPN_ID = _shippingContainer.SHIPPING_CONTAINER_ID }
                });
                // Auto-commit is turned off on the processor so that committing is left to the
                // Commit call wrapping this block.
                pickProcessor.DisabledAutoCommit();
                _allPickDetails = new List<shipping_pick_detail>();
                foreach (var orderLines in _orderLineDic)
                {
                    // Only pick details with ALLOCATED_QTY above zero are taken; an order whose
                    // selected lines have none is skipped, not rejected.
                    var picks = _repo.GetByQuery<shipping_pick_detail>(x => x.SHIPPING_ORDER_ID == orderLines.Key && orderLines.Value.Contains(x.ORDER_LINE_ID.Value) && x.ALLOCATED_QTY > 0);
                    if (!picks.Any())
                    {
                        continue;
                    }
                    pickProcessor.SetProcessData(picks);
                    pickProcessor.Exceute(orderLines.Key);
                    _allPickDetails.AddRange(picks);
                }
                if (!string.IsNullOrEmpty(_pickUserId))
                {
                    // The picker is set on the same pick objects after the processor has run; with
                    // no user id set, PICKED_BY is left as the processor leaves it.
                    _allPickDetails.ForEach(x => x.PICKED_BY = _pickUserId);
                }
                CreateContainerType();
                UpdateContainerStatus();
            });
        }

        #region sp_CreateContainerType


        /// <summary>
        /// 創建容器類型 剋提單
        /// </summary>
        private void CreateContainerType()
        {
            try
            {

                List<shipping_container_type> containerTypes = new List<shipping_container_type>();
                var containersType = CommonMethod.GetSysCodeDictonary("ContainersType", _unity);
                // The container's own type yields one row with quantity 1, whose description comes
                // from the ContainersType system codes, or stays empty when the code is not listed
                // there.
                if (!string.IsNullOrWhiteSpace(_shippingContainer.SHIPPING_CONTAINER_TYPE))
                {
                    var cttype = new shipping_container_type
                    {
                        SHIPPING_CONTAINER_ID = _shippingContainer.SHIPPING_CONTAINER_ID,
                        CONTAINER_SYS_CODE = _shippingContainer.SHIPPING_CONTAINER_TYPE,
                        CONTAINER_DESCRIPTION = containersType.ContainsKey(_shippingContainer.SHIPPING_CONTAINER_TYPE) ? containersType[_shippingContainer.SHIPPING_CONTAINER_TYPE] : string.Empty,
                        SCONTAINER_QTY = 1,
                        UDF1 = _shippingContainer.LPN_NO

                    };
                    CommonMethod.AutoFillModelData(cttype, _unity);
                    containerTypes.Add(cttype);
                }

                IEnumerable<string> skuIds = _allPickDetails.Select(x => x.SKU_ID).Distinct();
                var skulpnConfgs = _repo.GetByQuery<sku_lpn_setting>(x => skuIds.Contains(x.SKU_ID));
                // Rows are built per owner and SKU pair, and only for pairs that have an LPN
                // setting; other picks add no row.
                foreach (var item in _allPickDetails.GroupBy(x => new { x.OWNER_ID, x.SKU_ID }))
                {
                    var skulpn = skulpnConfgs.Find(x => x.OWNER_ID == item.Key.OWNER_ID && x.SKU_ID == item.Key.SKU_ID);
                    if (skulpn != null)
                    {
                        // Sum skips null PICKED_QTY values, so the result has a value even when
                        // some picks hold no quantity.
                        var pickQty = item.Sum(x => x.PICKED_QTY).Value;
                        // The count is picked quantity over standard number raised by the
                        // tolerance percent, rounded up: 130 picked, standard 50, tolerance 10
                        // gives 130 / 55 = 2.36, so 3; with tolerance null it is 130 / 50 = 2.6,
                        // still 3. A standard number of zero throws, which the catch below wraps.
                        var containerType = new shipping_container_type
                        {
                            SHIPPING_CONTAINER_ID = _shippingContainer.SHIPPING_CONTAINER_ID,
                            CONTAINER_SYS_CODE = skulpn.LPN_CODE,
                            CONTAINER_DESCRIPTION = skulpn.LPN_NAME,
                            SCONTAINER_QTY = (int)Math.Ceiling((pickQty / ((decimal)skulpn.STANDARD_NUMBER * (1 + skulpn.TOLERANCE_RATIO.GetValueOrDefault() / 100)))),
                        };
                        CommonMethod.AutoFillModelData(containerType, _unity);
                        containerTypes.Add(containerType);
                    }
                }

                // Existing type rows for the container are deleted first, so each run replaces
                // them instead of adding duplicates.
                _repo.BatchDelete<shipping_container_type>(x => x.SHIPPING_CONTAINER_ID == _shippingContainer.SHIPPING_CONTAINER_ID);
                if (containerTypes.Any())
                {
                    _repo.BatchInsert(containerTypes.ToArray());
                }
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as a business error carrying the original message, which
                // makes Commit roll back the whole pick.
                throw new BusinessException(WebUI.C.R($"創建容器類型明細失敗，{ex.Message}"));
            }
        }
        #endregion

        #region SP_SWAP_PICK_LOAD_SHIPPING_ORDER_STATUS_B
        private void UpdateContainerStatus()
        {
            // The container is read again by id and that copy is updated; if it is not found, no
            // status change is made.
            var shippingContainer = _repo.GetByID<shipping_container>(_shippingContainer.SHIPPING_CONTAINER_ID);
            if (shippingContainer != null)
            {
                shippingContainer.STATUS = ShippingContainerStatus.Pick;
                _repo.Update<shipping_container>(shippingContainer);
                var shippingContainerStatus = _repo.Get<shipping_container_status>(x => x.ORDER_ID == _shippingContainer.SHIPPING_CONTAINER_ID && x.STATUS == ShippingContainerStatus.Pick, false);
                if (shippingContainerStatus != null)
                {
                    var shpLoginUser = UserContext.GetLoginUser();
                    // Begin and end times are both set to now, with the current login user as
                    // executor, on the container's existing picked status row; no row is created
                    // when none exists.
                    shippingContainerStatus.EXECUTE_B_DATE = DateTime.Now;
                    shippingContainerStatus.EXECUTE_E_DATE = DateTime.Now;
                    shippingContainerStatus.EXECUTE_BY = shpLoginUser.UserID;
                    _repo.Update<shipping_container_status>(shippingContainerStatus);
                }
            }
        }
        #endregion

        private void Commit(Action action)
        {
            // Both commits run inside this open transaction, so nothing done in the action is kept
            // until trans.Commit succeeds.
            using (var trans = _unitOfWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    action();
                    _unitOfWorkWrap.OnlyCommitToUnitOfWork();
                    _unitOfWork.Commit(true);
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    // Any exception from the action or either commit rolls back every change made
                    // in the transaction before being rethrown.
                    trans.Rollback();
                    throw ex;
                }
            }
        }
    }
}
