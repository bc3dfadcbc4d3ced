/*
 * Serves two warehouse-floor flows: picking a wave by unique serial number into a shipping
 * container, and the full-case review of a container by serial. Callers first put their input into
 * instance state with the Set… methods, then call SearchSerialPickDetailDatas, WaveSerialPick,
 * SerialShippingContainerReview or the review summary. Each of these validates that state, reads
 * stock, serial and pick records through the shared repository, and commits through the shared
 * unit of work. The serial and inventory rows are loaded lazily and cached on the instance, so one
 * instance serves one pick.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.DataAccess;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Linq;
using static SCM.RoleManage.DTO.WHConfigQueryDTO;
using SCM.WMS7.Model.DataAccess;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebApp;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.WebApi;
using Microsoft.EntityFrameworkCore;
using FunctionStatusProxyService;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 服务类
    /// </summary>
    public partial class MetroService : BaseService, SCM.WMS7.Service.IService.IMetroService
    {
        /** 属性变量开始 **/
        private Quantum.Framework.IWmsWorkContext _unity;
        /// <summary>
        /// Shared with every query and write in the class; inserts and updates made through it are
        /// saved only when _unitofWork commits.
        /// </summary>
        private CrudRepositoryBase _repo;
        private UnitOfWork<Model.Models.scmwmsContext> _unitofWork;

        /// <summary>
        /// All collaborators are resolved once from the work context, so every call on this
        /// instance uses the same repository, unit of work and container service.
        /// </summary>
        public MetroService(Quantum.Framework.IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
            _whModel = unity.Resolve<SCM.RoleManage.DTO.WHConfigQueryDTO>();
            _containerService = unity.Resolve<SCM.WMS7.Service.Outbound.ShippingContainerService>();
            _skuPackService = unity.Resolve<SCM.WMS7.Service.IService.ISkuPackService>();
            _outboundCommonMethod = unity.Resolve<SCM.WMS7.Service.Outbound.OutboundCommonMethod>();
        }

        /// <summary>
        /// Each SKU's case pack, else its each (EA) pack, keyed by the SKU (as BaseInfoService reads
        /// them for the full-case review).
        /// </summary>
        private Dictionary<SkuQueryDTO, pack_detail> GetPackInfoBySku(List<string> skuIds)
        {
            // Keyed by the SkuQueryDTO object; callers find an entry by comparing Key.SKU_ID.
            var dic = new Dictionary<SkuQueryDTO, pack_detail>();
            var skuService = _unity.Resolve<ISkuService>();
            var sP = _unity.Resolve<ISkuPackService>();
            var skus = skuService.GetSkuQueryByParam(CommonMethod.BuildSearchParameters(new ConditionItem()
            {
                Field = $"{nameof(SkuQueryDTO.SKU_ID)}",
                Value = skuIds,
                Method = QueryMethod.Contains
            }));
            // First throws if an id has no matching SKU. A repeated id makes First return the same
            // object again, so Add throws on the duplicate key; the summary caller passes distinct
            // ids for this reason.
            foreach (var skuId in skuIds)
            {
                var sku = skus.First(n => n.SKU_ID == skuId);
                // The pack service is reused for every SKU, so Init replaces its CasePack and
                // EAPack each time and they must be read before the next Init.
                sP.Init(sku.PACK_ID);
                // Falls back to the EA pack only when no case pack exists, so a quantity divided
                // by this PACK_QTY is counted in cases where the SKU has them.
                dic.Add(sku, sP.CasePack == null ? sP.EAPack : sP.CasePack);
            }
            return dic;
        }

        private SCM.RoleManage.DTO.WHConfigQueryDTO _whModel;
        private string waveId;
        private bool _isNextCustomer;
        private bool _isShowAll;
        private bool _isPickComplete;

        /// <summary>
        /// Input for the detail list query; CheckSetSearchDto copies its flags and wave into the
        /// fields above.
        /// </summary>
        private SCM.WMS7.DTO.Query.SearchMetroSerialPick searchDto;
        /// <summary>
        /// Input for a single serial pick; InvSerialData and InvReadData filter on its SERIAL_NO
        /// and LOC.
        /// </summary>
        private SCM.WMS7.DTO.Query.MetroSerialPick pickDto;

        /// <summary>
        /// The wave's stock-up lines for the current pick; the checks require the list to be
        /// non-empty, to hold the serial's SKU, and to have enough open quantity for the serial.
        /// </summary>
        private List<SCM.WMS7.Model.Models.shipping_stockup_detail> _stockupDetails;
        private List<SCM.WMS7.Model.Models.shipping_stockup_detail> StockupDetails => _stockupDetails;
        /// <summary>
        /// Built by GenerateStockupPickData; its order and line keys choose the pick locks, and
        /// DoPick passes it to the wave pick process.
        /// </summary>
        private List<SCM.WMS7.DTO.Api.ShippingWaveStockupDTO> execStockupDetails;
        private SCM.WMS7.Model.Models.inv_serial _invSerialData;

        private SCM.WMS7.Service.Outbound.ShippingContainerService _containerService;

        private SCM.WMS7.Model.Models.vinventory _invReadData;

        private SCM.WMS7.Service.IService.ISkuPackService _skuPackService;

        private SCM.WMS7.Service.Outbound.OutboundCommonMethod _outboundCommonMethod;

        private string _customerId;
        private string _shippingContainerId;

        private SCM.WMS7.DTO.Api.ShippingContainerReviewSkuDTO _containerReviewSkuDto;
        private SCM.WMS7.Model.Models.shipping_container _shippingContainer;
        private SCM.WMS7.Model.Models.shipping_pick_detail _shippingPickDetail;
        private shipping_container_detail _shippingContainerDetail;

        /** 属性变量结束 **/

        /** 属性开始 **/
        /// <summary>
        /// 串码数据
        /// </summary>
        public SCM.WMS7.Model.Models.inv_serial InvSerialData
        {
            get
            {
                // Loaded on the first read and kept; SetPickDto does not reset it, so pickDto must
                // be set before the first read.
                if (_invSerialData == null)
                {
                    _invSerialData = _repo.Get<SCM.WMS7.Model.Models.inv_serial>(q => q.SERIAL_NO == pickDto.SERIAL_NO);
                }
                return _invSerialData;
            }
        }

        /// <summary>
        /// 库存数据
        /// </summary>
        public SCM.WMS7.Model.Models.vinventory InvReadData
        {
            get
            {
                if (_invReadData == null)
                {
                    // Matches stock on the serial's LOT, CASE_ID and LPN_ID at the scanned LOC, so
                    // a serial at the same lot in another place is not found.
                    _invReadData = _repo.Get<SCM.WMS7.Model.Models.vinventory>(q => q.LOT == InvSerialData.LOT && q.LOC == pickDto.LOC && q.CASE_ID == InvSerialData.CASE_ID && q.LPN_ID == InvSerialData.LPN_ID);
                }
                return _invReadData;
            }
        }
        /** 属性结束 **/
        /// <summary>
        /// 设置waveId
        /// </summary>
        /// <param name="waveid"></param>
        public void SetWaveId(string waveid)
        {
            waveId = waveid;
        }

        /// <summary>
        /// 设置是否读取下一客户
        /// </summary>
        /// <param name="next"></param>
        public void SetNextCustomer(bool next)
        {
            // CheckSetSearchDto overwrites this and the other flags from searchDto, so these
            // setters take effect only for callers that skip that check.
            _isNextCustomer = next;
        }
        /// <summary>
        /// 设置是否全部加在完成客户sku
        /// </summary>
        /// <param name="showAll"></param>
        public void SetShowAll(bool showAll)
        {
            _isShowAll = showAll;
        }
        /// <summary>
        /// 设置是否完成
        /// </summary>
        /// <param name="complete"></param>
        public void SetPickComplete(bool complete)
        {
            _isPickComplete = complete;
        }

        /// <summary>
        /// 设置查询参数
        /// </summary>
        /// <param name="search"></param>
        public void SetSearchDto(SCM.WMS7.DTO.Query.SearchMetroSerialPick search)
        {
            searchDto = search;
        }

        /// <summary>
        /// 设置拣货参数
        /// </summary>
        /// <param name="pick"></param>
        public void SetPickDto(SCM.WMS7.DTO.Query.MetroSerialPick pick)
        {
            pickDto = pick;
        }

        private void CheckWaveId()
        {
            // Both null and empty count as missing.
            if (string.IsNullOrEmpty(waveId))
            {
                throw new Exception(C.R("CustomsDeclaration_000128"));
            }
        }

        private void CheckSetSearchDto()
        {
            if (searchDto == null)
            {
                throw new Exception(C.R("CustomsDeclaration_000129"));
            }
            // The search DTO is the source of truth: its wave and flags replace whatever was set
            // before.
            SetWaveId(searchDto.WAVE_ID);
            SetNextCustomer(searchDto.IS_NEXT_CUSTOMER);
            SetShowAll(searchDto.IS_SHOW_ALL);
            SetPickComplete(searchDto.IS_PICK_COMPLETE);

            CheckWaveId();
            // Finishing a pick needs the LOC and SKU just picked, because
            // SearchSerialPickDetailDatas uses them to find where to continue.
            if (_isPickComplete && string.IsNullOrEmpty(searchDto.LOC))
            {
                throw new Exception(C.R("CustomsDeclaration_000130"));
            }

            if (_isPickComplete && string.IsNullOrEmpty(searchDto.SKU_ID))
            {
                throw new Exception(C.R("CustomsDeclaration_000131"));
            }

            // Both moving to the next customer and finishing a pick start from the current
            // customer's rows, so a customer is required.
            if (_isNextCustomer || _isPickComplete)
            {
                if (string.IsNullOrEmpty(searchDto.CUSTOMER_ID))
                {
                    throw new Exception(C.R("CustomsDeclaration_000132"));
                }
            }

        }

        private void CheckSetPickDto()
        {
            if (pickDto == null)
            {
                throw new Exception(C.R("CustomsDeclaration_000133"));
            }
            // Wave and customer are checked first, then container, order, owner, SKU, serial and
            // location, so the first missing field decides which message is thrown.
            SetWaveId(pickDto.WAVE_ID);
            CheckWaveId();

            if (string.IsNullOrEmpty(pickDto.CUSTOMER_ID))
            {
                throw new Exception(C.R("CustomsDeclaration_000132"));
            }
            if (string.IsNullOrEmpty(pickDto.SHIPPING_CONTAINER_ID))
            {
                throw new Exception(C.R("CustomsDeclaration_000076"));
            }

            if (string.IsNullOrEmpty(pickDto.SHIPPING_ORDER_ID))
            {
                throw new Exception(C.R("CustomsDeclaration_000134"));
            }

            if (string.IsNullOrEmpty(pickDto.OWNER_ID))
            {
                throw new Exception(C.R("Processor_Inv_000004"));
            }

            if (string.IsNullOrEmpty(pickDto.SKU_ID))
            {
                throw new Exception(C.R("Processor_Inv_000005"));
            }
            if (string.IsNullOrEmpty(pickDto.SERIAL_NO))
            {
                throw new Exception(C.R("CustomsDeclaration_000135"));
            }

            if (string.IsNullOrEmpty(pickDto.LOC))
            {
                throw new Exception(C.R("CustomsDeclaration_000136"));
            }
        }

        private void CheckSerialData()
        {
            if (InvSerialData == null)
            {
                throw new Exception(C.R("CustomsDeclaration_000137"));
            }

            // Only a serial still in status New can be picked; once SaveShippingSerialDatas sets
            // WaitingShipping, a second scan of the same serial fails here.
            if (InvSerialData.SERIAL_STATUS != InvSerialStatus.New)
            {
                throw new Exception(C.R("CustomsDeclaration_000138"));
            }

        }

        private void CheckStockupDatas()
        {
            if (StockupDetails == null || StockupDetails.Any() == false)
            {
                throw new Exception(C.R("CustomsDeclaration_000139"));
            }
        }

        private void CheckSkuSerial()
        {
            // The scanned serial's SKU, as stored on its inventory record, must appear on at least
            // one stock-up line.
            if (!StockupDetails.Any(a => a.SKU_ID == InvSerialData.SKU_ID))
            {
                throw new Exception(C.R("CustomsDeclaration_000140"));
            }
        }

        private void CheckInvData()
        {
            if (InvReadData == null)
            {
                throw new Exception(C.R("CustomsDeclaration_000141"));
            }
        }

        private static string EscapeSqlValue(string value)
        {
            // Doubles backslashes and single quotes so the value stays inside a quoted SQL
            // literal, e.g. O'B becomes O''B; null stays null.
            return value?.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// 查询拣货列表
        /// </summary>
        /// <returns></returns>
        public List<SCM.WMS7.DTO.Query.MetroSerialPickQuery> SearchSerialPickDatas()
        {
            // The wave filter is a partial LIKE match and is added only when a wave id is set;
            // with no wave the list covers every wave the SQL returns.
            var datas = _repo.SqlQuery<SCM.WMS7.DTO.Query.MetroSerialPickQuery>(string.Format(Common.MetroSql.WAVE_SERIAL_PICK_LIST, !string.IsNullOrEmpty(waveId) ? $" AND B.WAVE_ID LIKE '%{EscapeSqlValue(waveId)}%' " : string.Empty));

            if (datas != null && datas.Any())
            {
                // Adds the readable wave status from the wave status code settings to each row.
                SysCodeSetting waveSetting = new SysCodeSetting(SysCodeSetting.WAVE_STATUS, _unity);
                datas.ForEach(f =>
                {
                    f.WAVE_STATUS_SC_DESCR = waveSetting.GetDetailName(f.WAVE_STATUS_SC.ToString());
                });
            }
            return datas;
        }


        /// <summary>
        /// 查询拣货列表
        /// </summary>
        /// <returns></returns>
        public List<SCM.WMS7.DTO.Query.MetroSerialPickDetailQuery> SearchSerialPickDetailDatas()
        {
            // Validation also loads waveId and the flags from searchDto, so it must come before
            // the query.
            CheckSetSearchDto();
            var sql = string.Format(Common.MetroSql.WAVE_SERIAL_PICK_DETAIL_LIST, EscapeSqlValue(waveId));

            var datas = _repo.SqlQuery<MetroSerialPickDetailQuery>(sql);

            if (datas != null && datas.Any())
            {
                // Show-all skips the next-customer logic: rows with nothing picked come first,
                // then rows with something picked. Rows with a negative picked quantity are
                // dropped by both filters.
                if (_isShowAll)
                {
                    if (!string.IsNullOrEmpty(searchDto.CUSTOMER_ID))
                    {
                        datas = datas.Where(n => n.CUSTOMER_ID == searchDto.CUSTOMER_ID).ToList();
                    }
                    var newdatas = new List<MetroSerialPickDetailQuery>();
                    newdatas.AddRange(datas.Where(w => w.PICKED_QTY == decimal.Zero));
                    newdatas.AddRange(datas.Where(w => w.PICKED_QTY > decimal.Zero));
                    return newdatas;
                }

                // If no row in the wave has open quantity, the wave is finished and an empty list
                // is returned. This also guarantees the First() calls below find an open row.
                if (!datas.Any(a => a.STOCKUP_QTY > a.PICKED_QTY))
                {
                    return new List<MetroSerialPickDetailQuery>();
                }

                // 重置客户索引
                var idx = 1;

                // Numbers rows from 1 in query order. The customer hand-off below compares these
                // numbers, so it depends on the SQL's ordering.
                datas.ForEach(f => f.SEQ_NO = idx++);

                var nextCustomerId = string.Empty;
                List<MetroSerialPickDetailQuery> last = null;
                List<MetroSerialPickDetailQuery> next = null;

                // 筛选当前客户数据

                if (!string.IsNullOrEmpty(searchDto.CUSTOMER_ID))
                {
                    // The current customer's rows, picked and unpicked; this is returned as is
                    // when no pick was just finished and no move is asked for.
                    last = datas.Where(n => n.CUSTOMER_ID == searchDto.CUSTOMER_ID).ToList();

                    if (_isPickComplete) // 如果完成拣货
                    {
                        // When the customer has no open rows, the list moves on to the next
                        // customer.
                        if (!last.Any(a => a.STOCKUP_QTY > a.PICKED_QTY))
                        {
                            // 客户都拣完了，读取下一客户
                            _isNextCustomer = true;
                        }
                        else
                        {
                            // 先筛选相同sku的数据
                            var last1 = last.Where(n => n.LOC == searchDto.LOC && n.SKU_ID == searchDto.SKU_ID && n.STOCKUP_QTY > n.PICKED_QTY).ToList();
                            // Staying on the same LOC and SKU lets the picker go on scanning the
                            // same item while it still has open quantity.
                            if (last1 != null && last1.Any())
                            {
                                last = last1;
                            }
                            else
                            {
                                // 读取本客户大于刚刚分拣索引的客户数据
                                var lastPickIndex = last.Where(n => n.LOC == searchDto.LOC && n.SKU_ID == searchDto.SKU_ID).Last().SEQ_NO;

                                var last2 = last.Where(w => w.SEQ_NO > lastPickIndex && w.STOCKUP_QTY > w.PICKED_QTY).ToList();
                                if (last2 != null && last2.Any())
                                {
                                    last = last2;
                                }
                                else
                                {
                                    // 客户已拣完
                                    _isNextCustomer = true;
                                }
                            }

                        }
                    }

                    // May be set by the search flag or by the pick-complete branch above;
                    // last.Last() throws if the customer has no rows in the wave.
                    if (_isNextCustomer) // 如果读取下一客户
                    {
                        // 选取当前客户最后一次分拣记录索引
                        var lastPickIndex = last.Last().SEQ_NO;

                        // 以最后一次分拣记录索引为分界，筛选大于并且未拣完的客户数据
                        var last3 = datas.Where(w => w.SEQ_NO > lastPickIndex && w.STOCKUP_QTY > w.PICKED_QTY).ToList();

                        if (last3 != null && last3.Any())
                        {
                            nextCustomerId = last3.First().CUSTOMER_ID;
                        }
                        else
                        {
                            // Wraps to the first open row of the wave. When the move was asked for
                            // while the current customer still had open rows earlier in the list,
                            // this can land on the same customer.
                            nextCustomerId = datas.Where(w => w.STOCKUP_QTY > w.PICKED_QTY).First().CUSTOMER_ID;
                        }

                        next = datas.Where(w => w.CUSTOMER_ID == nextCustomerId && w.STOCKUP_QTY > w.PICKED_QTY).ToList();
                    }
                }
                else
                {
                    // With no customer given, the list starts at the customer of the first open
                    // row.
                    _isNextCustomer = true;
                    nextCustomerId = datas.Where(w => w.STOCKUP_QTY > w.PICKED_QTY).First().CUSTOMER_ID;
                    next = datas.Where(w => w.CUSTOMER_ID == nextCustomerId && w.STOCKUP_QTY > w.PICKED_QTY).ToList();
                }

                // Only open rows are returned for the next customer. The current customer's list
                // returned here can still hold rows that are fully picked.
                if (!_isNextCustomer)
                {
                    return last;
                }
                else
                {
                    return next;
                }
            }
            // Reached only when the query returns no rows.
            return datas;
        }

        /// <summary>
        /// 波次唯一码件捡货分拣
        /// </summary>
        public void WaveSerialPick()
        {
            // Order matters: the serial must load before the stock-up, SKU, LPN and quantity
            // checks read it, and all checks run before any lock or write.
            CheckSetPickDto();
            CheckSerialData();
            CheckStockupDatas();
            CheckSkuSerial();
            CheckSerialLpn();
            CkeckPickQty();

            if (!string.IsNullOrEmpty(pickDto.SHIPPING_CONTAINER_ID))
            {
                // Locks the container under the review key with a ten unit expiry and one retry,
                // so the pick and a container review of it do not run together.
                using (QuantumLockManagerProxy containerSpecialLock = QuantumLockManagerProxy.GetQuantumLockManager("ShippingContainerAllReview", pickDto.SHIPPING_CONTAINER_ID, null, QuantumLockManagerProxy.LockCondition.RetryOneTimes, null, null, null))
                {
                    try
                    {
                        containerSpecialLock.SetWhId(CommonMethod.GetWhGid(_unity));
                        containerSpecialLock.SetExpireTime(10);
                        containerSpecialLock.SetRelatedCondition(true);
                        containerSpecialLock.Lock();
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }
            }

            // The split must be built before the locks, because the pick lock is keyed by the
            // order lines it produces.
            GenerateStockupPickData();

            // One lock key per distinct order and line, whatever the number of stock-up lines on
            // it.
            var orderDetailActions = execStockupDetails.GroupBy(g => new { g.SHIPPING_ORDER_ID, g.LINE_ID }).Select(n => new OrderDetailAction { OrderId = n.Key.SHIPPING_ORDER_ID, LineId = n.Key.LINE_ID }).ToList();

            using (QuantumAtomicCacheManagerProxy waveCacheManagerProxy = QuantumAtomicCacheManagerProxy.GetQuantumAtomicCacheManager("ShippingContainerPick", pickDto.SHIPPING_CONTAINER_ID, null, 10, true))
            {
                using (QuantumLockManagerProxy containerLock = QuantumLockManagerProxy.GetQuantumLockManager("Pick", orderDetailActions))
                {
                    // Increments the container's atomic counter under the pick key before the
                    // order-line lock is taken and the pick runs.
                    waveCacheManagerProxy.Init(pickDto.SHIPPING_CONTAINER_ID, null, 5);
                    waveCacheManagerProxy.SetWhId(CommonMethod.GetWhGid(_unity));
                    waveCacheManagerProxy.Increment();
                    containerLock.SetWhId(CommonMethod.GetWhGid(_unity));
                    containerLock.Lock();
                    DoPick();
                }
            }
        }

        /// <summary>
        /// A serial held on an LPN must be picked from that LPN's stock at the scanned location (CheckInvData).
        /// </summary>
        private void CheckSerialLpn()
        {
            // A serial without an LPN skips the inventory match.
            if (!string.IsNullOrEmpty(InvSerialData.LPN_ID))
            {
                CheckInvData();
            }
        }

        /// <summary>
        /// Picks the stock-up lines made for the serial into the shipping container through the wave pick process (its own
        /// transaction), then records the serial as shipped with the order.
        /// </summary>
        private void DoPick()
        {
            // Serial history and status are written only after StockupPick returns. If the pick
            // throws, they are not saved.
            var process = _unity.Resolve<SCM.WMS7.Service.Common.Processor.IWavePickProcess>();
            process.SetData(waveId);
            process.InitPickInfo(pickDto.CUSTOMER_ID, pickDto.SHIPPING_CONTAINER_ID, null, null);
            process.StockupPick(execStockupDetails);
            SaveShippingSerialDatas();
        }

        private void CkeckPickQty()
        {
            // A serial with no PACK_QTY counts as 0. This check then always passes, and
            // GenerateStockupPickData adds a zero-quantity line for the first stock-up line.
            var serialQty = InvSerialData.PACK_QTY ?? 0;
            // The open quantity over all stock-up lines is the upper bound for one serial. For
            // example, a serial of 10 against open lines of 4 and 5 is refused.
            var total = StockupDetails.Sum(s => s.STOCKUP_QTY - s.PICKED_QTY);
            if (serialQty > total)
            {
                throw new Exception(C.R("CustomsDeclaration_000142"));
            }
        }

        /// <summary>
        /// Spreads the serial's pack quantity over the stock-up lines in list order, filling each
        /// line's open quantity before moving on.
        /// </summary>
        private void GenerateStockupPickData()
        {
            execStockupDetails = new List<ShippingWaveStockupDTO>();
            var serialQty = InvSerialData.PACK_QTY ?? 0;
            foreach (var d in StockupDetails)
            {
                // For example, a serial of 10 against open remainders of 4 and 8: the first line
                // takes 4 and leaves 6, the second takes 6, and the loop stops.
                if (serialQty > Common.CommonMethod.GetDecReduce(d.STOCKUP_QTY, d.PICKED_QTY))
                {
                    var item = new SCM.WMS7.DTO.Api.ShippingWaveStockupDTO
                    {
                        LINE_ID = d.LINE_ID,
                        LOC = d.LOC,
                        LPN_ID = string.IsNullOrEmpty(InvSerialData.LPN_ID) ? d.LPN_ID : InvSerialData.LPN_ID,
                        ORDER_LINE_ID = d.ORDER_LINE_ID ?? 0,
                        OWNER_ID = d.OWNER_ID,
                        PICKED_QTY = CommonMethod.GetDecReduce(d.STOCKUP_QTY, d.PICKED_QTY),
                        SHIPPING_ORDER_ID = d.SHIPPING_ORDER_ID,
                        SKU_ID = d.SKU_ID,
                    };
                    execStockupDetails.Add(item);
                    // A line whose open quantity is already zero still adds an entry here, with a
                    // picked quantity equal to that remainder.
                    serialQty = CommonMethod.GetDecReduce(serialQty, item.PICKED_QTY);
                }
                else
                {
                    var item = new SCM.WMS7.DTO.Api.ShippingWaveStockupDTO
                    {
                        LINE_ID = d.LINE_ID,
                        LOC = d.LOC,
                        LPN_ID = string.IsNullOrEmpty(InvSerialData.LPN_ID) ? d.LPN_ID : InvSerialData.LPN_ID,
                        ORDER_LINE_ID = d.ORDER_LINE_ID ?? 0,
                        OWNER_ID = d.OWNER_ID,
                        PICKED_QTY = serialQty,
                        SHIPPING_ORDER_ID = d.SHIPPING_ORDER_ID,
                        SKU_ID = d.SKU_ID,
                    };
                    execStockupDetails.Add(item);
                    // The last line takes whatever is left of the serial, so the entries always
                    // add up to the serial's quantity.
                    serialQty = 0;
                }

                if (serialQty == decimal.Zero)
                {
                    break;
                }
            }
        }

        private void SaveShippingSerialDatas()
        {
            var serialHistory = new SCM.WMS7.Model.Models.shipping_serial_detail_history();
            // Most history fields come from the serial by mapping. The fields set next are the
            // warehouse, the order, a fresh 32-character GUID, and the original serial copied from
            // the mapped SERIAL_NO.
            WmsAutoMapper.Mapper.Map(InvSerialData, serialHistory);
            serialHistory.WH_ID = CommonMethod.GetWhGid(_unity);
            serialHistory.SHIPPING_ORDER_ID = pickDto.SHIPPING_ORDER_ID;
            serialHistory.SERIAL_GUID = Guid.NewGuid().ToString("N");
            serialHistory.SKU_PROPERTY = InvSerialData.SKU_PROPERTY;
            serialHistory.SHIPPING_SERIAL_STATUS = 10;
            serialHistory.ORIGINAL_SERIAL_NO = serialHistory.SERIAL_NO;
            Common.CommonMethod.AutoFillModelData(serialHistory, _unity, true, true, null);
            _repo.Insert(serialHistory);

            // Moving the serial out of New is what stops it being picked again.
            InvSerialData.SERIAL_STATUS = InvSerialStatus.WaitingShipping;
            Common.CommonMethod.AutoFillModelData(InvSerialData, _unity, true, true, null);
            _repo.Update(InvSerialData);

            // Saves the history insert and the serial update together. The pick process's writes
            // are not part of this commit.
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// 设置shippingcontainerId
        /// </summary>
        /// <param name="shippingContainerId"></param>
        public void SetShippingContainerId(string shippingContainerId)
        {
            _shippingContainerId = shippingContainerId;
            // Loads the container at once, so the id must already exist when this is called.
            SetShippingContainer(_shippingContainerId);
        }

        private void SetShippingContainer(string shippingContainerId)
        {
            _shippingContainer = _repo.Get<shipping_container>(p => p.SHIPPING_CONTAINER_ID == shippingContainerId);
        }

        /// <summary>
        /// 设置customerId
        /// </summary>
        /// <param name="customerId"></param>
        public void SetCustomerId(string customerId)
        {
            _customerId = customerId;
        }

        /// <summary>
        /// 设置整箱复核参数
        /// </summary>
        /// <param name="skuDto"></param>
        public void SetShippingContainerReviewSkuDTO(ShippingContainerReviewSkuDTO skuDto)
        {
            _containerReviewSkuDto = skuDto;
        }

        /// <summary>
        /// CaseReview扫箱号进入复核界面
        /// </summary>
        public void SerialShippingContainerReview()
        {
            // Checks that the container exists and that its order status allows review before any
            // serial is read.
            _containerService.SetData(_shippingContainerId, _customerId, ShippingContainerStatus.Review, null,
                null, null, null);
            _containerService.CheckExist();
            _containerService.CheckOrderStatus(ShippingContainerStatus.Review, false);

            #region 获取唯一码拣货信息
            // Finds the picked line whose PICK_UDF10 holds the scanned serial. Only lines with
            // status Picked match, so an unpicked serial fails in CheckSerial.
            _shippingPickDetail = _repo.Get<shipping_pick_detail>(p => p.PICK_UDF10 == _containerReviewSkuDto.SerialNo && p.ORDER_STATUS_SC == OrderStatus.Picked);
            CheckSerial();

            _shippingContainerDetail = _repo.Get<shipping_container_detail>(p => p.PICK_ID == _shippingPickDetail.PICK_ID);

            #endregion

            // Uses the case pack where one exists. For example, a pack of 12 with CaseQty 2
            // reviews 24 units; CaseQty must have a value.
            var skuPack = GetPackInfoBySku(new List<string> { _shippingPickDetail.SKU_ID }).First();
            _containerReviewSkuDto.Qty = skuPack.Value.PACK_QTY.Value * _containerReviewSkuDto.CaseQty.Value;
            _containerReviewSkuDto.SkuId = _shippingPickDetail.SKU_ID;
            _containerReviewSkuDto.PickIds = new List<string>() { _shippingContainerDetail.PICK_ID };
            // The review covers only the pick line tied to this serial.
            _containerService.WholeReivew(_containerReviewSkuDto);

            // Writes the localized marker into PICK_UDF9; CheckSerial and the summary read it back
            // to tell that this serial has been reviewed.
            _shippingPickDetail.PICK_UDF9 = C.R("Processor_000096");
            _unitofWork.Commit(true);

        }


        private void CheckSerial()
        {
            // The whole review DTO is passed into the message format, not just its serial number.
            if (_shippingPickDetail == null)
            {
                throw new BusinessException(string.Format(C.R("CustomsDeclaration_000144"), _containerReviewSkuDto));
            }

            // A serial already carrying the review marker cannot be reviewed twice.
            if (_shippingPickDetail.PICK_UDF9 == C.R("Processor_000096"))
            {
                throw new BusinessException(string.Format(C.R("CustomsDeclaration_000145"), _containerReviewSkuDto));
            }
        }

        /// <summary>
        /// 获取整箱复核的统计信息
        /// </summary>
        /// <returns></returns>
        public ShippingContainerSerialReviewDTO SearchShippingContainerServialReviewSummary(string customerId, string shippingContainerId, string serialNo)
        {
            var containerConditionList = new List<ConditionItem>();
            // Each filter is added only when given, so with neither the search covers all
            // containers the container service returns.
            if (!string.IsNullOrEmpty(customerId))
            {
                containerConditionList.Add(new ConditionItem { Field = "CUSTOMER_ID", Method = QueryMethod.Equal, Value = customerId });
            }

            if (!string.IsNullOrEmpty(shippingContainerId))
            {
                containerConditionList.Add(new ConditionItem { Field = "SHIPPING_CONTAINER_ID", Method = QueryMethod.Equal, Value = shippingContainerId });
            }

            var conditions = CommonMethod.BuildSearchParameters(9999, containerConditionList.ToArray());
            var containers = _containerService.Search(conditions);
            if (containers == null || !containers.Any())
            {
                return new ShippingContainerSerialReviewDTO();
            }

            // 取箱格
            conditions.QueryModel.Items.Clear();
            var containerIdList = containers.Select(p => p.SHIPPING_CONTAINER_ID).Distinct().ToList();
            conditions.QueryModel.Items.Add(new ConditionItem { Field = "SHIPPING_CONTAINER_ID", Method = QueryMethod.In, Value = containerIdList.ToArray() });

            var containerDetailList = _containerService.SearchDetail(conditions);
            if (containerDetailList == null || !containerDetailList.Any())
            {
                return new ShippingContainerSerialReviewDTO();
            }

            // 取拣货数据
            var pickIdList = containerDetailList.Select(p => p.PICK_ID).Distinct().ToList();
            // Loads the pick lines behind the container details; they give the serial
            // (PICK_UDF10), the picked quantity and the review marker.
            var pickDetailList = _repo.GetByQuery<shipping_pick_detail>(p => pickIdList.Contains(p.PICK_ID), true, false);

            // 取包装信息
            var skuIdList = containerDetailList.Select(n => n.SKU_ID).Distinct().ToList();
            var skuPackDic = GetPackInfoBySku(skuIdList);

            var detailList = new List<ShippingContainerSerialReviewDTO>();
            foreach (var detailItem in containerDetailList)
            {
                var temp = new ShippingContainerSerialReviewDTO();
                var container = containers.FirstOrDefault(p => p.SHIPPING_CONTAINER_ID == detailItem.SHIPPING_CONTAINER_ID);
                temp.SHIPPING_CONTAINER_ID = detailItem.SHIPPING_CONTAINER_ID;
                temp.SKU_ID = detailItem.SKU_ID;
                temp.SKU_NAME = detailItem.SKU_NAME;
                temp.CUSTOMER_ID = container?.CUSTOMER_ID;
                temp.CUSTOMER_NAME = container?.CUSTOMER_NAME;

                var pick = pickDetailList.FirstOrDefault(p => p.PICK_ID == detailItem.PICK_ID);
                temp.SERIAL_NO = pick?.PICK_UDF10;

                // A default pair with a null Key means no pack was found; details without pack
                // information are left out of every total.
                var skuPack = skuPackDic.FirstOrDefault(n => n.Key.SKU_ID == detailItem.SKU_ID);
                if (skuPack.Key != null)
                {
                    var packQTY = skuPack.Value.PACK_QTY.Value;
                    temp.PACK_ID = skuPack.Value.PACK_ID;
                    temp.PACK_QTY = packQTY;
                    // Quantities are turned into cases by dividing by the pack quantity, e.g. 24
                    // picked with a pack of 12 gives 2. A detail with no pick line counts 0.
                    temp.SERIAL_PICKED_QTY = pick == null ? 0 : pick.PICKED_QTY.GetValueOrDefault() / temp.PACK_QTY;
                    temp.SERIAL_REVIEWED_QTY = detailItem.REVIEW_QTY.GetValueOrDefault() / temp.PACK_QTY;
                    temp.PICK_UDF9 = pick?.PICK_UDF9;
                    // A reviewed detail adds its reviewed cases to the review total; any other
                    // detail adds its picked cases to the unreviewed total.
                    if (!string.IsNullOrEmpty(temp.PICK_UDF9) && temp.PICK_UDF9 == C.R("Processor_000096"))
                    {
                        temp.CONTAINER_REVIEW_QTY = CommonMethod.GetDecPlus(temp.CONTAINER_REVIEW_QTY, temp.SERIAL_REVIEWED_QTY);
                    }
                    else
                    {
                        temp.CONTAINER_UNREVIEW_QTY = CommonMethod.GetDecPlus(temp.CONTAINER_UNREVIEW_QTY, temp.SERIAL_PICKED_QTY);
                    }
                    detailList.Add(temp);
                }
            }

            // First() throws when no detail had pack information. The container and customer shown
            // come from the first detail, even when the search matched several containers.
            var mySkuPackSC = detailList.First();
            var ret = new ShippingContainerSerialReviewDTO
            {
                SHIPPING_CONTAINER_ID = mySkuPackSC.SHIPPING_CONTAINER_ID,
                CUSTOMER_ID = mySkuPackSC?.CUSTOMER_ID,
                CUSTOMER_NAME = mySkuPackSC?.CUSTOMER_NAME,
                CONTAINER_REVIEW_QTY = detailList.Sum(p => p.CONTAINER_REVIEW_QTY),
                CONTAINER_UNREVIEW_QTY = detailList.Sum(p => p.CONTAINER_UNREVIEW_QTY),
            };
            // Serial fields are filled only when the given serial matches a detail. Otherwise only
            // the container totals are returned.
            var skuDetail = detailList.FirstOrDefault(p => p.SERIAL_NO == serialNo);
            if (skuDetail == null)
            {
                return ret;
            }
            ret.SKU_ID = skuDetail.SKU_ID;
            ret.SKU_NAME = skuDetail.SKU_NAME;
            ret.SERIAL_NO = skuDetail.SERIAL_NO;
            ret.PACK_ID = skuDetail.PACK_ID;
            ret.PACK_QTY = skuDetail.PACK_QTY;
            ret.SERIAL_PICKED_QTY = skuDetail.SERIAL_PICKED_QTY;
            ret.SERIAL_REVIEWED_QTY = skuDetail.SERIAL_REVIEWED_QTY;
            ret.PICK_UDF9 = skuDetail.PICK_UDF9;

            return ret;
        }
    }
}
