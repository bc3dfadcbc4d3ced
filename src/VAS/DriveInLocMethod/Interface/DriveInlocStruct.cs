/*
 * Runs a pallet pick at a drive-in location under a per-location lock. It first checks the pick
 * LPN and quantity against the stock the location query returns, then runs the concrete subclass's
 * ExecutePickReplace. If PickReplaceDatas still holds a positive quantity, the other order kinds
 * (shipping, VAS, assembly, disassembly) are asked in turn to absorb it through ExecuteInvReplace.
 * The chained instances share their lists because SetUpExecuteRes copies list references, so
 * entries added by any of them accumulate in the lists this instance finally posts through
 * InvTransRecord. Callers set SetType, SetInvQuery (with a LOC item), SetBusinessQuery and
 * SerPickInfo before Execute.
 */
using FunctionStatusProxyService;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.Contract.Log.Services;
using SCM.RoleManage.DTO;
using SCM.RoleManage.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SCM.WMS7.DTO.VAS.DriveInLOC;

namespace SCM.WMS7.Service.VAS.DriveInLocMethod.Interface
{
    public abstract partial class DriveInlocStruct : IDriveInlocInterface
    {
        protected IWmsWorkContext _unity;
        private List<vinventory> _invDatas;
        private QueryModel _invQuery;
        protected CrudRepositoryBase _repo;
        protected UnitOfWork<scmwmsContext> _unitofWork;
        protected WHConfigQueryDTO _whModel;
        /// <summary>
        /// Quantity to take from the pallet. It is set by SerPickInfo, checked by CheckSetInfo and
        /// CheckLpnInvDatas, and must be down to zero or less by the end of Execute. It is copied
        /// by value into each chained instance.
        /// </summary>
        protected decimal _pickQty;
        /// <summary>
        /// True when at least one replacing entry still has a positive quantity. Execute reads it
        /// to decide whether to run the chain at all and to stop the replacement loop.
        /// </summary>
        public bool IsReplaceComplete => PickReplaceDatas.Any(a => a.QTY > 0);
        protected List<PickMethodDataDTO> _pickReplaceDatas;
        protected List<PickMethodDataDTO> _renInvDatas;
        protected List<PickMethodDataDTO> _needAllocateInvDatas;
        protected List<PickMethodDataDTO> _beReplacePickDatas;
        protected string _pickLpnId;
        /// <summary>
        /// Execute gives each chained instance its own copy of this query, keeping only the items
        /// whose Field names a property of that instance's pick-detail type.
        /// </summary>
        protected QueryModel _businessQuery;
        protected  NextNumGenService _nextNumGenService;

        /// <summary>
        /// 托盘库位上的库存 (SetInvQuery 的条件); shared between the chained instances by SetUpExecuteRes.
        /// </summary>
        public List<vinventory> InvDatas => _invDatas ??= global::Quantum.FrameWorkCore.EFEx.DynamicSearch.QueryableExtensions.Where(_repo.GetQueryableByQuery<vinventory>(v => true, true), _invQuery).ToList();

        /// <summary>
        /// 入位链上的各业务 (出库、增值、组装、拆卸); Execute puts the type set by SetType first.
        /// </summary>
        protected List<ExecutePicks> ExecList => _execList ??= new List<ExecutePicks>
        {
            new ExecutePicks { type = typeof(shipping_pick_detail), ExecClass = new Class.Shipping(_unity), SeqNo = 1 },
            new ExecutePicks { type = typeof(vas_pick_detail), ExecClass = new Class.VasOrder(_unity), SeqNo = 2 },
            new ExecutePicks { type = typeof(assembly_pick_detail), ExecClass = new Class.Assembly(_unity), SeqNo = 3 },
            new ExecutePicks { type = typeof(disassembly_pick_detail), ExecClass = new Class.Disassembly(_unity), SeqNo = 4 },
        };

