/*
 * Serves warehouse outbound and billing work from one class whose collaborators are resolved once
 * from the work context: pick and stockup queries, stockup picking and LPN splitting through
 * inventory moves, staging and RF review of picked rows into shipping containers, replenishment
 * setup and claiming, waybill fields, payable statements and putaway holds. Pick-detail UDF fields
 * carry the pick workflow: PutLpn writes PICK_UDF3, which GetSortingInfo lists and
 * GetShippingPickingData filters on, while the review methods set or clear PICK_UDF4. Statements
 * pass through InvoiceInputView, SaveInvoiceInput, PaymentProcess and PayApplication, each
 * checking or writing O_BPS_UDF fields. Most writing methods commit the shared unit of work before
 * returning.
 */
using FunctionStatusProxyService;
using SCM.WMS7.Service;
using AutoMapper;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.DataAccess.SQL;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.FrameWorkExtend;
using Quantum.FrameWorkCore.UserSession;
using SCM.Contract.Common.DTO;
using SCM.Contract.Common.IService;
using SCM.Contract.Cloud.IService;
using SCM.Contract.Configration.IService;
using SCM.Contract.Mobile.IService;
using SCM.Contract.RoleManage.DTO;
using SCM.Contract.WebWork.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Consts;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.ModelExtend;
using SCM.WMS7.Service.Api;
using SCM.WMS7.Service.ApiProvider;
using SCM.WMS7.Service.AppDesktop;
using SCM.WMS7.Service.Broadcast;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Report;
using SCM.WMS7.Service.ShcemeStrategy.ComponentImpl;
using SCM.WMS7.Service.Schedule;
using SCM.WMS7.Service.Setting;
using SCM.WMS7.Service.SkuManage;
using SCM.WMS7.Service.SysSetting;
using SCM.WMS7.Service.WorkerOrder;
using SCM.WMS7.Service.WorkerOrderAction;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using static Quantum.FrameWorkCore.EFEx.UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.ApiTemplate;
using Newtonsoft.Json;
using System.Net.Http;
using System.IO;
using Quantum.Framework.Infrastructure;
using SCM.WMS7.Service.CustomsDeclaration.SYVITIX;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    ///出库单服务
    /// </summary>
    public partial class SYVITIXService : BaseService, ICBDService, IAppService
    {
        /// <summary>
        /// The service fields below are set once by the constructor from the work context and
        /// shared by the methods of this instance; _user is filled on first use by LoginUser.
        /// </summary>
        private IWmsWorkContext _unity;
        private CrudRepositoryBase _repo;
        private UnitOfWork<scmwmsContext> _unitofWork;
        private sku_rule _skuRule;
        private DTO_LOGIN_USER_INFO _user;
        private List<sku_rule> _skuRules;
        private String _skuId;
        private string _ownerId;
        private string _orderId;
        private string _loc;
        private string _caseId;
        private string _lpnId;
        private shipping_order _order;
        private List<lpn_detail> _lpns;
        private bool _isNextLoc;
        private List<vinventory> _vinventoies;
        private v_shipping_detail_list _detail;
        private List<shipping_stockup_detail> _stockupDetails;
        private NextNumGenService _nextNumberGenService;
        private WHConfigQueryDTO _whModel;
        private readonly BaseInfoService _baseInfoService;
        private Dictionary<shipping_stockup_detail, decimal> _stockupDetailProcess;
        private List<int> _queryStatus;
        private InboundFunction _inboundFunction;
        private CacheLocInfo _cacheLocInfo;
        private AllocationProcessor _allocationProc;
        private vinventory _inv;
        private InvInfoService _invInfoService;
        private ReceiptService _serviceReceipt;
        private InboundInfoService _inboundservice;
        private SkuPackService _skuPackService;
        private InboundCommonMethod _incommonmethod;
        private OutboundInfoService _outboundInfoService;
        private UnitOfWorkWrap<scmwmsContext> _unitofWorkWrap;
        private ShippingContainerService _shippingContainerService;
        private PickProcessor _pickProc;
        private InvMoveService _invMoveService;

        /// <summary>
        /// Resolves each collaborator once from the given work context. Later methods use these
        /// instances, and a few other services are resolved on demand through _unity.
        /// </summary>
        public SYVITIXService(IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            _nextNumberGenService = unity.Resolve<NextNumGenService>();
            _whModel = unity.Resolve<WHConfigQueryDTO>();
            _baseInfoService = unity.Resolve<BaseInfoService>();
            _inboundFunction = unity.Resolve<InboundFunction>();
            _cacheLocInfo = unity.Resolve<CacheLocInfo>();
            _allocationProc = unity.Resolve<AllocationProcessor>();
            _invInfoService = unity.Resolve<InvInfoService>();
            _serviceReceipt = unity.Resolve<ReceiptService>();
            _inboundservice = unity.Resolve<InboundInfoService>();
            _skuPackService = unity.Resolve<SkuPackService>();
            _incommonmethod = unity.Resolve<InboundCommonMethod>();
            _outboundInfoService = unity.Resolve<OutboundInfoService>();
            _unitofWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            _shippingContainerService = unity.Resolve<ShippingContainerService>();
            _pickProc = unity.Resolve<PickProcessor>();
            _invMoveService = unity.Resolve<InvMoveService>();
        }

        /// <summary>
        /// Exposes the resolved unit of work; the methods below also commit through the _unitofWork
        /// field directly.
        /// </summary>
        public UnitOfWork<scmwmsContext> UnitOfWork
        {
            get
            {
                return _unitofWork;
            }
        }
        /// <summary>
        /// Exposes the wrapped unit of work; SaveBillingPayableDetail inserts through this property
        /// and SaveBillingPayable commits through it.
        /// </summary>
        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap
        {
            get
            {
                return _unitofWorkWrap;
            }
        }
        /// <summary>
        /// Fetches the logged-in user on first access and reuses it for the life of this instance,
        /// so the UserID checks in AssignReplenishmentTask, CheckHasAssign, GetSortingInfo and
        /// PutawayConfirmInvHold all see the same user.
        /// </summary>
        private DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                if (_user == null)
                {
                    _user = UserContext.GetLoginUser();
                }
                return _user;
            }
        }

        #region 拣货

        /// <summary>
        /// 查询拣货任务
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public List<ShippingPickDetailWithCustomerQueryDTO> SearchPickInfos(SearchParameters search)
        {
            // Returned unchanged when the page is empty, so callers get an empty list rather than
            // null and no further queries run.
            List<ShippingPickDetailWithCustomerQueryDTO> dtoList = new List<ShippingPickDetailWithCustomerQueryDTO>();
            List<v_shipping_pick_list_scd> vPickList = _repo.GetByPage<v_shipping_pick_list_scd>(search, "", true).ToList();
            if (!vPickList.Any())
            {
                return dtoList;
            }

            //数据转换
            WmsAutoMapper.Mapper.Map(vPickList, dtoList);

            //客户信息
            var customerId = vPickList.Select(x => x.CUSTOMER_ID).Distinct().ToList();
            // Customers, SKUs and order extensions are each loaded in one query from the distinct
            // keys on the page, then matched to rows in memory below instead of being looked up
            // row by row.
            List<customer> customerModelList = _repo.GetByQuery<customer>(x => customerId.Contains(x.CUSTOMER_ID), true);

            //货主sku
            var ownerIds = vPickList.Select(x => x.OWNER_ID).Distinct().ToList();
            var skuIds = vPickList.Select(x => x.SKU_ID).Distinct().ToList();
            // The query matches the owner list and the SKU list separately; the per-row lookup
            // below then pairs OWNER_ID and SKU_ID exactly.
            List<sku> skuModelList = _repo.GetByQuery<sku>(n => ownerIds.Contains(n.OWNER_ID) && skuIds.Contains(n.SKU_ID), true, true);

            //出库单扩展信息
            var orderIds = vPickList.Select(x => x.SHIPPING_ORDER_ID).Distinct().ToList();
            List<shipping_udf> udfModelList = _repo.GetByQuery<shipping_udf>(x => orderIds.Contains(x.SHIPPING_ORDER_ID), true);

            //赋值
            foreach (var item in dtoList)
            {
                // Rows with no extension or customer record keep their mapped values, while
                // PICK_UDF10 is assigned through ?. every time and so becomes null when no SKU
                // matches.
                var udfModel = udfModelList.FirstOrDefault(x => x.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID);
                if (udfModel != null)
                {
                    item.SO_UDF7 = udfModel.SO_UDF7;
                }
                var customerModel = customerModelList.FirstOrDefault(x => x.CUSTOMER_ID == item.CUSTOMER_ID);
                if (customerModel != null)
                {
                    item.CUSTOMER_UDF11 = customerModel.CUSTOMER_UDF11;
                    item.CUSTOMER_UDF12 = customerModel.CUSTOMER_UDF12;
                    item.CUSTOMER_UDF13 = customerModel.CUSTOMER_UDF13;
                }
                item.PICK_UDF10 = skuModelList.FirstOrDefault(n => n.OWNER_ID == item.OWNER_ID && n.SKU_ID == item.SKU_ID)?.SKU_NAME2;
            }
            return dtoList;
        }

        /// <summary>
        /// 获取拣货任务
        /// </summary>
        /// <param name="TO_LPN_ID"></param>
        /// <param name="IsReview"></param>
        /// <returns></returns>
        public List<ShippingPickDetailWithCustomerQueryDTO> GetShippingPickingData(string TO_LPN_ID, bool IsReview, string LoadLoc)
        {
            List<v_shipping_pick_list_scd> vPickList = new List<v_shipping_pick_list_scd>();

            // Review mode lists rows already carrying the value ContainerReview writes to
            // PICK_UDF4; otherwise only rows with an empty PICK_UDF4. Both need PICK_UDF3 equal to
            // LoadLoc, as stamped by PutLpn, and ORDER_STATUS_SC equal to 30, oldest CREATED_DATE
            // first.
            if (IsReview)
            {
                vPickList = _repo.GetQueryableByQuery<v_shipping_pick_list_scd>(x => x.PICK_UDF3 == LoadLoc && x.PICK_UDF4 == "已复核" && x.ORDER_STATUS_SC == 30, false).OrderBy(x => x.CREATED_DATE).ToList();
            }
            else
            {
                vPickList = _repo.GetQueryableByQuery<v_shipping_pick_list_scd>(x => x.PICK_UDF3 == LoadLoc && string.IsNullOrEmpty(x.PICK_UDF4) && x.ORDER_STATUS_SC == 30, false).OrderBy(x => x.CREATED_DATE).ToList();
            }

            // The LPN filter runs in memory after the database query; a null or empty TO_LPN_ID
            // keeps every row for the location.
            if (!string.IsNullOrEmpty(TO_LPN_ID))
            {
                vPickList = vPickList.Where(x => x.TO_LPN_ID == TO_LPN_ID).ToList();
            }

            List<ShippingPickDetailWithCustomerQueryDTO> dtoList = new List<ShippingPickDetailWithCustomerQueryDTO>();
            // The list that Map returns is the one enriched and returned below.
            List<ShippingPickDetailWithCustomerQueryDTO> resultDtoList = WmsAutoMapper.Mapper.Map(vPickList, dtoList);

            //客户信息
            List<string> customerId = vPickList.Select(x => x.CUSTOMER_ID).ToList();
            // Customer and order-extension rows are loaded in one query each from the keys of the
            // filtered rows, then matched per row; rows without a match keep their mapped values.
            List<customer> customerModelList = _repo.GetByQuery<customer>(x => customerId.Contains(x.CUSTOMER_ID), true);

            //出库单扩展信息
            List<string> shippingOrderId = vPickList.Select(x => x.SHIPPING_ORDER_ID).ToList();
            List<shipping_udf> udfModelList = _repo.GetByQuery<shipping_udf>(x => shippingOrderId.Contains(x.SHIPPING_ORDER_ID), true);

            //赋值
            foreach (var item in resultDtoList)
            {
                var udfModel = udfModelList.FirstOrDefault(x => x.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID);
                if (udfModel != null)
                {
                    item.SO_UDF7 = udfModel.SO_UDF7;
                }
                var customerModel = customerModelList.FirstOrDefault(x => x.CUSTOMER_ID == item.CUSTOMER_ID);
                if (customerModel != null)
                {
                    item.CUSTOMER_UDF11 = customerModel.CUSTOMER_UDF11;
                    item.CUSTOMER_UDF12 = customerModel.CUSTOMER_UDF12;
                    item.CUSTOMER_UDF13 = customerModel.CUSTOMER_UDF13;
                }
            }
            return resultDtoList;
        }
        #endregion

        #region  备货管理

        /// <summary>
        /// 需求：
        /// 在备货单信息会有充足的单据，有些会面对很多单据的时候，拣货经理会默认先拣货箱数多的单据，
        /// 考虑到箱数越少的拣货速度最快，后面我们希望先处理箱数小的。
        /// 那么创建一个动态数组，然后倒序每一行，每行的箱数就是key，当前能完整动态数组只有1个就输出该行的value，
        /// 能输出多个就重复第2步。
        /// </summary>
        /// <param name="stockUpList">备货列表</param>
        /// <param name="pickQty">总捡拣数量</param>
        /// <returns></returns>
        private Dictionary<shipping_stockup_detail, decimal> OrganizationStockupDictory(List<shipping_stockup_detail> stockUpList, decimal pickQty)
        {
            // Keys are the stockup detail entities themselves and values the quantity to pick from
            // each; StockupPick passes this map to ManualStockupConfirm.
            Dictionary<shipping_stockup_detail, decimal> dic = new Dictionary<shipping_stockup_detail, decimal>();
            //1.首先备货单SKU分类
            //2.遍历分类的备货单，将每行可拣货数量相加，得到当前SKU能拣货的数量，
            //3.备货单数量转换字典,case为key,pickqty为value，
            //4.总拣货数量依次跟备货CASE转换的value相减,得到出库明细列表，并最终返回。
            var dicStockup = stockUpList.GroupBy(p => p.SKU_ID).ToDictionary(k => k.Key, v => v.ToList());
            // Details are grouped by SKU_ID and each group starts again from the full pickQty;
            // StockupPick passes the open details of a single order line.
            foreach (var value in dicStockup)
            {
                decimal remainPickqty = pickQty;
                if (remainPickqty <= decimal.Zero)
                {
                    break;
                }
                foreach (var sud in value.Value)
                {
                    // Open quantity is STOCKUP_QTY less PICKED_QTY. Example: open rows of 6 (10
                    // stocked, 4 picked) and 5 with pickQty 8 give 6 to the first and 2 to the
                    // second, after which the inner loop stops at zero.
                    decimal caseQty = CommonMethod.GetDecReduce(sud.STOCKUP_QTY, sud.PICKED_QTY);

                    // Only the last row touched receives a partial amount; earlier rows are filled
                    // to their full open quantity.
                    if (caseQty > remainPickqty)
                    {
                        dic.Add(sud, remainPickqty);
                        remainPickqty = 0;
                    }
                    else
                    {
                        dic.Add(sud, caseQty);
                        remainPickqty = CommonMethod.GetDecReduce(remainPickqty, caseQty);
                    }
                    if (remainPickqty <= decimal.Zero)
                    {
                        break;
                    }

                }
            }
            return dic;



        }

        /// <summary>
        /// 验证待拣数量小于已拣总数量
        /// </summary>
        private void CheckQty(decimal pickedQty, decimal availableQty, string tips)
        {
            // Raises when the requested quantity exceeds the available total, while equal values
            // pass. Example: picking 12 against 10 available raises, 10 against 10 does not. tips
            // names the operation in both slots of the message.
            if (pickedQty > availableQty)
            {
                throw new BusinessException(C.R(string.Format("实际{0}数量[{1}]大于库存可{2}数量[{3}],请检查!", tips, pickedQty, tips, availableQty)));
            }
        }
        /// <summary>
        /// 检查备货单明细列表,不存在则抛出异常
        /// </summary>
        /// <param name="stockUpList"></param>
        private void CheckShppingStockupDetailExists(List<shipping_stockup_detail> stockUpList)
        {
            // Null and empty lists both raise, so callers can sum and iterate afterwards without
            // further checks.
            if (stockUpList == null || !stockUpList.Any())
            {
                throw new BusinessException(C.R("没有符合条件的备货明细,请检查!"));
            }
        }
        /// <summary>
        /// 检查拣货数量
        /// </summary>
        /// <param name="pickedQty"></param>
        /// <param name="availableQty"></param>
        private void CheckUnCompleteQty(decimal pickedQty, decimal availableQty)
        {
            // Same comparison as CheckQty, but against the open stockup quantity rather than
            // stock, with its own message.
            if (pickedQty > availableQty)
            {
                throw new BusinessException(C.R(string.Format("实际拣货数量[{0}]大于待拣货数量[{1}],请检查!", pickedQty, availableQty)));
            }
        }
        #endregion
        #region base

        /// <summary>
        /// 移整出库单分割
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <param name="toLpnId"></param>
        /// <param name="splitQty"></param>
        /// <param name="invList"></param>
        /// <returns></returns>
        private List<InvMoveDetailEditDTO> OrganizationInvMoveDetails(string ownerId, string skuId, string toLpnId, decimal splitQty, List<vinventory_std> invList)
        {
            // Builds one move line per inventory row, in list order, until splitQty is covered.
            // Each line keeps the row's own LOC as TO_LOC, so only the LPN changes, to toLpnId.
            List<InvMoveDetailEditDTO> result = new List<InvMoveDetailEditDTO>();

            var remainQty = splitQty;
            foreach (var inv in invList)
            {
                var dto = new InvMoveDetailEditDTO();
                WmsAutoMapper.Mapper.Map(inv, dto);
                // Takes the smaller of what is still needed and the row's available quantity.
                // Example: splitQty 7 over rows with 5 and 4 available gives lines of 5 and 2,
                // then stops. SplitLpn's query keeps only rows with AVAILABLE_QTY above zero, so
                // .Value has a value there.
                var process = Math.Min(remainQty, inv.AVAILABLE_QTY.Value);
                dto.MOVE_QTY = process;
                dto.TO_LPN_ID = toLpnId;
                dto.TO_LOC = inv.LOC;
                result.Add(dto);
                remainQty =
                    CommonMethod.GetDecReduce(remainQty, process);
                if (remainQty <= decimal.Zero)
                {
                    break;
                }
            }
            return result;
        }



        /// <summary>
        /// 填充波次模板名称
        /// </summary>
        /// <param name="shippingOrderList"></param>
        public void FillWaveTemplateName(List<ShippingOrderQueryDTO> shippingOrderList)
        {
            // Null or empty input returns without querying.
            if (shippingOrderList == null || !shippingOrderList.Any())
            {
                return;
            }
            // Wave IDs are deduplicated and loaded in one query; blank WAVE_IDs in the list simply
            // match nothing.
            var waveIds = shippingOrderList.Select(p => p.WAVE_ID).Distinct().ToList();

            List<wave> waveModelList = _repo.GetByQuery<wave>(p => waveIds.Contains(p.WAVE_ID));
            foreach (var order in shippingOrderList)
            {
                // Orders without a wave keep their SO_UDF35; orders with a wave get its template
                // name, or null when the wave row is missing.
                if (!string.IsNullOrEmpty(order.WAVE_ID))
                {
                    order.SO_UDF35 = waveModelList.FirstOrDefault(p => p.WAVE_ID == order.WAVE_ID)?.WAVE_TEMPLATE_NAME;
                }
            }
        }


        /// <summary>
        /// 验证移位单明细状态
        /// </summary>
        /// <param name="detailList"></param>
        private void CheckInvMoveDetailsStatus(List<inv_move_detail> detailList)
        {
            // Every line must be at the Allocated move status; the message lists each distinct
            // MOVE_ID that holds a line which is not.
            if (detailList.Any(p => p.MOVE_STATUS_SC != InvMoveStatus.Allocated))
            {
                throw new BusinessException(C.R("移动单" + string.Join(",", detailList
                        .Where(p => p.MOVE_STATUS_SC != InvMoveStatus.Allocated)
                        .Select(s => s.MOVE_ID).Distinct().ToList()) + "有明细状态不为分配完成,请检查!"));
            }
        }

        #endregion


        #region 复核
        /// <summary>
        /// RF复核
        /// 此次需求比较特殊
        /// 不考虑库存量，直接利用复核的拣货单数量原路拣货
        /// 因此复核的目标库位与目标托盘均需要跟拣货单的信息进行匹配
        /// 之后新建收货托盘或则追加至原有收货托盘，收货人与日期，如果托盘的收货人与日期为空，那么需要更新收货人与收货日期
        /// </summary>
        /// <param name="TO_LPN_ID"></param>
        /// <param name="CUSTOMER_ID"></param>
        /// <param name="BALE_CASE"></param>
        public void LpnReview(string TO_LPN_ID, string CUSTOMER_ID, string BALE_CASE, string PICK_ID)
        {
            //1:加锁
            using (var @lock = QuantumLockManagerProxy.GetQuantumLockManager("AddShippingContainer", TO_LPN_ID, null, QuantumLockManagerProxy.LockCondition.NoWait))
            {
                // The lock is keyed by the name AddShippingContainer and the LPN and scoped to the
                // current warehouse, so concurrent reviews into one LPN contend for the same key
                // for the length of the using block.
                @lock.SetWhId(_whModel.WH_GID);
                @lock.Lock();
                //1.1:目前复核只对发货库位上的拣货单做索引，这里没有做库存扣减，所以会存在库存不足了，还是允许复核通过的问题

                shipping_pick_detail pickDetail = _repo.GetByID<shipping_pick_detail>(PICK_ID);
                // A missing pick row is reported before any write.
                if (pickDetail == null)
                {
                    throw new BusinessException("拣货明细" + PICK_ID + ",数据不存在或已删除");
                }

                var detailUdf = _repo.GetByID<shipping_detail_udf>(pickDetail.SHIPPING_ORDER_ID, pickDetail.ORDER_LINE_ID);
                // When the order line's SOD_UDF6 holds either cancellation marker, the row is not
                // reviewed: it is cancelled and moved instead, all before the transaction below is
                // opened, and the method then raises with the SKU name, quantity and marker.
                if (detailUdf.SOD_UDF6 == "质量取消" || detailUdf.SOD_UDF6 == "接口取消")
                {

                    // The review mark is cleared and LOC, LPN_ID and CASE_ID take the TO_ values,
                    // so the row describes where the picked goods now sit before CancelOrder and
                    // CreatedMoveOrder receive it.
                    pickDetail.PICK_UDF4 = null;
                    pickDetail.LOC = pickDetail.TO_LOC;
                    pickDetail.LPN_ID = pickDetail.TO_LPN_ID;
                    pickDetail.CASE_ID = pickDetail.TO_CASE_ID;
                    var pickqty = pickDetail.PICKED_QTY.Value;

                    CancelOrder(pickDetail);
                    CreatedMoveOrder(pickDetail);
                    throw new BusinessException(string.Format("{0}物料，{1}箱/个已被{2}，不可复核出库", pickDetail.SKU_NAME, pickDetail.PICKED_QTY.GetValueOrDefault(), detailUdf.SOD_UDF6));
                }


                //3:开启事务
                using (var scope = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    // ContainerReview commits the unit of work itself; the second Commit(true) and
                    // scope.Commit then finish the transaction. On any failure the unit of work is
                    // reset, the transaction rolled back and the exception rethrown to the caller.
                    try
                    {
                        //料箱信息
                        ContainerReview(pickDetail, TO_LPN_ID, CUSTOMER_ID, BALE_CASE);
                        //6:提交事务
                        _unitofWork.Commit(true);

                        scope.Commit();
                    }
                    catch (Exception ex)
                    {
                        _unitofWork.Reset();
                        scope.Rollback();
                        throw ex;
                    }
                }
            }
        }

        /// <summary>
        /// Cancels one pick row: the pick processor undoes the pick, the allocation processor
        /// releases the row's allocation, then the shipping order is cancelled and its status set
        /// to Cancelled. Each processor receives the order line and order through SetProcessData
        /// before its Cancel call.
        /// </summary>
        private void CancelOrder(shipping_pick_detail pickDetail)
        {
            List<shipping_pick_detail> pickDetailList = new List<shipping_pick_detail>
                {
                    pickDetail
                };

            var orderId = pickDetail.SHIPPING_ORDER_ID;
            var lineId = pickDetail.ORDER_LINE_ID.GetValueOrDefault();
            var orderDetail = _repo.GetByID<shipping_order_detail>(orderId, lineId);
            var order = _repo.GetByID<shipping_order>(orderId);
            _pickProc.SetProcessData(orderDetail, true, true, order, true);
            _pickProc.Cancel(pickDetailList);

            _allocationProc.SetProcessData(orderDetail, true, true, order, true);
            // The allocation processor gets the quantity to release per row from this dictionary,
            // keyed by the pick row with its ALLOCATED_QTY, or 0 when null.
            _allocationProc.SetPickDetailDic(pickDetailList.ToDictionary(n => n, n => n.ALLOCATED_QTY.GetValueOrDefault()));
            _allocationProc.Cancel(pickDetailList);
            _outboundInfoService.CancelShipping(order.SHIPPING_ORDER_ID, _whModel);
            // The order ID is split on commas and each part wrapped as a one-element object array,
            // the shape ShippingOrderStatusUpdate takes; a single ID becomes one entry. A
            // non-empty returned message is raised as an error.
            var message = _outboundInfoService.ShippingOrderStatusUpdate(
                orderId.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList().Select(s => new object[] { s }).ToList(),
                CommonStatus.Cancelled, wh: null);
            if (!string.IsNullOrEmpty(message))
            {
                throw new BusinessException(message);
            }
        }

        /// <summary>
        /// Starts a new move order for the pick's owner, then adds one line built from the pick
        /// row; the line builder reads MOVE_ID from _invMoveService.Order, so SetData has to run
        /// first.
        /// </summary>
        private void CreatedMoveOrder(shipping_pick_detail pickDetail)
        {
            _invMoveService.SetData(BuildInvMoveInfo(pickDetail.OWNER_ID), true);
            _invMoveService.AddDetails(BuildInvMoveDetailInfo(_invMoveService.Order, new List<shipping_pick_detail> { pickDetail }));
        }
        /// <summary>
        /// Reuses the container matching both the LPN number and the customer, or creates one with
        /// creation mode 30; either way SCONTAINER_UDF1 takes baseCase.
        /// </summary>
        private void ContainerReview(shipping_pick_detail pickDetail, string toLpnId, string customerId, string baseCase)
        {
            //料箱信息
            var shippingContainer = _repo.Get<shipping_container>(n => n.LPN_NO == toLpnId && n.CUSTOMER_ID == customerId);
            if (shippingContainer == null)
            {

                var shippingContainerDTO = new ShippingContainerEditDTO()
                {
                    LPN_NO = toLpnId,
                    CUSTOMER_ID = customerId,
                    CONTAINER_CREATION_MODE = "30",
                    SCONTAINER_UDF1 = baseCase
                };
                _shippingContainerService.Create(shippingContainerDTO, true, true, null);
            }
            else
            {
                shippingContainer.SCONTAINER_UDF1 = baseCase;
                _shippingContainerService.SetShippingContainer(shippingContainer);
            }
            // AddDetails and PartPick follow the Create or SetShippingContainer call on the same
            // service instance, so the pick row goes to the container chosen above.
            _shippingContainerService.AddDetails(new List<shipping_pick_detail>
            {
                pickDetail
            });
            _shippingContainerService.PartPick();

            // This is the value GetShippingPickingData's review mode looks for and that
            // CancelReview, PickCancelReview and the cancel branch of LpnReview clear.
            pickDetail.PICK_UDF4 = "已复核";

            _unitofWork.Commit(true);

        }

        /// <summary>
        /// 取消复核
        /// </summary>
        /// <param name="TO_LPN_ID"></param>
        /// <param name="PICK_ID"></param>
        /// <param name="SHIPPING_ORDER_ID"></param>
        public void CancelReview(string TO_LPN_ID, string PICK_ID, string SHIPPING_ORDER_ID)
        {
            // A history row for this order and pick means it has shipped, and the cancel is
            // refused before anything else loads.
            if (_repo.GetByQuery<shipping_detail_history>(x => x.SHIPPING_ORDER_ID == SHIPPING_ORDER_ID && x.PICK_ID == PICK_ID).Count > 0)
            {
                throw new BusinessException("该数据已发货，不可取消");
            }

            shipping_pick_detail pickDetail = _repo.GetByID<shipping_pick_detail>(PICK_ID);

            // The customer comes from the order's trade partner record and, together with the LPN,
            // selects the container that ContainerReview filled.
            string customerId = _repo.GetByID<shipping_trade_partner>(SHIPPING_ORDER_ID)?.CUSTOMER_ID;

            var shippingContainer = _repo.Get<shipping_container>(n => n.LPN_NO == TO_LPN_ID && n.CUSTOMER_ID == customerId);
            if (shippingContainer == null)
            {
                throw new BusinessException("托盘" + TO_LPN_ID + ",客户" + customerId + "，数据不存在或已删除");
            }

            // Only container lines for this pick and order are removed; statuses 10, 11 and 12 are
            // the list DeleteDetails receives.
            List<shipping_container_detail> shippingContainerDetailList = _repo.GetByQuery<shipping_container_detail>(x => x.SHIPPING_CONTAINER_ID == shippingContainer.SHIPPING_CONTAINER_ID && x.PICK_ID == PICK_ID && x.SHIPPING_ORDER_ID == SHIPPING_ORDER_ID);
            List <int> validContainerStatus = new List<int>() { 10, 11, 12 };
            using (var scope = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    // The container is set on the service before DeleteDetails runs. Clearing
                    // PICK_UDF4 puts the row back into the unreviewed list of
                    // GetShippingPickingData, and both changes commit in one transaction.
                    _shippingContainerService.SetShippingContainer(shippingContainer);
                    _shippingContainerService.DeleteDetails(WmsAutoMapper.Mapper.Map<List<shipping_container_detail>, List<ShippingContainerDetailQueryDTO>>(shippingContainerDetailList), validContainerStatus);
                    pickDetail.PICK_UDF4 = null;
                    _unitofWork.Commit(true);
                    scope.Commit();
                }
                catch (Exception ex)
                {
                    _unitofWork.Reset();
                    scope.Rollback();
                    throw ex;
                }
            }
        }
        #endregion



        #region Helper
        /// <summary>
        /// 构建移位单数据
        /// </summary>
        /// <returns></returns>
        private InvMoveEditDTO BuildInvMoveInfo(string ownerId)
        {
            // Header for the move built when a review is refused: a new CancelPicked move in
            // OrderMove mode for the current warehouse and the given owner, dated now, with empty
            // reason and service type.
            var editDto = new InvMoveEditDTO();
            editDto.WH_ID = _whModel.WH_GID;
            editDto.OWNER_ID = ownerId;
            editDto.MOVE_STATUS_SC = InvMoveStatus.New;
            editDto.MOVE_MODE_SC = "OrderMove";
            editDto.MOVE_TYPE_SC = InvMoveType.CancelPicked;
            editDto.MOVE_REASON_SC = "";
            editDto.SERVICE_TYPE = "";
            editDto.MOVE_DATE = DateTime.Now;
            return editDto;
        }
        private List<InvMoveDetailEditDTO> BuildInvMoveDetailInfo(inv_move invMove, List<shipping_pick_detail> pickDetails)
        {
            // Builds one move line per pick row: the ALLOCATED_QTY moves from the row's TO_LOC to
            // STAGE with LPN and case N/A and nothing confirmed. Lot attributes for all lots are
            // loaded in one query and applied when found. Line numbers run 1, 2, 3 in pick-row
            // order.
            List<InvMoveDetailEditDTO> list = new List<InvMoveDetailEditDTO>();
            int lineId = 1;
            var loc = "STAGE";
            var lots = pickDetails.Select(s => s.LOT).Distinct().ToList();
            List<lot_attribute> lotAttributes = _repo.GetByQuery<lot_attribute>(q => lots.Contains(q.LOT), true);
            foreach (var item in pickDetails)
            {
                var invMoveDetailDto = new InvMoveDetailEditDTO();
                invMoveDetailDto.Extend(item);
                invMoveDetailDto.MOVE_QTY = item.ALLOCATED_QTY;
                invMoveDetailDto.MOVE_CONFIRM_QTY = 0;
                invMoveDetailDto.LOC = item.TO_LOC;
                invMoveDetailDto.TO_LOC = loc;
                invMoveDetailDto.MOVE_ID = invMove.MOVE_ID;
                invMoveDetailDto.MOVE_STATUS_SC = InvMoveStatus.New;
                invMoveDetailDto.TO_CASE_ID = "N/A";
                invMoveDetailDto.TO_LPN_ID = "N/A";
                var lotAttr = lotAttributes.FirstOrDefault(f => f.LOT == item.LOT);
                if (lotAttr != null)
                {
                    invMoveDetailDto.Extend(lotAttr);
                }
                list.Add(invMoveDetailDto);
                invMoveDetailDto.LINE_ID = lineId++;
            }
            return list;
        }
        #endregion
        #region 扫描备货
        /// <summary>
        /// 构建备货的查询条件
        /// </summary>
        /// <returns></returns>
        private void FillCondition(string customerId, string temp, QueryModel queryModel)
        {
            // Adds equality conditions only for non-empty arguments, so blank filters widen the
            // query; temp is matched against SO_UDF7, the same field GetLocConverge maps to a
            // customer location.
            if (!string.IsNullOrEmpty(customerId))
            {
                queryModel.Items.Add(new ConditionItem { Field = "CUSTOMER_ID", Method = QueryMethod.EqualTo, Value = customerId });
            }
            if (!string.IsNullOrEmpty(temp))
            {
                queryModel.Items.Add(new ConditionItem { Field = "SO_UDF7", Method = QueryMethod.EqualTo, Value = temp });
            }
        }

        /// <summary>
        /// 查询备货明细
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<ShippingStockupDetailQueryDTO> SearchStockupDetails(SearchParameters searchParameters)
        {
            // An empty result returns null, not an empty list, so callers need a null check.
            List<ShippingStockupDetailQueryDTO> data = _unity.Resolve<BaseInfoService>().SearchStockupDetails(searchParameters);
            if (data == null || !data.Any())
            {
                return null;
            }
            var orderIds = data.Select(p => p.SHIPPING_ORDER_ID).Distinct().ToList();
            // Order and customer rows for all details are loaded in one query each, then joined in
            // memory.
            var orderList = _repo.GetByQuery<v_shipping_list>(p => orderIds.Contains(p.SHIPPING_ORDER_ID)).ToList();
            var customerIds = orderList.Select(p => p.CUSTOMER_ID).Distinct().ToList();
            var customerList = _repo.GetByQuery<customer>(p => customerIds.Contains(p.CUSTOMER_ID)).ToList();
            foreach (var stock in data)
            {
                var order = orderList.FirstOrDefault(p => p.SHIPPING_ORDER_ID == stock.SHIPPING_ORDER_ID);
                stock.SO_UDF7 = order?.SO_UDF7;
                // SO_UDF8 receives the customer location for the order's SO_UDF7 value; details
                // whose order is missing get a null SO_UDF7 and an empty SO_UDF8.
                stock.SO_UDF8 =
                        GetLocConverge(order?.SO_UDF7, customerList.FirstOrDefault(p => p.CUSTOMER_ID == order?.CUSTOMER_ID));
                stock.SO_REMARK = order?.SO_REMARK;
            }
            //组合排序
            Dictionary<string, List<ShippingStockupDetailQueryDTO>> dicData =
                data.OrderBy(p => p.PK_LOGICAL_LOC).ThenBy(x => x.LOC).GroupBy(x => x.LOC).
                ToDictionary(k => k.Key, v => v.ToList());
            // Rows are ordered by PK_LOGICAL_LOC then LOC and grouped per LOC; each location group
            // is then reordered by Sort with sku rules loaded for that group alone, one query per
            // location.
            List<ShippingStockupDetailQueryDTO> tmpData = new List<ShippingStockupDetailQueryDTO>();
            foreach (var item in dicData)
            {
                var ownerIds = item.Value.Select(x => x.OWNER_ID).Distinct().ToList();
                var skuIds = item.Value.Select(x => x.SKU_ID).Distinct().ToList();
                List<sku_rule> skuRules = _repo.GetByQuery<sku_rule>(p => ownerIds.Contains(p.OWNER_ID) && skuIds.Contains(p.SKU_ID));
                var skuData = Sort(item.Value, skuRules);
                tmpData.AddRange(skuData);
            }
            return tmpData;
        }

        /// <summary>
        /// 根据规则对数据重新组织排序
        /// </summary>
        /// <param name="data"></param>
        /// <param name="skuRules"></param>
        /// <returns></returns>
        private List<ShippingStockupDetailQueryDTO> Sort(List<ShippingStockupDetailQueryDTO> data, List<sku_rule> skuRules)
        {
            // Groups rules by freight class, counting a blank class as LG, and emits data rows
            // group by group in key order. Example: rules with classes B, blank and A yield groups
            // A, B and LG, so rows of class A SKUs come first.
            if (data == null || !data.Any())
            {
                return data;
            }
            var skuRuleDictionary = skuRules.GroupBy(p => string.IsNullOrWhiteSpace(p.FREIGHT_CLASS_SC) ? "LG" : p.FREIGHT_CLASS_SC)
                                    .OrderBy(o => o.Key);
            List<ShippingStockupDetailQueryDTO> sortedData = new List<ShippingStockupDetailQueryDTO>();

            foreach (var item in skuRuleDictionary)
            {
                var tmpOwnerIds = item.Select(p => p.OWNER_ID).Distinct().ToList();
                var tmpSkuIds = item.Select(p => p.SKU_ID).Distinct().ToList();
                // Each row is placed once, in the first group holding a rule for its own owner and
                // SKU pair. Rows whose SKU has no sku_rule are appended after all groups.
                var tmpData = data.Where(p => tmpOwnerIds.Contains(p.OWNER_ID) && tmpSkuIds.Contains(p.SKU_ID)
                                   && item.Any(r => r.OWNER_ID == p.OWNER_ID && r.SKU_ID == p.SKU_ID)
                                   && !sortedData.Contains(p))
                                   .ToList();
                sortedData.AddRange(tmpData);
            }
            sortedData.AddRange(data.Where(p => !sortedData.Contains(p)).ToList());
            return sortedData;

        }

        /// <summary>
        /// Maps the temperature name held in SO_UDF7 to a customer field: the three
        /// E_SO_TEMPERATURE member names select CUSTOMER_UDF11, 12 and 13 in the order of the
        /// cases. Blank or unknown values return an empty string, and a null customer gives null
        /// for a known name.
        /// </summary>
        private string GetLocConverge(string temp, customer customer)
        {
            if (string.IsNullOrEmpty(temp))
            {
                return string.Empty;
            }
            switch (temp)
            {
                case nameof(E_SO_TEMPERATURE.常温):
                    return customer?.CUSTOMER_UDF11;
                case nameof(E_SO_TEMPERATURE.冷藏):
                    return customer?.CUSTOMER_UDF12;
                case nameof(E_SO_TEMPERATURE.冷冻):
                    return customer?.CUSTOMER_UDF13;
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// 获取当前人员所要处理的区域:与备货人相关必须确保存在备货明细，否则不存在可进行分拣的数据(因波次模板名称为动态查询，暂时不按照波次模板名称查询)
        /// </summary>
        /// <param name="waveTemplateName"></param>
        /// <param name="customerId"></param>
        /// <param name="temp"></param>
        public string GetSortingInfo(string waveTemplateName, string customerId, string temp)
        {
            // Finds open stocked-up orders matching the filters, keeps those with stockup details
            // designated to the current user, and returns the distinct PICK_UDF3 locations of
            // their pick rows as a comma list.
            var orderIds = GetCompletePickOrderIds(waveTemplateName, customerId, temp);
            // Either empty stage returns an empty string rather than raising.
            if (!orderIds.Any())
            {
                return String.Empty;
            }
            //多个备货人并发分拣，只查询属于当前用户的备货明细
            var stockOrderIds = _repo.GetQueryableByQuery<shipping_stockup_detail>(p => orderIds.Contains(p.SHIPPING_ORDER_ID) && p.DESIGNATE_BY == LoginUser.UserID)
                .Select(p => p.SHIPPING_ORDER_ID).ToList();


            if (!stockOrderIds.Any())
            {
                return string.Empty;
            }
            //取备货人相关出库单拣货明细的库位
            var locations = _repo.GetQueryableByQuery<shipping_pick_detail>(p => stockOrderIds.Contains(p.SHIPPING_ORDER_ID))
                .Select(p => p.PICK_UDF3).Distinct().ToList();
            // Pick rows not yet placed by PutLpn have a null PICK_UDF3, which string.Join writes
            // as an empty item: locations A1 and null give "A1,".
            return string.Join(",", locations);
        }


        /// <summary>
        /// 构建完整拣货的订单类别
        /// </summary>
        /// <param name="waveTemplateName"></param>
        /// <param name="customerId"></param>
        /// <param name="temp"></param>
        /// <returns></returns>
        private List<string> GetCompletePickOrderIds(string waveTemplateName, string customerId, string temp, params string[] status)
        {
            // waveTemplateName is compared with WAVE_ID. Orders qualify when partly or fully
            // stocked up and not shipped, closed or cancelled; the customer and SO_UDF7 filters
            // are added by FillCondition.
            QueryModel queryModel = new QueryModel();
            if (!string.IsNullOrEmpty(waveTemplateName))
            {
                queryModel.Items.Add(new ConditionItem { Field = "WAVE_ID", Method = QueryMethod.EqualTo, Value = waveTemplateName });
            }
            FillCondition(customerId, temp, queryModel);

            var validOrderStatus = new List<int>
                {
                  OrderStatus.Shipped, CommonStatus.Closed, CommonStatus.Cancelled
                };
            var stockupStatus = new List<int> { OrderStockupStatus.PartStockup, OrderStockupStatus.Stockup };
            // The status filters run in the base query and the dynamic conditions are applied on
            // top through Where(queryModel); only order IDs are returned.
            var orderIds = _repo.GetQueryableByQuery<v_shipping_list>(p => stockupStatus.Contains(p.STOCKUP_STATUS_SC) && !validOrderStatus.Contains(p.ORDER_STATUS_SC))
                                .Where(queryModel).Select(p => p.SHIPPING_ORDER_ID).ToList();
            return orderIds;
        }
        #endregion


        /// <summary>
        /// Stamps the staging location toLoc into PICK_UDF3 on every pick row of qualifying orders
        /// that sits on toLpnId and has no location yet. Rows already stamped are excluded, so
        /// repeating the call for the same LPN finds no rows and reaches the CheckListExists tip.
        /// One commit covers all rows.
        /// </summary>
        public void PutLpn(string waveTemplateName, string customerId, string temp, string toLpnId, string toLoc)
        {
            List<string> orderIds = GetCompletePickOrderIds(waveTemplateName, customerId, temp, WaveStatus.Allocated.ToString(), WaveStatus.Picked.ToString());

            orderIds.CheckExists(Tips.Outbound_001114);

            var pickDetails = _repo.GetByQuery<shipping_pick_detail>(p => orderIds.Contains(p.SHIPPING_ORDER_ID)
                                 && string.IsNullOrEmpty(p.PICK_UDF3) && p.TO_LPN_ID == toLpnId);
            pickDetails.CheckListExists(Tips.Outbound_001009);
            foreach (var pickDetail in pickDetails)
            {
                pickDetail.PICK_UDF3 = toLoc;
                AutoFillModelData(pickDetail);
                _repo.Update<shipping_pick_detail>(pickDetail);
            }
            _unitofWork.Commit(true);

        }

        /// <summary>
        /// 按规则排序
        /// </summary>
        /// <param name="replenishments"></param>
        /// <returns></returns>
        private List<v_replenishment_from> Sort(List<v_replenishment_from> replenishments)
        {
            // Orders replenishment rows by the freight class of their sku rules, blank classes
            // counted as LG, and by SKU_ID within each class. Rows matching no rule are left out
            // of the result.
            if (replenishments == null || !replenishments.Any())
            {
                return replenishments;
            }
            var ownerIds = replenishments.Select(p => p.OWNER_ID).Distinct().ToList();
            var skuIds = replenishments.Select(p => p.SKU_ID).Distinct().ToList();
            List<sku_rule> skuRules = _repo.GetByQuery<sku_rule>(p => ownerIds.Contains(p.OWNER_ID) && skuIds.Contains(p.SKU_ID));
            var skuRuleDictionary = skuRules.GroupBy(p => string.IsNullOrWhiteSpace(p.FREIGHT_CLASS_SC) ? "LG" : p.FREIGHT_CLASS_SC)
                .OrderBy(o => o.Key);
            List<v_replenishment_from> sortedList = new List<v_replenishment_from>();

            foreach (var item in skuRuleDictionary)
            {
                var tmpOwnerIds = item.Select(p => p.OWNER_ID).Distinct().ToList();
                var tmpSkuIds = item.Select(p => p.SKU_ID).Distinct().ToList();
                var tmpData = replenishments.Where(p => tmpOwnerIds.Contains(p.OWNER_ID) && tmpSkuIds.Contains(p.SKU_ID))
                             .OrderBy(o => o.SKU_ID).ToList();
                sortedList.AddRange(tmpData);
            }
            return sortedList;

        }

        /// <summary>
        /// 领取补货任务
        /// </summary>
        /// <param name="replenishmentId"></param>
        /// <exception cref="BusinessException"></exception>
        public void AssignReplenishmentTask(string replenishmentId)
        {
            // Locks on the replenishment ID under the current warehouse, loads the task and checks
            // it is free or already held by this user, then claims it with status Get and the user
            // and time as assign and update stamps.
            using (var @lock = QuantumLockManagerProxy.GetQuantumLockManager("ProcessingReplenishment", replenishmentId, null, QuantumLockManagerProxy.LockCondition.RetryOneHundredMillisecond))
            {
                @lock.SetWhId(SCM.WMS7.Service.Common.CommonMethod.GetWhGid(_unity));
                @lock.Lock();
                var replenishment =
                    _repo.Get<replenishment>(p => p.REPLENISHMENT_ID == replenishmentId);
                replenishment.CheckExists(Tips.CUSTOMS_DECLARATION_00019);
                // A repeat claim by the same user passes and refreshes ASSIGN_DATE; a claim on a
                // task held by someone else raises with the holder's ID.
                CheckHasAssign(replenishment);
                replenishment.REPLENISHMENT_STATUS_SC = ReplenishmentStatus.Get.ToString();
                replenishment.ASSIGN_BY = LoginUser.UserID;
                replenishment.ASSIGN_DATE = DateTime.Now;
                replenishment.UPDATED_BY = LoginUser.UserID;
                replenishment.UPDATED_DATE = DateTime.Now;
                AutoFillModelData(replenishment);
                _repo.Update(replenishment);
                _unitofWork.Commit(true);
            }
        }

        /// <summary>
        /// An empty ASSIGN_BY counts as unclaimed.
        /// </summary>
        private void CheckHasAssign(replenishment replenishment)
        {
            if (string.IsNullOrEmpty(replenishment.ASSIGN_BY) || replenishment.ASSIGN_BY == LoginUser.UserID)
            {
                return;
            }
            throw new BusinessException(C.R("任务" + replenishment.REPLENISHMENT_ID + "已被[" + replenishment.ASSIGN_BY +
                                            "]领取,请重新领取其他任务!"));
        }





        /// <summary>
        /// 添加波次查询条件
        /// </summary>
        /// <param name="waveTemplateName"></param>
        /// <param name="searchParam"></param>
        private void FullWaveIdQuery(string waveTemplateName, SearchParameters searchParam)
        {
            // Appends to the caller's QueryModel, so the WAVE_ID condition stays on searchParam
            // after the call and is added again if the same object is passed twice.
            if (string.IsNullOrEmpty(waveTemplateName))
            {
                return;
            }
            searchParam.QueryModel.Items.Add(new ConditionItem { Field = "WAVE_ID", Method = QueryMethod.EqualTo, Value = waveTemplateName });
        }

        /// <summary>
        /// 保存付款明细
        /// </summary>
        /// <param name="invoiceId">付款单号</param>
        /// <param name="details"></param>
        public void SaveBillingPayableDetail(string invoiceId, List<BillingPayableDetailEditDTO> details)
        {
            if (details == null || !details.Any())
            {
                return;
            }
            int lineId = 1;
            foreach (var item in details)
            {
                var detail = new billing_payable_detail();
                WmsAutoMapper.Mapper.Map(item, detail);
                detail.PAYABLE_ID = invoiceId;
                detail.LINE_ID = lineId;
                detail.PAYABLE_STATUS_SC = CommonStatus.New.ToString();
                detail.ORIGINAL_BILLING_QTY = detail.BILLING_QTY ?? 0;
                detail.IS_SYS = "Y";
                AutoFillModelData(detail);
                UnitOfWorkWrap.Insert(detail);
                lineId++;
            }
        }

        /// <summary>
        /// 更新解锁状态为并更改状态为已打印
        /// </summary>
        public void UpdateShippingOrderRebackOmsFlag(List<string> orderIds)
        {

            // Raises only when none of the IDs is found; found orders are marked IS_INVOICE_PRINT
            // = "Y" and unknown IDs are passed over.
            var shippingOrder = _repo.GetByIDs<shipping_order>(n => n.SHIPPING_ORDER_ID, orderIds);
            if (!shippingOrder.Any())
            {
                throw new BusinessException(string.Join(",", orderIds) + ",数据不存在或已删除");
            }
            shippingOrder.ForEach(n =>
            {
                n.IS_INVOICE_PRINT = "Y";
            });
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// 发起付款请求
        /// </summary>
        /// <param name="ids"></param>
        public void PaymentProcess(string ids)
        {
            // Only validates the selected statements and writes nothing; PayApplication does the
            // marking. IDs are split on commas, and IDs with no stored statement are not checked.
            List<string> statementIds = ids.Split(',').ToList();
            List<billing_pay_statement> statements = _repo.GetByQuery<billing_pay_statement>(s => statementIds.Contains(s.STATEMENT_ID));
            // Every statement must have STATEMENT_STATUS 20.
            if (statements.Where(x => x.STATEMENT_STATUS != 20).Any())
            {
                throw new BusinessException(C.R("对账单状态需要是批准状态才能发起付款流程申请"));
            }
            // The five payee fields that SaveInvoiceInput writes into O_BPS_UDF1 to 5 form one key
            // per statement; more than one distinct key means the statements carry different payee
            // details and they are refused together.
            var keys = statements.Select(x => CommonMethod.GenerateUniqueKey(x.O_BPS_UDF1, x.O_BPS_UDF2, x.O_BPS_UDF3, x.O_BPS_UDF4, x.O_BPS_UDF5)).Distinct().ToList();
            if (keys.Count > 1)
            {
                throw new BusinessException(C.R("对账单对应的付款信息不相同，无法同时发起付款流程申请"));
            }
            foreach (var statement in statements)
            {
                if (string.IsNullOrWhiteSpace(statement.O_BPS_UDF14))
                {
                    throw new BusinessException(C.R("存在发票号的对账单才能发起付款申请"));
                }
                // Passes when either the posting status in O_BPS_UDF15 or the generation status in
                // O_BPS_UDF13 holds its success value, and raises only when neither does.
                if (statement.O_BPS_UDF15 != "预制发票已经过账成功" && statement.O_BPS_UDF13 != "预制发票已生成")
                {
                    throw new BusinessException(C.R("已标记状态的对账单才能发起付款申请"));
                }
                // "B" is the value PayApplication writes to O_BPS_UDF16, so a statement already
                // applied for is rejected here.
                if (statement.O_BPS_UDF16 == "B")
                {
                    throw new BusinessException(C.R($"{statement.STATEMENT_ID}已发送申请，请重新选择"));
                }
                if (statement.O_BPS_UDF16 == "已发起OA付款流程")
                {
                    throw new BusinessException(C.R($"{statement.STATEMENT_ID}已发起OA付款流程，请重新选择"));
                }

            }
        }

        /// <summary>
        /// 发票信息默认属性
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public InvoiceInputEditDto InvoiceInputView(string ids)
        {
            // Checks the statements are at STATEMENT_STATUS 15 and ready for a pre-made invoice,
            // then returns defaults taken from the vendor named by the warehouse config's
            // WHCONFIGUDF10.
            List<string> statementIds = ids.Split(',').ToList();
            List<billing_pay_statement> statements = _repo.GetByQuery<billing_pay_statement>(s => statementIds.Contains(s.STATEMENT_ID));
            if (statements.Where(x => x.STATEMENT_STATUS != 15).Any())
            {
                throw new BusinessException(C.R("提交状态才允许生成预制发票的操作"));
            }
            foreach (var statement in statements)
            {
                // Each statement needs the sync mark in O_BPS_UDF11 and an order number in
                // O_BPS_UDF12. O_BPS_UDF15 and O_BPS_UDF13 must each be blank or hold their
                // failure value, so only fresh or failed statements pass; once SaveInvoiceInput
                // writes "B" to O_BPS_UDF13 the statement no longer passes.
                if (statement.O_BPS_UDF11 != "SAP系统K类采购订单已自动收货")
                {
                    throw new BusinessException(C.R("K类采购订单同步标识未标记"));
                }
                if (string.IsNullOrWhiteSpace(statement.O_BPS_UDF12))
                {
                    throw new BusinessException(C.R("K类采购订单号为空"));
                }
                if (!string.IsNullOrWhiteSpace(statement.O_BPS_UDF15) && statement.O_BPS_UDF15 != "预制发票过账失败")
                {
                    throw new BusinessException(C.R("预制发票过账状态不满足"));
                }
                if (!string.IsNullOrWhiteSpace(statement.O_BPS_UDF13) && statement.O_BPS_UDF13 != "预制发票生成失败")
                {
                    throw new BusinessException(C.R("预制发票过账状态不满足"));
                }
            }
            var whConfig = CommonMethod.GetWHConfigByWHGID(CommonMethod.GetWhGid(_unity));
            string vendorCode = whConfig.WHCONFIGUDF10;
            // The returned DTO carries the vendor's invoice title, name, payee, account, bank,
            // bank code and rate fields for the invoice form.
            vendor vendor = _repo.GetByID<vendor>(vendorCode);
            return new InvoiceInputEditDto
            {
                INVOICE_TITLE = vendor.VENDOR_UDF3,
                VENDOR_NAME = vendor.VENDOR_NAME,
                PAYEE = vendor.VENDOR_UDF1,
                PAYEE_ACCOUNT = vendor.ACCOUNT_NUMBER,
                BANKNAME = vendor.BANK_OF_ACCOUNT,
                PAYEE_BANK_CODE = vendor.VENDOR_UDF2,
                INVOICE_RATE = vendor.VENDOR_UDF5
            };
        }

        /// <summary>
        /// 根据sku筛选出库单
        /// </summary>
        /// <param name="shippingOrderList"></param>
        /// <param name="skuFilterQueryModel"></param>
        /// <returns></returns>
        public List<ShippingOrderQueryDTO> FilterShippingOrders(List<ShippingOrderQueryDTO> shippingOrderList, QueryModel skuFilterQueryModel)
        {
            // Keeps the input order of shippingOrderList and returns a new empty list when no
            // order passes the SKU filter.
            List<string> orderIds = shippingOrderList.Select(p => p.SHIPPING_ORDER_ID).ToList();
            List<string> filterOrderIds = FilterOrderIds(orderIds, skuFilterQueryModel);
            if (filterOrderIds == null || !filterOrderIds.Any())
            {
                return new List<ShippingOrderQueryDTO>();
            }
            return shippingOrderList.Where(p => filterOrderIds.Contains(p.SHIPPING_ORDER_ID)).ToList();
        }

        /// <summary>
        /// 根据sku筛选出库单
        /// </summary>
        /// <param name="orderIds"></param>
        /// <param name="skuFilterQueryModel"></param>
        /// <returns></returns>
        public List<string> FilterOrderIds(List<string> orderIds, QueryModel skuFilterQueryModel)
        {
            // An order passes when at least one of its detail lines has a SKU whose sku_udf row
            // satisfies skuFilterQueryModel. Example: order O1 with SKUs S1 and S2, where only S2
            // passes, is kept. The final match compares SKU_ID only.
            var details = _repo.GetByQuery<shipping_order_detail>(p => orderIds.Contains(p.SHIPPING_ORDER_ID));
            if(details == null || !details.Any())
            {
                return new List<string>();
            }
            var ownerIds = details.Select(p => p.OWNER_ID).Distinct().ToList();
            var skuIds = details.Select(p => p.SKU_ID).Distinct().ToList();
            var skuList = _repo.GetQueryableByQuery<sku_udf>(p => ownerIds.Contains(p.OWNER_ID) && skuIds.Contains(p.SKU_ID)
                , false).Where(skuFilterQueryModel).ToList();
            if(skuList == null || !skuList.Any())
            {
                return new List<string>();
            }
            var filterSkuIds = skuList.Select(p => p.SKU_ID).Distinct().ToList();
            var filterOrderIds = details.Where(p => filterSkuIds.Contains(p.SKU_ID)).Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
            return filterOrderIds;
        }

        /// <summary>
        /// 拣货单复核
        /// </summary>
        /// <param name="dtoList"></param>
        public void PickReview(List<UpdateUdfDTO> dtoList)
        {
            // Takes one lock per distinct pick ID under the name PickReview, which
            // PickCancelReview also uses, so review and cancel on the same pick contend; all locks
            // are requested before the rows are loaded.
            var pickIds = dtoList.Select(p => p.OrderId).Distinct().ToList();
            //1:加锁
            using (var @lock = QuantumLockManagerProxy.GetQuantumLockManager("PickReview", null, null, QuantumLockManagerProxy.LockCondition.NoWait))
            {
                @lock.SetWhId(_whModel.WH_GID);
                foreach (var item in pickIds)
                {
                    @lock.Init(item, null, QuantumLockManagerProxy.LockCondition.RetyThreeTimes, null, null);
                    @lock.Lock();
                }
                var pickDetails = _repo.GetByQuery<shipping_pick_detail>(p => pickIds.Contains(p.PICK_ID));
                pickDetails.CheckListExists(Tips.DYNAMIC_CHECK_0);
                // DTOs with no matching pick row are ignored; each found pick row is updated from
                // its DTO through Extend with the PICK_ prefix, and one commit follows for all.
                foreach (var model in pickDetails)
                {
                    var dto = dtoList.FirstOrDefault(p => p.OrderId == model.PICK_ID);
                    if (dto == null)
                    {
                        continue;
                    }
                    model.Extend(dto, "PICK_");
                    AutoFillModelData(model);
                    _repo.Update(model);
                }
                _unitofWork.Commit(true);
            }
        }

        public void PickCancelReview(List<UpdateUdfDTO> dtoList)
        {
            var pickIds = dtoList.Select(p => p.OrderId).Distinct().ToList();
            //1:加锁
            using (var @lock = QuantumLockManagerProxy.GetQuantumLockManager("PickReview", null, null, QuantumLockManagerProxy.LockCondition.NoWait))
            {
                @lock.SetWhId(_whModel.WH_GID);
                foreach (var item in pickIds)
                {
                    @lock.Init(item, null, QuantumLockManagerProxy.LockCondition.RetyThreeTimes, null, null);
                    @lock.Lock();
                }
                var pickDetails = _repo.GetByQuery<shipping_pick_detail>(p => pickIds.Contains(p.PICK_ID));
                pickDetails.CheckListExists(Tips.DYNAMIC_CHECK_0);
                // Clears PICK_UDF4 on every found row whatever its current value; IDs with no row
                // are skipped.
                foreach (var model in pickDetails)
                {
                    model.PICK_UDF4 = null;
                    AutoFillModelData(model);
                    _repo.Update(model);
                }
                _unitofWork.Commit(true);
            }
        }
        /// <summary>
        /// 发货喷码是按单个出库单来的
        /// </summary>
        /// <param name="relatedData"></param>
        /// <param name="orderids"></param>
        public void SetCheckOrder(CacheShippingOrderRelatedData relatedData, List<string> orderids)
        {
            // relatedData.Fill loads the orders into the list passed in. An empty result raises,
            // then each requested ID must be present, otherwise CheckExists receives null with the
            // Outbound_001114 tip.
            List<v_shipping_list> vOrders = new List<v_shipping_list>();
            relatedData.Fill(orderids, vorders: vOrders);
            if (vOrders == null || !vOrders.Any())
            {
                throw new BusinessException(C.R("Outbound_001142"));
            }
            orderids.ForEach(f => vOrders.FirstOrDefault(f1 => f1.SHIPPING_ORDER_ID == f).CheckExists(Tips.Outbound_001114));
        }

        /// <summary>
        /// 更新出库单的运单号
        /// </summary>
        /// <param name="shipmentId"></param>
        /// <param name="orderId"></param>
        public void UpdateOrderShipmentId(string shipmentId, string orderId, string spUdf9)
        {
            // orderId holds comma-separated OUTBOUND_ID values, deduplicated and mapped to
            // SHIPPING_ORDER_IDs; "A,B,A" looks up A and B once.
            var omsIds = orderId.Split(",").Distinct().ToList();
            var updateOrderIds = _repo.GetQueryableByQuery<shipping_order>(p => omsIds.Contains(p.OUTBOUND_ID)).Select(p => p.SHIPPING_ORDER_ID).ToList();
            if (updateOrderIds == null || !updateOrderIds.Any())
            {
                throw new BusinessException(C.R($"根据{orderId}未查询到符合条件的出库单,请检查!"));
            }
            var udfs = _repo.GetByQuery<shipping_udf>(p => updateOrderIds.Contains(p.SHIPPING_ORDER_ID));
            foreach (var udf in udfs)
            {
                // spUdf9 picks the field: 干线 writes SO_UDF26 and 落地配 writes SO_UDF27; any other
                // value changes nothing, and the commit still runs.
                if (spUdf9 == "干线")
                {
                    udf.SO_UDF26 = shipmentId;
                    AutoFillModelData(udf);
                    _repo.Update(udf);
                }
                else if (spUdf9 == "落地配")
                {
                    udf.SO_UDF27 = shipmentId;
                    AutoFillModelData(udf);
                    _repo.Update(udf);
                }
            }
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// 删除出库单运单　
        /// </summary>
        /// <param name="shipmentId"></param>
        public void FreeOrderShipmentId(string shipmentId, string orderId, string spUdf9)
        {

            // Finds orders holding shipmentId in either waybill field but clears only the field
            // spUdf9 selects, so an order holding it in the other field keeps it.
            var udfUpdates = _repo.GetByQuery<shipping_udf>(p => p.SO_UDF26 == shipmentId || p.SO_UDF27 == shipmentId);
            if (udfUpdates == null || !udfUpdates.Any())
            {
                throw new BusinessException(C.R($"根据运单号{shipmentId}未查询到符合条件的出库单,请检查!"));
            }

            foreach (var udf in udfUpdates)
            {
                if (spUdf9 == "干线")
                {
                    udf.SO_UDF26 = null;
                    AutoFillModelData(udf);
                    _repo.Update(udf);
                }
                else if (spUdf9 == "落地配")
                {
                    udf.SO_UDF27 = null;
                    AutoFillModelData(udf);
                    _repo.Update(udf);
                }
            }
            _unitofWork.Commit(true);
        }

        public void StockupPick(string shippingOrderId, string loc, string lpnId, decimal lineId, string toLoc, decimal pickedQty)
        {
            // Loads the stockup line, which must exist, and builds a filter for stock of its owner
            // and SKU on the given location and LPN.
            var shippingStockupDetail = _repo.Get<shipping_stockup_detail>(p => p.SHIPPING_ORDER_ID == shippingOrderId && p.LINE_ID == lineId).CheckExists(Tips.出库单备货明细不存在);
            var stockupDetail = new QueryModel
            {
                Items =
                {
                 new ConditionItem("OWNER_ID",QueryMethod.EqualTo,shippingStockupDetail.OWNER_ID),
                 new ConditionItem("SKU_ID",QueryMethod.EqualTo,shippingStockupDetail.SKU_ID),
                 new ConditionItem("LOC",QueryMethod.EqualTo,loc),
                 new ConditionItem("LPN_ID",QueryMethod.EqualTo,lpnId)
                }
            };

            //Step 检查库存是否满足本次要求拣货的数量
            var availableInvList = _repo.GetQueryableByQuery<vinventory_std>(c => c.AVAILABLE_QTY > 0).Where(stockupDetail).OrderBy(p => p.SKU_ID).ToList();
            // The requested quantity must not exceed the available stock there. Example: stock
            // rows of 4 and 3 allow at most 7.
            CheckQty(pickedQty, availableInvList.Sum(p => p.AVAILABLE_QTY.Value), tips: "拣货");
            //获取没有备货完成的备货单明细
            var uncompletedStockupStatus = new int?[] { OrderStockupStatus.New, OrderStockupStatus.PartStockup };
            //这里只查询可以拣货的数量，原因是只要把这部分库存拣货掉，就是有效的库存，可以出库。没有成功匹配的库存，就保持原样
            var unCompleteStockupQtyList = _repo.GetQueryableByQuery<shipping_stockup_detail>(p => p.STOCKUP_QTY > p.PICKED_QTY && uncompletedStockupStatus.Contains(p.STOCKUP_STATUS_SC) && p.SHIPPING_ORDER_ID == shippingOrderId && p.LINE_ID == lineId).ToList();
            // The open stockup rows for this line must exist, and pickedQty must not exceed their
            // total STOCKUP_QTY less PICKED_QTY.
            CheckShppingStockupDetailExists(unCompleteStockupQtyList);
            CheckUnCompleteQty(pickedQty, unCompleteStockupQtyList.Sum(p => CommonMethod.GetDecReduce(new decimal?[] { p.STOCKUP_QTY, p.PICKED_QTY })));

            // The map spreads pickedQty over the open rows; the stock rows reach
            // ManualStockupConfirm through GenerateShippingStockupDetail.Init, and UDF3 carries
            // toLoc into the confirm.
            var stockupDetailActDic = OrganizationStockupDictory(unCompleteStockupQtyList, pickedQty);
            // SCM.WMS7.Service.Common.ApplicationService.ShippingOrderStockupConfirmAppService
            var stockupService = _unity.Resolve<ShippingOrderStockupConfirmAppService>();
            var saveVInvenStdDtoList = _unity.Resolve<GenerateShippingStockupDetail>();
            saveVInvenStdDtoList.Init(availableInvList);
            var udfSetting = new UDFSettingDTO();
            udfSetting.UDF3 = toLoc;
            stockupService.ManualStockupConfirm(shippingOrderId, stockupDetailActDic, udf: udfSetting, extraConditionBuild: saveVInvenStdDtoList);
        }

        public void SplitLpn(string ownerId, string skuId, string loc, string lpnId, string toLpnId, decimal pickedQty)
        {

            // Moves pickedQty of one SKU from lpnId to toLpnId on the same location through a
            // normal, non-billed STMove inventory move that is created, given lines, allocated and
            // confirmed in one call.
            var stockupDetail = new QueryModel
            {
                Items =
                {
                 new ConditionItem("OWNER_ID",QueryMethod.EqualTo,ownerId),
                 new ConditionItem("SKU_ID",QueryMethod.EqualTo,skuId),
                 new ConditionItem("LOC",QueryMethod.EqualTo,loc),
                 new ConditionItem("LPN_ID",QueryMethod.EqualTo,lpnId)
                }
            };

            //Step 检查库存是否满足本次要求拣货的数量
            var availableInvList = _repo.GetQueryableByQuery<vinventory_std>(c => c.AVAILABLE_QTY > 0).Where(stockupDetail).OrderBy(p => p.SKU_ID).ToList();
            CheckQty(pickedQty, availableInvList.Sum(p => p.AVAILABLE_QTY.Value), tips: "拆托");


            var invService = _unity.Resolve<InvMoveServiceNew>();
            // The move service's create, line, allocate and confirm calls all run between
            // ProhibitCommit and ResetCommit, and the single Commit afterwards follows them.
            _unitofWorkWrap.ProhibitCommit();
            var invMove = new InvMoveEditDTO()
            {
                OWNER_ID = ownerId,
                MOVE_STATUS_SC = InvMoveStatus.New,
                MOVE_TYPE_SC = InvMoveType.Normal,
                MOVE_MODE_SC = "STMove",
                IS_BILLING = "N",
                IS_EDI_SYNC_FLG = "N"
            };

            invService.Create(invMove);
            // Lines come from OrganizationInvMoveDetails, consuming stock rows in SKU_ID order
            // until pickedQty is covered.
            var invMoveDetails = OrganizationInvMoveDetails(ownerId, skuId, toLpnId, pickedQty, availableInvList);
            invService.CreateDetails(invMoveDetails);
            invService.Allocate();
            invService.Confirm();
            _unitofWorkWrap.ResetCommit();
            _unitofWorkWrap.Commit();
        }

        // 添加动碰
        public void SaveSkuReplenishment(string ownerId, string skuId)
        {
            // A case pack whose PACK_QTY equals this value is treated below the same as having no
            // case pack.
            const decimal noCaseTo = decimal.One;
            var skuInfo = _repo.Get<sku>(p => p.OWNER_ID == ownerId && p.SKU_ID == skuId);
            skuInfo.CheckExists(Tips.未找到指定的对象, "");
            // An existing replenishment row for the owner and SKU ends the method with no change,
            // so repeated calls add nothing.
            if (_repo.Get<sku_replenishment>(p => p.OWNER_ID == ownerId && p.SKU_ID == skuId) != null)
            { return; }
            var skuPackService = _unity.Resolve<ISkuPackService>();
            // Register2 runs before Init on the same service, and CasePack is read only after
            // Init.
            skuPackService.Register2(new List<string> { skuInfo.PACK_ID });
            var skuReplenishmentEditDto = new SkuReplenishmentEditDTO();
            skuReplenishmentEditDto.OWNER_ID = ownerId;
            skuReplenishmentEditDto.SKU_ID = skuId;
            skuReplenishmentEditDto.ROTATION_RULE_ID = "STD";
            skuReplenishmentEditDto.FROM_LOC_USAGE = "StorageLoc";
            skuReplenishmentEditDto.TO_LOC_USAGE = "PieceLoc";
            skuReplenishmentEditDto.LOC = "BH";
            skuReplenishmentEditDto.LOC_MIN_QTY = decimal.Zero;
            skuReplenishmentEditDto.LOC_MAX_QTY = decimal.Zero;
            skuReplenishmentEditDto.IS_ACTIVE = FlagIsOrNo.Y;
            skuPackService.Init(skuInfo.PACK_ID);
            // Level and bound unit are 1 when there is no case pack or its PACK_QTY is 0 or 1,
            // otherwise 3. Example: a 12-unit case gives 3, a 1-unit case gives 1.
            if (skuPackService.CasePack == null || skuPackService.CasePack.PACK_QTY == 0 || skuPackService.CasePack.PACK_QTY == noCaseTo)
            {
                skuReplenishmentEditDto.REPLENISHMEN_LEVEL = "1";
                skuReplenishmentEditDto.TOP_BOTTON_BOUND_UOM_ID = "1";
            }
            else
            {
                skuReplenishmentEditDto.REPLENISHMEN_LEVEL = "3";
                skuReplenishmentEditDto.TOP_BOTTON_BOUND_UOM_ID = "3";
            }
            // The first failed result's ERROR_MSG is raised; a null result list is treated as
            // success.
            var syncResultList = _unity.Resolve<BaseInfoService>().SaveSkuReplenishment(null, new List<SkuReplenishmentEditDTO>() { skuReplenishmentEditDto }, false, _unity);
            if (syncResultList != null)
            {
                if (syncResultList.Any(p => p.IS_OK == FlagIsOrNo.N))
                {
                    throw new BusinessException(C.R(syncResultList.FirstOrDefault(p => p.IS_OK == FlagIsOrNo.N)?.ERROR_MSG ?? ""));
                }
            }
        }

        /// <summary>
        /// 付款流程消息推送
        /// </summary>
        /// <param name="statementIds"></param>
        private void SaveMessage(string statementIds)
        {
            // Logs an event carrying the comma-joined statement IDs and the warehouse for the
            // payment application flow.
            var messageTool = _unity.Resolve<MessageTool>();

            var dto = new BillingPayStatementEditDTO { STATEMENT_ID = statementIds, WH_ID = CommonMethod.GetWhGid(_unity) };
            messageTool.SaveUdfPostEventLog("对账单付款流程申请", data: dto);
        }

        /// <summary>
        /// 付款流程申请
        /// </summary>
        /// <param name="ids"></param>
        public void PayApplication(string ids)
        {
            // The event is logged first, then each found statement's O_BPS_UDF16 is set to "B",
            // the value PaymentProcess rejects; the commit goes through a UnitOfWorkWrap resolved
            // here.
            SaveMessage(ids);
            var statementIds = ids.Split(',').ToList();
            var statement = _repo.GetByQuery<billing_pay_statement>(s => statementIds.Contains(s.STATEMENT_ID));
            foreach (var item in statement)
            {

                item.O_BPS_UDF16 = "B";
                _repo.Update(item);
            }
            _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>().Commit();
        }

        /// <summary>
        /// 保存应付账单
        /// </summary>
        /// <param name="billingPayableDto"></param>
        /// <returns></returns>
        public string SaveBillingPayable(BillingPayableAdjustDTO billingPayableDto)
        {
            // The billing service is set not to commit, the header is saved to obtain the invoice
            // ID, details are inserted under that ID, and one Commit follows.
            var billingEditService = _unity.Resolve<BillingService>();
            billingEditService.SetIsCommit(false);
            var invoiceId = billingEditService.SavePayableAjust(billingPayableDto, "");
            SaveBillingPayableDetail(invoiceId, billingPayableDto.BillingPayableDetailList);
            UnitOfWorkWrap.Commit();
            return invoiceId;
        }

        public void PutawayConfirmInvHold(string guid)
        {
            // Holds the goods of a putaway task only when its SKU_PROPERTY is HOLD; a missing task
            // or any other property returns without writing.
            var task = _repo.Get<putaway_task_detail>(p => p.GUID == guid);
            if (task == null)
            {
                return;
            }
            if (task.SKU_PROPERTY != "HOLD")
            {
                return;
            }

            var invHoldService = _unity.Resolve<InvHoldService>();

            var hold = new InvHoldEditDTO();

            hold.KEY_LOT = task.TO_KEY_LOT;
            hold.LOT = task.TO_LOT;
            hold.LOC = task.TO_LOC;
            // The hold names the target LPN when inventory exists at the task's target location,
            // lot, LPN and case together; otherwise the target location value is used as LPN_ID.
            if (_repo.Get<vinventory>(p => p.LOC == task.TO_LOC && p.LOT == task.TO_LOT && p.LPN_ID == task.TO_LPN_ID && p.CASE_ID == task.TO_CASE_ID) != null)
            {
                hold.LPN_ID = task.TO_LPN_ID;
            }
            else
            {
                hold.LPN_ID = task.TO_LOC;

            }
            hold.CASE_ID = task.TO_CASE_ID;
            hold.OWNER_ID = task.OWNER_ID;
            hold.SKU_OWNER_ID = task.SKU_OWNER_ID;
            hold.SKU_ID = task.SKU_ID;
            hold.SKU_NAME = task.SKU_NAME;
            hold.HOLD_BY = LoginUser.UserID;
            hold.HOLD_DATE = DateTime.Now;
            hold.CREATE_MODE = "FromSystem";
            // HOLD_QTY copies the nullable putaway quantity, while AVAILABLE_QTY takes it with 0
            // for null.
            hold.HOLD_QTY = task.PUTAWAY_QTY;
            hold.AVAILABLE_QTY = task.PUTAWAY_QTY.GetValueOrDefault();

            hold.HOLD_STATUS_SC = HoldStatus.IsHold;
            hold.IS_EDI_SYNC_FLG = FlagIsOrNo.N;
            // The identity is a timestamp to the second, so holds created in the same second share
            // it.
            hold.HOLD_IDENTITY = DateTime.Now.ToString("yyyyMMddHHmmss");
            hold.HOLD_REASON_SC = "新品冻结";
            invHoldService.ExecuteHold(new List<InvHoldEditDTO> { hold });

            _unitofWorkWrap.Commit();
        }

        /// <summary>
        /// 发票录入页面保存
        /// </summary>
        /// <param name="invoiceInputEdit"></param>
        public void SaveInvoiceInput(string ids, InvoiceInputEditDto invoiceInputEdit)
        {
            // Copies the invoice form onto every found statement: amount, remarks, rate and tax
            // into O_BPS_UDF6 to 9, payee details into O_BPS_UDF1 to 5, and "B" into O_BPS_UDF13,
            // after which InvoiceInputView rejects the statement. An event is logged and one
            // commit writes everything.
            var statementIds = ids.Split(',').ToList();
            var statement = _repo.GetByQuery<billing_pay_statement>(s => statementIds.Contains(s.STATEMENT_ID));
            foreach (var item in statement)
            {
                item.O_BPS_UDF6 = invoiceInputEdit.INVOICE_MONEY;
                item.O_BPS_UDF7 = invoiceInputEdit.InvoiceRemarks;
                item.O_BPS_UDF8 = invoiceInputEdit.INVOICE_RATE;
                item.O_BPS_UDF9 = invoiceInputEdit.INVOICE_TAX;
                item.INVOICE_TITLE = invoiceInputEdit.INVOICE_TITLE;
                item.INVOICE_NO = invoiceInputEdit.INVOICE_NO;
                item.O_BPS_UDF1 = invoiceInputEdit.VENDOR_NAME;
                item.O_BPS_UDF2 = invoiceInputEdit.PAYEE;
                item.O_BPS_UDF3 = invoiceInputEdit.PAYEE_ACCOUNT;
                item.O_BPS_UDF4 = invoiceInputEdit.BANKNAME;
                item.O_BPS_UDF5 = invoiceInputEdit.PAYEE_BANK_CODE;
                item.O_BPS_UDF13 = "B";
                _repo.Update(item);
            }
            var messageTool = _unity.Resolve<MessageTool>();

            var dto = new BillingPayStatementEditDTO { STATEMENT_ID = ids, WH_ID = CommonMethod.GetWhGid(_unity) };
            messageTool.SaveUdfPostEventLog("发票信息维护", data: dto);

            _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>().Commit();
        }

        public List<object> GetCustomerCityAndCounties(string waveTemplateName, SearchParameters searchParam, QueryModel skuFilterQueryModel)
        {
            // Lists customer details across orders that are stocked up, not in the excluded
            // statuses, and still hold stockup quantity beyond allocated plus picked plus shipped.
            // Example: 10 stocked with 3 allocated, 2 picked and 0 shipped qualifies; 10 stocked
            // with 10 picked does not.
            var stockupStatus = new List<int> { OrderStockupStatus.PartStockup, OrderStockupStatus.Stockup };
            var validOrderStatus = new List<int> { OrderStatus.Shipped, OrderStatus.Allocated, OrderStatus.Picked, CommonStatus.Closed, CommonStatus.Cancelled };

            // The wave condition is added to the caller's QueryModel before that model is applied
            // below.
            FullWaveIdQuery(waveTemplateName, searchParam);
            //Order ID
            var shippingLists = _repo.GetQueryableByQuery<v_shipping_list>(p => stockupStatus.Contains(p.STOCKUP_STATUS_SC) && !validOrderStatus.Contains(p.ORDER_STATUS_SC) && p.TOTAL_STOCKUP_QTY > p.TOTAL_ALLOCATED_QTY + p.TOTAL_PICKED_QTY + p.TOTAL_SHIPPED_QTY).Where(searchParam.QueryModel, "").ToList();

            // The SKU filter applies only when a model is given and orders were found; it keeps
            // orders with at least one passing SKU.
            if (skuFilterQueryModel != null && shippingLists != null && shippingLists.Any())
            {
                var orderIds = shippingLists.Select(p => p.SHIPPING_ORDER_ID).Distinct().ToList();
                List<string> newOrderIds = FilterOrderIds(orderIds, skuFilterQueryModel);
                shippingLists = shippingLists.Where(p => newOrderIds.Contains(p.SHIPPING_ORDER_ID)).ToList();
            }

            // Anonymous objects compare by all their fields, so Distinct removes repeated city,
            // county, customer and SO_UDF20 combinations before they are cast to object.
            var queryResult = shippingLists.Select(p => new { p.CUSTOMER_CITY, p.CUSTOMER_COUNTY, p.CUSTOMER_ID, p.CUSTOMER_NAME, p.SO_UDF20 }).Distinct().Cast<object>().ToList();

            return queryResult;
        }
    }
}
