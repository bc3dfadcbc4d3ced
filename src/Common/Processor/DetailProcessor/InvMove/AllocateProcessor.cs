/*
 * Allocates stock to one inventory-move detail line and can undo that allocation. A caller first
 * hands in the shared caches and, optionally, preloaded stock rows and already-claimed quantities.
 * It then calls SetProcessData for a line, and after it Exceute or Cancel. SetProcessData clears
 * the pick list, so SetPicks must come after it when cancelling. Exceute checks the remaining
 * quantity, takes caller-supplied picks or builds them from matching stock rows with positive
 * available quantity, posts each pick to inventory, queues the picks for insert and raises the
 * line's allocated quantity. Cancel needs every pick still New, then reverses the inventory
 * posting, queues the picks for delete and lowers the allocated quantity by the same sum.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.WebNet;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Enums;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Contract.TMS7.IService.Shipper;
using SCM.WMS7.DTO.Attributes;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.GlobalException;
using SCM.WMS7.DTO.LocationStrategy;
using SCM.WMS7.DTO.Middle;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Interface;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Retrieval.Cascade;
using SCM.WMS7.Service.HU;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Listener.ErrorListener;
using SCM.WMS7.Service.Listener.MoveListener;
using SCM.WMS7.Service.LocationStrategy;
using SCM.WMS7.Service.LocationStrategy.SortStrategy;
using SCM.WMS7.Service.LocationStrategy.StrategyWay;
using SCM.WMS7.Service.Mobile.Implement.HHT;
using SCM.WMS7.Service.UserCodeRule;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.Processor.DetailProcessor.InvMove
{
    /// <summary>
    /// 库存移动分配处理器
    /// </summary>
    public partial class AllocateProcessor
    {
        /// <summary>
        /// 工作上下文
        /// </summary>
        protected IWmsWorkContext _unity;
        /// <summary>
        /// Repository used only for the stock view query when no preloaded rows were given.
        /// </summary>
        private CrudRepositoryBase _repo;
        /// <summary>
        /// Unit of work that receives the inserted or deleted picks and the SQL run by
        /// ExecuteSpInventory; no commit happens in these methods.
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> _unitofWorkWrap;
        /// <summary>
        /// Line being processed; null until SetProcessData, and CheckExist rejects Exceute or
        /// Cancel before that.
        /// </summary>
        private inv_move_detail detail;
        /// <summary>
        /// Picks of the current line: the new ones after Exceute, or the list given to SetPicks for
        /// Cancel; reset to null by SetProcessData.
        /// </summary>
        private List<inv_move_pick_detail> _pickDetailList;
        private SysCodeSetting _sysCode;
        private InvCommonMethod _invCommonMethod;
        private InvTransRecord _invTransRecord;
        /// <summary>
        /// Shared cache that supplies the order; it must be set through SetRelatedData before
        /// Order, Owner or GeneratePicks is used.
        /// </summary>
        private CacheInvMoveRelatedData relatedData;
        protected CacheInvMoveRelatedData RelatedData => relatedData;
        private CacheOwnerInfo ownerInfo;
        /// <summary>
        /// Only when true, and the owner has a ROTATION_RULE_ID, does GeneratePicks sort candidate
        /// stock by the owner's rotation rule; otherwise query order is kept.
        /// </summary>
        private bool isOwnerRotation;
        /// <summary>
        /// Optional preloaded stock rows; when set, GeneratePicks filters this list in memory and
        /// lowers AVAILABLE_QTY on its row objects.
        /// </summary>
        private List<vinventory> _invDatas;
        /// <summary>
        /// Optional quantities already claimed per stock key built from LOT, LOC, LPN_ID and
        /// CASE_ID, deducted from candidate rows before allocating; the dictionary itself is not
        /// modified.
        /// </summary>
        private Dictionary<string, decimal> invKeyQtyDatas;
        private InventoryExecuteType inventoryExecuteType;
        /// <summary>
        /// When false, GeneratePicks throws if no stock row remains instead of returning an empty
        /// list.
        /// </summary>
        private bool isAutoAllocate = true;
        /// <summary>
        /// Quantity to allocate; 0 means the line's whole unallocated remainder, and a positive
        /// value must not exceed that remainder.
        /// </summary>
        private decimal moveQty;
        /// <summary>
        /// Picks supplied by the caller that Exceute saves in place of generating them;
        /// SetProcessData does not clear this, so it stays until replaced.
        /// </summary>
        private List<inv_move_pick_detail> _InputSavePickDetails;
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="unity"></param>
        public AllocateProcessor(IWmsWorkContext unity)
        {
            _unity = unity;
            // Dependencies are resolved at once, so the work context must already provide them.
            InitByUnity();          
        }               

        /// <summary>
        /// 库存移动单
        /// </summary>
        public inv_move Order
        {
            get
            {
                // Fails with a null reference if SetRelatedData has not supplied the cache.
                return this.RelatedData.GetOrder();
            }
        }

        /// <summary>
        /// 库存移动明细
        /// </summary>
        public inv_move_detail Detail
        {
            get
            {
                return detail;
            }
        }        

        /// <summary>
        /// 货主
        /// </summary>
        private owner Owner
        {
            get
            {
                return ownerInfo.GetOwner(Order.OWNER_ID, false);
            }
        }        


        /// <summary>
        /// 单据拣货明细
        /// </summary>
        public List<inv_move_pick_detail> PickDetails
        {
            get
            {
                if (_pickDetailList == null)
                {
                    // Created lazily so Cancel and UpdateDetail see an empty list rather than null
                    // after a reset.
                    _pickDetailList = new List<inv_move_pick_detail>();
                }
                return _pickDetailList;
            }
        }

        /// <summary>
        /// 设置库存集合数据
        /// </summary>
        /// <param name="datas"></param>
        public void SetInvDatas(List<vinventory> datas)
        {
            _invDatas = datas;
        }

        /// <summary>
        /// 设置库存键对应库存数量集合数据
        /// </summary>
        /// <param name="datas"></param>
        public void SetInvKeyQtyDatas(Dictionary<string, decimal> datas)
        {
            invKeyQtyDatas = datas;
        }

        /// <summary>
        /// 设置相关缓存
        /// </summary>
        /// <param name="relatedData"></param>
        public void SetRelatedData(CacheInvMoveRelatedData relatedData)
        {
            this.relatedData = relatedData;
        }

        /// <summary>
        /// Hands in existing picks of the line so Cancel can reverse them; call it after
        /// SetProcessData, which clears the list.
        /// </summary>
        public void SetPicks(List<inv_move_pick_detail> datas)
        {
            _pickDetailList = datas;
        }

        /// <summary>
        /// 设置处理全局数据
        /// </summary>
        /// <param name="detail"></param>
        public void SetProcessData(inv_move_detail detail, bool isAutoAllocate = true, InventoryExecuteType inventoryExecuteType = InventoryExecuteType.N,decimal moveQty=0)
        {
            this.detail = detail;
            this.isAutoAllocate = isAutoAllocate;
            this.inventoryExecuteType = inventoryExecuteType;
            this.moveQty = moveQty;

            // Clears the previous line's picks so the sum in UpdateDetail covers only this line's
            // picks.
            BeginReset();
        }

        /// <summary>
        /// Takes the repository, unit of work wrap, caches and helpers of the work context (as the
        /// InvOtransfer detail processors do).
        /// </summary>
        private void InitByUnity()
        {
            _repo = _unity.Resolve<CrudRepositoryBase>();
            _unitofWorkWrap = _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            // Move status codes, used to turn allowed status numbers into names in
            // CheckDetailStatus errors.
            _sysCode = new SysCodeSetting(SysCodeSetting.MOVE_STATUS, _unity);
            _invCommonMethod = _unity.Resolve<InvCommonMethod>();
            _invTransRecord = _unity.Resolve<InvTransRecord>();
            ownerInfo = _unity.Resolve<CacheOwnerInfo>();
        }

        /// <summary>
        /// 库位、LPN、箱号均与目标相同的拣货不移动任何库存
        /// </summary>
        private void CheckToLoc(List<inv_move_pick_detail> picks)
        {
            // Throws when any pick's source and target location, LPN and case all match. Without
            // TO_* values on the line, generated picks copy the stock row's own location, LPN and
            // case as target and so fail here.
            if (picks.Any(n => n.LOC == n.TO_LOC && n.LPN_ID == n.TO_LPN_ID && n.CASE_ID == n.TO_CASE_ID))
                throw new BusinessException(C.R("InvInfoService_000376"));
        }

        /// <summary>
        /// 设置处理全局数据之前重置数据
        /// </summary>
        private void BeginReset()
        {
            _pickDetailList = null;            
        }

        /// <summary>
        /// 重置数据
        /// </summary>
        private void EndReset()
        {
            _invDatas = null;
            inventoryExecuteType = InventoryExecuteType.N;
            detail = null;
        }



        /// <summary>
        /// 检查可分配数量大小
        /// </summary>
        private void CheckAllocatedQty()
        {
            // Remainder that GetDecReduce derives from MOVE_QTY, MOVE_ALLOCATED_QTY and
            // MOVE_CONFIRM_QTY; a line with nothing left cannot be allocated again.
            decimal detailUnShipQty = CommonMethod.GetDecReduce(Detail.MOVE_QTY, Detail.MOVE_ALLOCATED_QTY, Detail.MOVE_CONFIRM_QTY);



            if (detailUnShipQty <= 0)
            {
                throw new BusinessException(C.R("Processor_000037"));
            }

            // A zero moveQty skips this cap; for example a remainder of 5 with moveQty 8 throws,
            // while moveQty 5 passes.
            if (moveQty>0&& moveQty > detailUnShipQty)
            {
                throw new BusinessException(C.R("Inv_000147"));
            }
        }

        /// <summary>
        /// 生成库存移动拣货明细
        /// </summary>
        /// <returns></returns>
        private List<inv_move_pick_detail> GeneratePicks()
        {           
            List<inv_move_pick_detail> picks = new List<inv_move_pick_detail>();

            // Same remainder as CheckAllocatedQty unless a positive partial quantity was
            // requested.
            decimal allocateQty = moveQty > 0 ? moveQty : CommonMethod.GetDecReduce(detail.MOVE_QTY, detail.MOVE_ALLOCATED_QTY, detail.MOVE_CONFIRM_QTY);
                        
            List<vinventory> invs = null;            

            vinventory queryFilterModel = new vinventory();

            Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters _QueryFilter;
            // With a full stock key given (LOT, LOC, LPN_ID and CASE_ID) only those four fields
            // filter; owner, SKU and lot attributes are not added.
            if (!string.IsNullOrEmpty(detail.LOT) && !string.IsNullOrEmpty(detail.LOC) && !string.IsNullOrEmpty(detail.LPN_ID) && !string.IsNullOrEmpty(detail.CASE_ID))
            {
                queryFilterModel.LOT = detail.LOT;
                queryFilterModel.LOC = detail.LOC;
                queryFilterModel.LPN_ID = detail.LPN_ID;
                queryFilterModel.CASE_ID = detail.CASE_ID;
            }
            else
            {
                // Otherwise owner and SKU always filter, and each attribute the line fills narrows
                // the match while empty ones leave it open.
                queryFilterModel.OWNER_ID = detail.OWNER_ID;
                queryFilterModel.SKU_ID = detail.SKU_ID;

                if (!string.IsNullOrEmpty(detail.LOT))
                {
                    queryFilterModel.LOT = detail.LOT;
                }
                if (!string.IsNullOrEmpty(detail.KEY_LOT))
                {
                    queryFilterModel.KEY_LOT = detail.KEY_LOT;
                }
                if (!string.IsNullOrEmpty(detail.LOC))
                {
                    queryFilterModel.LOC = detail.LOC;
                }
                if (!string.IsNullOrEmpty(detail.LPN_ID))
                {
                    queryFilterModel.LPN_ID = detail.LPN_ID;
                }
                if (!string.IsNullOrEmpty(detail.CASE_ID))
                {
                    queryFilterModel.CASE_ID = detail.CASE_ID;
                }
                if (!string.IsNullOrEmpty(detail.EXTERNAL_LOT))
                {
                    queryFilterModel.EXTERNAL_LOT = detail.EXTERNAL_LOT;
                }
                if (!string.IsNullOrEmpty(detail.SKU_PROPERTY))
                {
                    queryFilterModel.SKU_PROPERTY = detail.SKU_PROPERTY;
                }
                // A null or DateTime.MinValue date counts as not given.
                if (detail.PRODUCE_DATE != null && detail.PRODUCE_DATE != DateTime.MinValue)
                {
                    queryFilterModel.PRODUCE_DATE = detail.PRODUCE_DATE;
                }
                if (detail.EXPIRE_DATE != null && detail.EXPIRE_DATE != DateTime.MinValue)
                {
                    queryFilterModel.EXPIRE_DATE = detail.EXPIRE_DATE;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR01))
                {
                    queryFilterModel.LOT_ATTR01 = detail.LOT_ATTR01;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR02))
                {
                    queryFilterModel.LOT_ATTR02 = detail.LOT_ATTR02;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR03))
                {
                    queryFilterModel.LOT_ATTR03 = detail.LOT_ATTR03;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR04))
                {
                    queryFilterModel.LOT_ATTR04 = detail.LOT_ATTR04;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR05))
                {
                    queryFilterModel.LOT_ATTR05 = detail.LOT_ATTR05;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR06))
                {
                    queryFilterModel.LOT_ATTR06 = detail.LOT_ATTR06;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR07))
                {
                    queryFilterModel.LOT_ATTR07 = detail.LOT_ATTR07;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR08))
                {
                    queryFilterModel.LOT_ATTR08 = detail.LOT_ATTR08;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR09))
                {
                    queryFilterModel.LOT_ATTR09 = detail.LOT_ATTR09;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR10))
                {
                    queryFilterModel.LOT_ATTR10 = detail.LOT_ATTR10;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR11))
                {
                    queryFilterModel.LOT_ATTR11 = detail.LOT_ATTR11;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR12))
                {
                    queryFilterModel.LOT_ATTR12 = detail.LOT_ATTR12;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR13))
                {
                    queryFilterModel.LOT_ATTR13 = detail.LOT_ATTR13;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR14))
                {
                    queryFilterModel.LOT_ATTR14 = detail.LOT_ATTR14;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR15))
                {
                    queryFilterModel.LOT_ATTR15 = detail.LOT_ATTR15;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR16))
                {
                    queryFilterModel.LOT_ATTR16 = detail.LOT_ATTR16;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR17))
                {
                    queryFilterModel.LOT_ATTR17 = detail.LOT_ATTR17;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR18))
                {
                    queryFilterModel.LOT_ATTR18 = detail.LOT_ATTR18;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR19))
                {
                    queryFilterModel.LOT_ATTR19 = detail.LOT_ATTR19;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR20))
                {
                    queryFilterModel.LOT_ATTR20 = detail.LOT_ATTR20;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR21))
                {
                    queryFilterModel.LOT_ATTR21 = detail.LOT_ATTR21;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR22))
                {
                    queryFilterModel.LOT_ATTR22 = detail.LOT_ATTR22;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR23))
                {
                    queryFilterModel.LOT_ATTR23 = detail.LOT_ATTR23;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR24))
                {
                    queryFilterModel.LOT_ATTR24 = detail.LOT_ATTR24;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR25))
                {
                    queryFilterModel.LOT_ATTR25 = detail.LOT_ATTR25;
                }
                // These attributes are checked only against null, not for empty text.
                if (detail.LOT_ATTR26 != null)
                {
                    queryFilterModel.LOT_ATTR26 = detail.LOT_ATTR26;
                }
                if (detail.LOT_ATTR27 != null)
                {
                    queryFilterModel.LOT_ATTR27 = detail.LOT_ATTR27;
                }
                if (detail.LOT_ATTR28 != null)
                {
                    queryFilterModel.LOT_ATTR28 = detail.LOT_ATTR28;
                }
                if (detail.LOT_ATTR29 != null)
                {
                    queryFilterModel.LOT_ATTR29 = detail.LOT_ATTR29;
                }
                if (detail.LOT_ATTR30 != null)
                {
                    queryFilterModel.LOT_ATTR30 = detail.LOT_ATTR30;
                }
                if (!string.IsNullOrEmpty(detail.FACTORY_CODE))
                {
                    queryFilterModel.FACTORY_CODE = detail.FACTORY_CODE;
                }
                if (!string.IsNullOrEmpty(detail.STORAGE_LOCATION))
                {
                    queryFilterModel.STORAGE_LOCATION = detail.STORAGE_LOCATION;
                }
            }
            // Builds search conditions from the filter model, then adds AVAILABLE_QTY > 0 so
            // emptied stock never yields a pick.
            _QueryFilter = _invCommonMethod.GetSearchParaByModel(queryFilterModel);
            _QueryFilter.QueryModel.Items.Add(new ConditionItem
            {
                Field = "AVAILABLE_QTY",
                Method = QueryMethod.GreaterThan,
                Value = 0
            });
            IQueryable<vinventory> invQuery;
            // When the caller has preloaded stock rows the same filter is applied in memory
            // instead of querying the database, so reductions made by earlier lines on that list
            // take effect. Rows read from the view are not tracked, so the AVAILABLE_QTY
            // reductions below stay in memory and are never written back to the view.
            if (_invDatas == null)
            {
                invQuery = _repo.GetQueryableByQuery<vinventory>().AsNoTracking().Where(_QueryFilter.QueryModel);
            }
            else
            {
                invQuery = _invDatas.AsQueryable().Where(_QueryFilter.QueryModel);
            }
            //按货主周转规则排序
            if (isOwnerRotation && !string.IsNullOrWhiteSpace(Owner.ROTATION_RULE_ID))
            {
                InvConditionManager conditionManager = _unity.Resolve<InvConditionManager>();
                // Sort comes from the owner's rotation rule, built for a source that carries
                // AVAILABLE_QTY and without table-name prefixes, matching the vinventory query.
                conditionManager.SetConditions(new InvConditionOption
                {
                    ROTATION_RULE_ID = Owner.ROTATION_RULE_ID,
                    HAS_AVAILABLE_QTY_FIELD = true,
                    NEED_TABLE_NAME = false
                });
                string sort = conditionManager.GetSort();
                invQuery = CommonMethod.OrderBy(invQuery, sort);
            }
            // Materialised before deductions, since FilterAllocatedInvs and the loop below change
            // AVAILABLE_QTY on these row objects.
            invs = invQuery.ToList();
            FilterAllocatedInvs(invs);
            // Manual allocation must find stock; automatic allocation goes on and may return no
            // picks, leaving the line's allocated quantity unchanged.
            if (!isAutoAllocate)
            {
                if (invs == null || invs.Count == 0)
                {
                    throw new BusinessException(C.R("库存数量不足,不能分配"));
                }
            }
            // Rows are used in query order (rotation order when sorted) until the requested
            // quantity is covered; if stock runs out first, the picks cover less than asked and no
            // error is raised.
            foreach (var inv in invs)
            {
                inv_move_pick_detail pick = new inv_move_pick_detail();
                // The pick starts from the line's values, then gets a new GUID, the New status and
                // the order's device-task flag.
                pick.Extend(detail);
                pick.GUID = Guid.NewGuid().ToString("N");
                pick.MOVE_STATUS_SC = InvMoveStatus.New;
                pick.IS_CREATE_DEVICE_TASK = Order.IS_GENERATE_DEVICE_TASK;

                #region 库存条件

                // Source fields take the line's value when given and the stock row's otherwise, so
                // each pick names the exact stock it draws from.
                if (string.IsNullOrEmpty(detail.LOT))
                {
                    pick.LOT = inv.LOT;
                }
                else
                {
                    pick.LOT = detail.LOT;
                }

                if (string.IsNullOrEmpty(detail.KEY_LOT))
                {
                    pick.KEY_LOT = inv.KEY_LOT;
                }
                else
                {
                    pick.KEY_LOT = detail.KEY_LOT;
                }

                if (string.IsNullOrEmpty(detail.LOC))
                {
                    pick.LOC = inv.LOC;
                }
                else
                {
                    pick.LOC = detail.LOC;
                }

                // LPN and case use CheckIsNull rather than string.IsNullOrEmpty to decide whether
                // the line gave a value.
                if (CommonMethod.CheckIsNull(detail.LPN_ID))
                {
                    pick.LPN_ID = inv.LPN_ID;
                }
                else
                {
                    pick.LPN_ID = detail.LPN_ID;
                }

                if (CommonMethod.CheckIsNull(detail.CASE_ID))
                {
                    pick.CASE_ID = inv.CASE_ID;
                }
                else
                {
                    pick.CASE_ID = detail.CASE_ID;
                }

                #endregion

                #region 目标库存条件

                // An empty target falls back to the stock row's own location, LPN or case, so a
                // line may change only some of them.
                if (string.IsNullOrEmpty(detail.TO_LOC))
                {
                    pick.TO_LOC = inv.LOC;
                }
                else
                {
                    pick.TO_LOC = detail.TO_LOC;
                }

                if (CommonMethod.CheckIsNull(detail.TO_LPN_ID))
                {
                    pick.TO_LPN_ID = inv.LPN_ID;
                }
                else
                {
                    pick.TO_LPN_ID = detail.TO_LPN_ID;
                }

                if (CommonMethod.CheckIsNull(detail.TO_CASE_ID))
                {
                    pick.TO_CASE_ID = inv.CASE_ID;
                }
                else
                {
                    pick.TO_CASE_ID = detail.TO_CASE_ID;
                }

                #endregion

                // Takes the whole row or only what is still needed; with 10 to allocate and rows
                // of 6 and 8, the first pick takes 6 and leaves 4, the second takes 4 and leaves
                // that row at 4.
                if (allocateQty >= inv.AVAILABLE_QTY)
                {
                    pick.MOVE_QTY = inv.AVAILABLE_QTY;
                    allocateQty -= inv.AVAILABLE_QTY.GetValueOrDefault();
                    inv.AVAILABLE_QTY = 0;
                }
                else
                {
                    inv.AVAILABLE_QTY -= allocateQty;

                    pick.MOVE_QTY = allocateQty;
                    allocateQty = 0;
                }


                CommonMethod.AutoFillModelData(pick, _unity, true,true);

                picks.Add(pick);

                // Stops once covered, so later rows keep their AVAILABLE_QTY.
                if (allocateQty <= 0)
                {
                    break;
                }
            }

            return picks;
        }

        /// <summary>
        /// Deducts quantities already claimed by other lines from the candidate rows and drops rows
        /// left with nothing available.
        /// </summary>
        private void FilterAllocatedInvs(List<vinventory> invs)
        {
            if (invKeyQtyDatas != null)
            {
                // Works on a copy, so the caller's dictionary keeps its amounts and each call
                // deducts them in full again.
                var keyQtyDatas = invKeyQtyDatas.ToDictionary(n => n.Key, n => n.Value);

                List<vinventory> removeList = new List<vinventory>();
                foreach (var item in invs)
                {
                    var key = CommonMethod.GenerateUniqueKey(item.LOT, item.LOC, item.LPN_ID, item.CASE_ID);

                    if (keyQtyDatas.ContainsKey(key))
                    {

                        var keyQty = keyQtyDatas[key];

                        // Deducts no more than the row holds; a claim of 5 on a row of 8 leaves 3
                        // and uses up the key, while a claim of 5 on a row of 3 leaves 0 and keeps
                        // 2 for the next row with that key.
                        var active = Math.Min(keyQty, item.AVAILABLE_QTY.GetValueOrDefault());

                        item.AVAILABLE_QTY -= active;

                        keyQtyDatas[key] -= active;

                        // A used-up key is dropped so later rows with the same key are not
                        // reduced.
                        if (keyQtyDatas[key] == 0)
                        {
                            keyQtyDatas.Remove(key);
                        }

                        // Emptied rows are collected and removed after the loop, since the list
                        // cannot change while it is enumerated.
                        if (item.AVAILABLE_QTY.GetValueOrDefault() == 0)
                        {
                            removeList.Add(item);
                        }
                    }
                }

                invs.RemoveAll(removeList);
            }

        }

        /// <summary>
        /// Supplies ready-made picks for Exceute, which then skips GeneratePicks but still runs the
        /// checks and inventory posting.
        /// </summary>
        public void SetSaveAllocateDatas(List<inv_move_pick_detail> picks)
        {
            _InputSavePickDetails = picks;
        }

        /// <summary>
        /// 执行分配 
        /// </summary>
        public void Exceute()
        {
            #region 验证是否可分配

            // SetProcessData must have set the line first.
            CheckExist();
            CheckAllocatedQty();


            #endregion

            List<inv_move_pick_detail> picks = _InputSavePickDetails ?? GeneratePicks();

            //保存拣货明细
            CheckToLoc(picks);
            // Inventory is posted per pick before the picks are queued for insert; an exception
            // here leaves them unqueued and the line's quantity unchanged.
            UpdateInventory(picks, false);
            // PickDetails then feeds UpdateDetail's sum; it holds only these picks if it was empty
            // before, as SetProcessData leaves it.
            PickDetails.AddRange(picks);
            _unitofWorkWrap.Insert(picks);

            UpdateDetail(isCancel: false);
        }

        /// <summary>
        /// 更新库存移动明细
        /// </summary>
        /// <param name="isCancel"></param>
        private void UpdateDetail(bool isCancel)
        {
            int optType = isCancel ? -1 : 1;

            // Adds or subtracts the sum of all picks; with 3 allocated and picks of 4 and 2,
            // allocation gives 9 and cancelling them again gives 3.
            Detail.MOVE_ALLOCATED_QTY = Detail.MOVE_ALLOCATED_QTY + (PickDetails.Sum(s => s.MOVE_QTY) * optType);

            // Status is recomputed after the quantity change, passing the updated line itself.
            Detail.MOVE_STATUS_SC = _invCommonMethod.GetInvMoveDetailStatus(Detail.MOVE_ID, Detail.LINE_ID.ToString(), _unity,Detail);
        }

        /// <summary>
        /// 更新库存
        /// </summary>
        /// <param name="picks"></param>
        /// <param name="isCancel"></param>
        private void UpdateInventory(List<inv_move_pick_detail> picks, bool isCancel)
        {
            int opt = isCancel ? -1 : 1;
            foreach (var item in picks)
            {
                // Positive on allocation and negative on cancel, both posted as MoveAllocate with
                // the execute type given to SetProcessData.
                var qty = CommonMethod.GetDecValue(item.MOVE_QTY) * opt;

                _invTransRecord.ExecuteSpInventory(_unitofWorkWrap.UnitOfWork, item, nameof(inv_move_pick_detail), "N", InvOperationType.MoveAllocate, qty, null, true, _unitofWorkWrap.ExecuteSql, null, inventoryExecuteType);
            }
        }

        /// <summary>
        /// 取消分配
        /// </summary>
        public void Cancel()
        {
            //没有拣货任务不执行                
            if (PickDetails.Count == 0) { return; }

            CheckExist();
            // Only Allocated, PartAllocated or PartConfirmed lines can be cancelled; cancelled or
            // closed lines fail first.
            CheckDetailStatus(InvMoveStatus.Allocated, InvMoveStatus.PartAllocated, InvMoveStatus.PartConfirmed);
            PickDetails.ForEach(f =>
            {
                // Any pick past New aborts the cancel before inventory is touched, so nothing is
                // partly reversed.
                CheckPickStatus(f);
            });

            //还原库存
            UpdateInventory(PickDetails, true);
            _unitofWorkWrap.Delete(PickDetails);

            // Subtracts the same sum that was just reversed in inventory.
            UpdateDetail(isCancel: true);
        }

        /// <summary>
        /// 检查拣货明细状态
        /// </summary>
        private void CheckPickStatus(inv_move_pick_detail pick)
        {
            if (!pick.MOVE_STATUS_SC.Equals(InvMoveStatus.New))
            {
                throw new BusinessException(C.R("Processor_Inv_000012"));
            }
        }

        /// <summary>
        /// 检查是否存在
        /// </summary>
        private void CheckExist()
        {
            if (Detail == null)
            {
                throw new BusinessException(C.R("AssetsManager_000018"));
            }
        }

        /// <summary>
        /// 检查明细状态
        /// </summary>
        public void CheckDetailStatus(params int[] status)
        {
            // Cancelled and Closed lines always fail, whatever statuses are passed.
            if (Detail.MOVE_STATUS_SC.Equals(CommonStatus.Cancelled) || Detail.MOVE_STATUS_SC.Equals(CommonStatus.Closed))
            {
                throw new BusinessException(string.Format(C.R("Processor_Inv_000013"), Order.MOVE_ID));
            }

            // An empty status list skips this check; otherwise the error names the allowed
            // statuses through the move status codes.
            if (status.Length != 0 && !status.Contains(Detail.MOVE_STATUS_SC))
            {
                throw new BusinessException(string.Format(C.R("Processor_Inv_000014"), Detail.MOVE_ID + Detail.LINE_ID, string.Join(",", status.Select(n => _sysCode.GetDetailName(n.ToString())))));
            }
        }



    }
}