        /// <summary>
        /// Every collaborator comes from the work context, so an instance is bound to one unit of
        /// work and one warehouse.
        /// </summary>
        protected DriveInlocStruct(IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            _whModel = CommonMethod.GetWh(unity);
            _nextNumGenService = NextNumGenService.GetInstance();
            _orgPickIds = new List<string>();
            _invTransRecord = unity.Resolve<InvTransRecord>();
        }
        

        /// <summary>
        /// This getter and the three below create their list on first read. SetUpExecuteRes reads
        /// them through these getters, so a chained instance always receives a real list that it
        /// shares with its source.
        /// </summary>
        public List<PickMethodDataDTO> PickReplaceDatas
        {
            get
            {
                if (_pickReplaceDatas == null)
                {
                    _pickReplaceDatas = new List<PickMethodDataDTO>();
                }
                return _pickReplaceDatas;
            }
        }
        public List<PickMethodDataDTO> RenInvDatas
        {
            get
            {
                if (_renInvDatas == null)
                {
                    _renInvDatas = new List<PickMethodDataDTO>();
                }
                return _renInvDatas;
            }
        }
        public List<PickMethodDataDTO> NeedAllocateInvDatas
        {
            get
            {
                if (_needAllocateInvDatas == null)
                {
                    _needAllocateInvDatas = new List<PickMethodDataDTO>();
                }
                return _needAllocateInvDatas;
            }
        }
        public List<PickMethodDataDTO> BeReplacePickDatas
        {
            get
            {
                if (_beReplacePickDatas == null)
                {
                    _beReplacePickDatas = new List<PickMethodDataDTO>();
                }
                return _beReplacePickDatas;
            }
        }
        protected List<string> _orgPickIds;
        protected List<lot_attribute> _lotAttributeDats;
        protected InvTransRecord _invTransRecord;
        protected List<string> _lotMustMatchFields;

        public void SetInvQuery(QueryModel query)
        {
            _invQuery = query;
        }
        public void SetBusinessQuery(QueryModel query)
        {
            _businessQuery = query;
        }

        /// <summary>
        /// A null or empty list returns early and leaves any earlier fields in place. Otherwise
        /// every name must be a property of LotAttributeDTO, and one unknown name throws before
        /// anything is stored.
        /// </summary>
        public void SetLotMustMatchFields(List<string> fields)
        {
            if (fields == null || !fields.Any())
            {
                return;
            }
            var lotFields = typeof(LotAttributeDTO).GetProperties().Select(s => s.Name).ToList();
            if (fields.Any(a => !lotFields.Contains(a)))
            {
                throw new BusinessException(C.R("FORCED_MATCHING_LOT_PRO_ERROR"));
            }
            _lotMustMatchFields = fields;
            // The lot attributes the forced match reads for each pick line's LOT: those of the
            // stock at the location the pick is taken from.
            var lots = InvDatas.Select(s => s.LOT).Distinct().ToList();
            // This reads InvDatas, so the inventory query must already be set. The lot attribute
            // rows are limited to the LOT values found at that location.
            _lotAttributeDats = _repo.GetByQuery<lot_attribute>(l => lots.Contains(l.LOT));

        }
        /// <summary>
        /// Reports whether SetLotMustMatchFields has stored at least one field.
        /// </summary>
        public bool IsMustMatchLotField => _lotMustMatchFields != null && _lotMustMatchFields.Any();


        /// <summary>
        /// 不能匹配出来的东西，分配到出货单上面
        /// </summary>
        private void NeedAllocateToOrder()
        {
            if (NeedAllocateInvDatas != null && NeedAllocateInvDatas.Any())
            {
                foreach (var item in NeedAllocateInvDatas)
                {
                    // The record is built only so that ExecuteSpInventory can be called, and it is
                    // not added to the unit of work here. The "N" flag is passed the same way in
                    // ReturnToInv.
                    var sp = new shipping_pick_detail();
                    sp.Extend(item);
                    sp.SKU_OWNER_ID = item.OWNER_ID;
                    sp.ALLOCATED_QTY = item.QTY;
                    sp.TO_LOC = item.LOC;
                    sp.TO_LPN_ID = item.LPN_ID;
                    sp.TO_CASE_ID = item.CASE_ID;
                    _invTransRecord.ExecuteSpInventory(_unitofWork, sp, nameof(shipping_pick_detail), "N",
                        InvOperationType.Allocate, sp.ALLOCATED_QTY.GetValueOrDefault());
                }
            }
        }

        /// <summary>
        /// 未拣货的给还给库存,不用减去分配数
        /// </summary>
        private void ReturnToInv()
        {
            if (RenInvDatas != null && RenInvDatas.Any())
            {
                foreach (var item in RenInvDatas)
                {
                    var sp = new shipping_pick_detail();
                    sp.Extend(item);
                    sp.SKU_OWNER_ID = item.OWNER_ID;
                    sp.ALLOCATED_QTY = item.QTY;
                    sp.TO_LOC = item.LOC;
                    sp.TO_LPN_ID = item.LPN_ID;
                    sp.TO_CASE_ID = item.CASE_ID;
                    _invTransRecord.ExecuteSpInventory(_unitofWork, sp, nameof(shipping_pick_detail), "N",
                        InvOperationType.Allocate, -sp.ALLOCATED_QTY.GetValueOrDefault());
                }
            }
        }

        /// <summary>
        /// 传值
        /// </summary>
        /// <param name="pick"></param>
        public void SetUpExecuteRes(DriveInlocStruct pick)
        {
            _invDatas = pick.InvDatas;
            _invQuery = pick._invQuery;
            _pickQty = pick._pickQty;
            _pickReplaceDatas = pick.PickReplaceDatas;
            _renInvDatas = pick.RenInvDatas;
            _beReplacePickDatas = pick.BeReplacePickDatas;
            _needAllocateInvDatas = pick.NeedAllocateInvDatas;
            _pickLpnId = pick._pickLpnId;
            _lotMustMatchFields = pick._lotMustMatchFields;
        }

        /// <summary>
        /// 不够拣货转到替代拣货清单里
        /// </summary>
        /// <param name="data">对象</param>
        /// <param name="Qty"></param>
        /// <param name="IsPick">1 还原库存，2,分配进车要减分配数</param>
        /// <param name="fromData">替代物料来源</param>
        public void AddPickMethodList<T>(T data, decimal Qty, int IsPick, T fromData = null) where T : class
        {
            PropertyInfo[] propertyInfo = typeof(T).GetProperties();
            var ownerId = propertyInfo.FirstOrDefault(f => f.Name == nameof(vinventory.OWNER_ID))?.GetValue(data)
                ?.ToString();
            var skuId = propertyInfo.FirstOrDefault(f => f.Name == nameof(vinventory.SKU_ID))?.GetValue(data)
                ?.ToString();
            var lotId = propertyInfo.FirstOrDefault(f => f.Name == nameof(vinventory.LOT))?.GetValue(data)?.ToString();
            var keyLotId = propertyInfo.FirstOrDefault(f => f.Name == nameof(vinventory.KEY_LOT))?.GetValue(data)
                ?.ToString();
            var locId = propertyInfo.FirstOrDefault(f => f.Name == nameof(vinventory.LOC))?.GetValue(data)?.ToString();
            var lpnId = propertyInfo.FirstOrDefault(f => f.Name == nameof(vinventory.LPN_ID))?.GetValue(data)
                ?.ToString();
            var caseId = propertyInfo.FirstOrDefault(f => f.Name == nameof(vinventory.CASE_ID))?.GetValue(data)
                ?.ToString();

            if (IsPick == 1)
            {/*收回来的替代*/
                // This entry is later given back to stock by ReturnToInv.
                PickMethodDataDTO renAddPick = RenInvDatas.FirstOrDefault(a =>
                    a.LOT == lotId && a.LOC == locId && a.LPN_ID == lpnId && a.CASE_ID == caseId);
                if (renAddPick == null)
                {
                    RenInvDatas.Add(new PickMethodDataDTO(ownerId, skuId, lotId,keyLotId, locId, lpnId, caseId, Qty, null));

                }
                else
                {
                    renAddPick.QTY += Qty;
                }
            }
            else if(IsPick==2)
            {/*不能匹配分配到订单*/
                // This entry is later allocated to an order by NeedAllocateToOrder.
                PickMethodDataDTO renAddPick = NeedAllocateInvDatas.FirstOrDefault(a =>
                   a.LOT == lotId && a.LOC == locId && a.LPN_ID == lpnId && a.CASE_ID == caseId);
                if (renAddPick == null)
                {
                    NeedAllocateInvDatas.Add(new PickMethodDataDTO(ownerId, skuId, lotId,keyLotId, locId,lpnId,caseId, Qty,null));

                }
                else
                {
                    renAddPick.QTY += Qty;
                }

            }
            else
            {
                // Any other IsPick value records a replacement pair. fromData is the pick being
                // replaced, and data is the stock that replaces it.
                var fromlotId = propertyInfo.FirstOrDefault(f => f.Name == nameof(vinventory.LOT))?.GetValue(fromData)
                    ?.ToString();
                 var fromkeyLotId = propertyInfo.FirstOrDefault(f => f.Name == nameof(vinventory.KEY_LOT))?.GetValue(fromData)
                    ?.ToString();
                var fromlocId = propertyInfo.FirstOrDefault(f => f.Name == nameof(vinventory.LOC))?.GetValue(fromData)
                    ?.ToString();
                var fromlpnId = propertyInfo.FirstOrDefault(f => f.Name == nameof(vinventory.LPN_ID))?.GetValue(fromData)
                    ?.ToString();
                var fromcaseId = propertyInfo
                    .FirstOrDefault(f => f.Name == nameof(vinventory.CASE_ID))?.GetValue(fromData)?.ToString();
                // The GUID links the replaced entry to its replacing entry. When the replaced
                // entry already exists, its GUID is reused so that both sides stay paired.
                var tempGuId = Guid.NewGuid().ToString();
                var fromOne = BeReplacePickDatas.FirstOrDefault(a =>
                    a.LOT == fromlotId && a.LOC == fromlocId && a.LPN_ID == fromlpnId && a.CASE_ID == fromcaseId);
                if (fromOne == null)
                {
                    // Owner and SKU are taken from data, not fromData, so the replaced entry
                    // carries the replacing stock's owner and SKU.
                    BeReplacePickDatas.Add(new PickMethodDataDTO(ownerId, skuId, fromlotId, fromkeyLotId, fromlocId, fromlpnId,
                        fromcaseId, Qty, tempGuId));
                }
                else
                {
                    fromOne.QTY += Qty;
                    tempGuId = fromOne.GUID;
                }

                PickMethodDataDTO toOne = PickReplaceDatas.FirstOrDefault(a =>
                    a.LOT == lotId && a.LOC == locId && a.LPN_ID == lpnId && a.CASE_ID == caseId);
                // An existing replacing entry keeps its first GUID even when this call merges a
                // quantity tied to a different replaced entry.
                if (toOne == null)
                {
                    PickReplaceDatas.Add(new PickMethodDataDTO(ownerId, skuId, lotId, keyLotId, locId, lpnId, caseId, Qty,
                        tempGuId));
                }
                else
                {
                    toOne.QTY += Qty;
                }
            }
        }

        /// <summary>
        /// 设置拣货信息
        /// </summary>
        /// <param name="pickLpnId"></param>
        /// <param name="qty"></param>
        public void SerPickInfo(string pickLpnId, decimal qty)
        {
            _pickLpnId = pickLpnId;
            _pickQty = qty;
            _invDatas = null;
            _execList = null;
            _pickReplaceDatas = null;
            _beReplacePickDatas = null;
            _needAllocateInvDatas = null;
            _renInvDatas = null;
        }

        /// <summary>
        /// 检查初始查询
        /// </summary>
        private void CheckSetInfo()
        {
            if (string.IsNullOrEmpty(_pickLpnId))
            {
                throw new BusinessException($"{C.R("Pick")}{C.R("LPN_ID")}{C.R("IS_NOT_NULL")}");
            }

            if (_pickQty <= 0)
            {
                throw new BusinessException(C.R("CustomsDeclaration_000023"));
            }
        }

        /// <summary>
        /// The pick quantity cannot exceed the summed INV_QTY of the rows at the location whose
        /// LPN_ID is the pick LPN. For example, rows of 10 and 15 allow at most 25.
        /// </summary>
        private void CheckLpnInvDatas()
        {
            if (_pickQty > InvDatas.Where(w => w.LPN_ID == _pickLpnId).Sum(s => s.INV_QTY))
            {
                throw new BusinessException($"{C.R("PICKED_QTY")},{C.R("大于")},{C.R("托盘")},{C.R("INV_QTY")}");
            }
        }

        public void Execute()
        {
            // The lock name is combined with the value of the inventory query's LOC item. First
            // throws if no such item exists, and NoWait means a run already holding the same
            // location's lock is not waited for.
            using (var _locker = QuantumLockManagerProxy.GetQuantumLockManager("ProductionPickDriveInLoc",
                _invQuery.Items.First(f => f.Field == "LOC").Value.ToString(), lockCondition: QuantumLockManagerProxy.LockCondition.NoWait))
            {
                _locker.SetWhId(CommonMethod.GetWhGid(_unity));
                _locker.Lock();
                CheckSetInfo();
                CheckLpnInvDatas();
                // SetType must have been called, or First throws. The matching chain entry is
                // moved to SeqNo 0 and given this instance in place of its new subclass instance,
                // so the caller's own order kind runs first.
                var dataFirst = ExecList.First(f => f.type == _execType);
                dataFirst.SeqNo = 0;
                dataFirst.ExecClass = this;
                // The setting value is a comma-separated list of lot attribute names, with empty
                // pieces dropped. A missing setting gives null, which SetLotMustMatchFields
                // ignores.
                dataFirst.ExecClass.SetLotMustMatchFields(CacheSysSetting.GetSettingValue(_unity, "SYS-10247")?.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList());/*强制匹配批属性品名*/
                dataFirst.ExecClass.ExecutePickReplace(); /*对标品进行一次查询是否替代拣货*/
                // dataFirst.ExecClass is this instance, so this keeps the quantity left after
                // ExecutePickReplace. CheckPickQty reads that value at the end.
                _pickQty = dataFirst.ExecClass._pickQty;
                
                if (dataFirst.ExecClass.IsReplaceComplete)
                {
                    // Each kind in turn receives the state of the kind with the next-lower SeqNo,
                    // or of this instance for the first one. Because the lists are shared, every
                    // kind works on the same replacement, return and allocation lists.
                    foreach (var item in ExecList.OrderBy(o => o.SeqNo))
                    {
                        var prodNames = item.type.GetProperties().Select(s => s.Name).ToList();
                        item.ExecClass.SetBusinessQuery(new QueryModel()
                        {
                            Items = dataFirst.ExecClass._businessQuery.Items
                                .Where(w => prodNames.Contains(w.Field)).ToList()
                        });
                        var pick = dataFirst.ExecClass;
                        var pickClass = ExecList.Where(w => w.SeqNo < item.SeqNo).OrderBy(o => o.SeqNo)
                            .LastOrDefault();
                        if (pickClass != null)
                        {
                            pick = pickClass.ExecClass;
                        }

                        item.ExecClass.SetUpExecuteRes(pick);

                        // Only kinds that report a need for replacement supply pick quantities and
                        // a minimum lot number. Later steps only look at those kinds.
                        item.IsNeedReplace = item.ExecClass.GetReplaceMark(); /*获取是否需要替代*/
                        if (item.IsNeedReplace)
                        {
                            item.OrderPickQtys = item.ExecClass.GetOrderPickQtys(); /*获取需要拣货数量lo*/
                            item.MinLotNo = item.ExecClass.GetLotNos().Min(); /*找出全部最小批次*/
                        }
                    }

                    /*获取替代标品*/
                    decimal replaceQty = PickReplaceDatas.Sum(s => s.QTY);
                    var replaceDatas = ExecList.Where(w => w.IsNeedReplace).ToList();
                    // Of the kinds with an order pick quantity exactly equal to the total
                    // replacement quantity, only the first one runs. It is set up directly from
                    // this instance.
                    if (replaceDatas.Any(a => a.OrderPickQtys.Any(a1 => a1.Qty == replaceQty)))
                    {
                        replaceDatas.First(f => f.OrderPickQtys.Any(a => a.Qty == replaceQty)).ExecClass
                            .SetUpExecuteRes(dataFirst.ExecClass);
                        replaceDatas.First(f => f.OrderPickQtys.Any(a => a.Qty == replaceQty)).ExecClass
                            .ExecuteInvReplace();
                    }
                    else
                    {
                        /*找出最小批次信息  先进行按批次进行排序，再找到对应的出货单 执行 index 序数为1*/
                        decimal idxNo = 1;
                        List<ExecutePicks>
                            orderPickInfoDtoList = replaceDatas.OrderBy(o => o.MinLotNo).ToList(); /*对最小批次进行禅序排序*/
                        // A kind's new SeqNo here is its largest order pick quantity divided by
                        // the replacement total. For example, a largest quantity of 30 against 20
                        // to replace gives 1.5, so kinds with smaller orders run first.
                        orderPickInfoDtoList.ForEach(o =>
                        {
                            var qtyList = o.OrderPickQtys.OrderByDescending(o1 => o1.Qty).ToList();
                            var index = qtyList.FindIndex(f2 => f2.Qty == replaceQty);
                            if (index >= 0)
                            {
                                o.SeqNo = 1 / (index + 2);
                            }
                            else
                            {
                                o.SeqNo = o.OrderPickQtys.Max(m => m.Qty) / replaceQty;
                            }
                        });
                        /*找到*/
                        foreach (var item in replaceDatas.OrderBy(o => o.SeqNo).ToList())
                        {
                            // Each kind receives the state of the kind with the next-lower SeqNo.
                            // A kind that shares its SeqNo with another does not receive that
                            // kind's state.
                            var pick = dataFirst.ExecClass;
                            var pickClass = replaceDatas.Where(w => w.SeqNo < item.SeqNo).OrderBy(o => o.SeqNo)
                                .LastOrDefault();
                            if (pickClass != null)
                            {
                                pick = pickClass.ExecClass;
                            }

                            item.ExecClass.SetUpExecuteRes(pick); //设置基础数据
                            item.ExecClass.ExecuteInvReplace(); //执行逻辑
                            // The loop stops once no replacing entry has a positive quantity left.
                            if (!item.ExecClass.IsReplaceComplete)
                            {
                                break;
                            }
                        }
                    }
                }

                /*不能匹配的挂到出货单上*/
                NeedAllocateToOrder();
                /*未拣货的给还给库存*/
                ReturnToInv();
                // Throws if the quantity left after ExecutePickReplace is still above zero. A
                // nonzero _pickQty at this point means the pallet pick exceeds what the orders can
                // take.
                CheckPickQty();
            }
        }

        private void CheckPickQty()
        {
            if (_pickQty > 0)
            {
                throw new Exception(C.R("托盘拣货数量大于单据可拣货数量"));
            }
        }

        /// <summary>
        /// This is set by SetType and selects which ExecList entry Execute runs first.
        /// </summary>
        private Type _execType;

        public void SetType<T>()
        {
            _execType = typeof(T);
        }

        private List<ExecutePicks> _execList;

        /// <summary>
        /// Each subclass runs its own replacement step. The other four members report, for one
        /// order kind, whether it needs replacement stock, its pick quantities and its lot numbers.
        /// </summary>
        protected abstract void ExecutePickReplace();
        protected abstract void ExecuteInvReplace();
        public abstract List<OrderPickData> GetOrderPickQtys();
        public abstract List<string> GetLotNos();
        public abstract bool GetReplaceMark();
    }
}
