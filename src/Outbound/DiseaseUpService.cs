/*
 * Handles a problem report (病单) raised while reviewing an outbound shipping order. It loads the
 * order's picked lines first. For Breaking or CargoShortage reports it cancels those picks and
 * their allocation, moves the stock through two inventory moves, and records one abnormal work
 * order per reported type. For any other report type it only records one abnormal work order,
 * checked against the unreviewed quantity. Callers must call Init(CacheShippingOrderRelatedData,
 * ...) and SetProcessData before Excute, and state passes between steps through fields such as the
 * cached pick list and the inventory rows. A separate path, Init(string, ...) then Pick,
 * auto-allocates and picks the shipping order named by a move.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Request;
using SCM.WMS7.DTO.CustomsDeclaration.QUARETOR;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Outbound.Review;

namespace SCM.WMS7.Service.Outbound
{
    // ***********************************************************************
    // 病单上报服务
    // ***********************************************************************
    public partial class DiseaseUpService
    {
        /// <summary>
        /// 统一的上下文
        /// </summary>
        public IWmsWorkContext unity;
        /// <summary>
        /// EF操作
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        /// <summary>
        /// EF上下文
        /// </summary>
        private UnitOfWork<scmwmsContext> unitOfWork;
        /// <summary>
        /// 数据库操作
        /// </summary>
        private CrudRepositoryBase repo;
        /// <summary>
        /// 请求接口传入的参数
        /// </summary>
        private OutReviewDiseaseUpRequestDTO processRequset;

        /// <summary>
        /// 要处理的出库单详细数据，一般在取数据的时候已经使用，缓存目的避免重复取数据库数据
        /// </summary>
        private List<shipping_pick_detail> processData;

        /// <summary>
        /// 缓存操作出库单相关信息的对象
        /// </summary>
        private CacheShippingOrderRelatedData orderRelatedData;

        /// <summary>
        /// 出库分配处理类
        /// </summary>
        private AllocationProcessor allocationProc;
        /// <summary>
        /// 出库拣货操作类
        /// </summary>
        private PickProcessor pickProc;
        /// <summary>
        /// 移库处理类
        /// </summary>
        private InvMoveServiceNew moveServiceNew;

        /// <summary>
        /// Pick lines of a move, set by Init(string, ...) and read by Pick and
        /// GetOrderDetailByMove; stays null until that Init runs.
        /// </summary>
        private List<inv_move_pick_detail> movePickDetails;

        /// <summary>
        /// Stock rows loaded by GetAllInvsByLotLocLpnCase. CalculateInv then overwrites their
        /// quantities, and SetInvMoveInvs hands them to the move service, so these three must run
        /// in that order.
        /// </summary>
        private List<vinv_lot_loc_lpn_case> vinvs;

        /// <summary>
        /// Resolved from the work context on every access rather than stored.
        /// </summary>
        private InvFunction _invFucntion => unity.Resolve<InvFunction>();

        /// <summary>
        /// 允许多类型操作的病单类型
        /// </summary>
        private string[] allowDiseaseTypes;

        /// <summary>
        /// 出库单处理类的选项
        /// </summary>
        private ShippingOrderOptions shippingOrderOptions;

        // ***********************************************************************
        // 初始化出库单数据和出货单处理类
        // ***********************************************************************
        public void Init(CacheShippingOrderRelatedData shippingRelatedData, ShippingOrderOptions shippingOrderOptions)
        {
            // Every later step reads the order (owner, external id, details) from this object, so
            // it must be set before Excute.
            orderRelatedData = shippingRelatedData;
            this.shippingOrderOptions = shippingOrderOptions;
        }

        // ***********************************************************************
        // 执行病单操作
        // ***********************************************************************
        public void Excute()
        {
            // The first call queries the database and caches the list in the processData field;
            // later calls return that cached list.
            List<shipping_pick_detail> picks = GetPickDetails();
            // 检查明细数据
            CheckDataExist(picks);
            // After this check the request holds either only Breaking/CargoShortage types or none
            // of them, so the branch below sees no mixed case.
            CheckDiseaseTypes();
            if (processRequset.DiseaseTypes.Any(a => allowDiseaseTypes.Contains(a)))
            {
                // Fails early when CargoShortage is requested but its virtual location setting is
                // empty, before any stock or pick changes are made.
                CheckLocExist();

                // This local shadows the processData field (the cached pick list). Item1 drives
                // the inventory lookup and the pick cancellation, while Item2 (per-type
                // quantities) drives the moves and the abnormal orders.
                Tuple<Dictionary<shipping_pick_detail, decimal>, Dictionary<OutReviewDiseaseType, Dictionary<shipping_pick_detail, decimal>>> processData = GetProcessData(picks);
                Dictionary<shipping_pick_detail, decimal> normalMoves = processData.Item1;

                // 转库存做成时，会把货放到虚拟货位WQ0000，所以这种情况不需要在出去库存
                GetAllInvsByLotLocLpnCase(normalMoves);
                // Throws when no stock row matched any pick; CalculateInv later checks each
                // location/lot/LPN/case group separately.
                CheckInvsExist();
                CalculateInv(normalMoves);

                // 取消拣货计划好的拣货计划和分配数据
                CancelPick(normalMoves);

                // Must follow CalculateInv, so the move service receives the rewritten quantities
                // rather than the raw database figures.
                SetInvMoveInvs();
                // The id of this first move becomes the ASSOCIATED_ID of every abnormal order
                // created below; the pick-review move's id is not recorded.
                string moveId = CreateNormalMove(processData.Item2);
                CreatePickReviewMove(processData.Item2);

                // A type listed twice in the request produces two abnormal orders with the same
                // lines.
                foreach(string diseaseType in processRequset.DiseaseTypes)
                {
                    // 生成异常工单
                    OutReviewDiseaseType o = (OutReviewDiseaseType)Enum.Parse(typeof(OutReviewDiseaseType), diseaseType);
                    // GetProcessData adds a key for every requested allowed type, and its
                    // dictionary may be empty. For example, when every pick was fully broken, the
                    // CargoShortage entry has no lines and its order is created with no details.
                    if (processData.Item2.ContainsKey(o))
                    {
                        Dictionary<shipping_pick_detail, decimal> abormalQty = processData.Item2[o];
                        CreateAbnormalWorkOrderDTO abormal = BuilderAbnormalOrderData(diseaseType, moveId);
                        abormal.abnormalOrderDetail = BuilderAbnormalDetails(abormalQty);
                        CreateAbormal(abormal);
                    }
                }
            }
            else
            {
                // Only the first type is reported and any further types are ignored. An empty
                // DiseaseTypes list also lands here, and First throws InvalidOperationException.
                string diseaseType = processRequset.DiseaseTypes.First();
                CreateAbnormalWorkOrderDTO abormal = BuilderAbnormalOrderData(diseaseType, null);
                // Quantities come from the request infos, not from the pick lines, and each one is
                // validated against the unreviewed quantity.
                abormal.abnormalOrderDetail = BuilderAbnormalDetails(diseaseType, picks);
                CreateAbormal(abormal);
            }
        }

        
        /// <summary>
        /// 生成异常工单: the header, then its lines numbered from 1 under the new order's id (as
        /// AbnormalWorkOrderAppService.CreateOrders does); saved with this service's unit of work.
        /// </summary>
        private void CreateAbormal(CreateAbnormalWorkOrderDTO abormal)
        {
            // The header is created first because its returned id must be stamped on each detail
            // before the detail is saved.
            var abnormalOrderService = unity.Resolve<SCM.WMS7.Service.IService.IAbnormalWorkOrderService>();
            var orderId = abnormalOrderService.Create(abormal.abnormalOrder);
            int lineId = 1;
            foreach (var detail in abormal.abnormalOrderDetail ?? new List<AbnormalWorkOrderDetailEditDTO>())
            {
                detail.ABNORMAL_WORK_ORDER_ID = orderId;
                // Line numbers restart at 1 for each order. For example, three details get 1, 2
                // and 3.
                detail.LINE_ID = lineId++;
                abnormalOrderService.CreateDetail(detail);
            }
        }

        /// <summary>
        /// 构造异常工单明细
        /// </summary>
        /// <param name="picks"></param>
        /// <returns></returns>
        private List<AbnormalWorkOrderDetailEditDTO> BuilderAbnormalDetails(Dictionary<shipping_pick_detail, decimal> picks)
        {
            List<AbnormalWorkOrderDetailEditDTO> abormalsDetail = new List<AbnormalWorkOrderDetailEditDTO>();
            // Produces one detail per pick line, so two pick lines of the same SKU become two
            // details, each with its own quantity from the dictionary value.
            foreach (var p in picks)
            {
                AbnormalWorkOrderDetailEditDTO abormalDetail = new AbnormalWorkOrderDetailEditDTO();
                abormalDetail.SKU_ID = p.Key.SKU_ID;
                abormalDetail.SKU_NAME = p.Key.SKU_NAME;
                abormalDetail.ABNORMAL_QTY = p.Value;
                // 配置默认货主
                abormalDetail.OWNER_ID = orderRelatedData.GetOrder().OWNER_ID;
                abormalDetail.ABNORMAL_OBJECT = AbnormalObject.Owner;
                abormalDetail.ABNORMAL_OBJECT_ID = abormalDetail.OWNER_ID;
                abormalsDetail.Add(abormalDetail);
            }
            return abormalsDetail;
        }

        /// <summary>
        /// 构造异常工单
        /// </summary>
        /// <param name="abnormalReason"></param>
        /// <param name="associatedId"></param>
        /// <returns></returns>
        private CreateAbnormalWorkOrderDTO BuilderAbnormalOrderData(string abnormalReason, string associatedId)
        {
            CreateAbnormalWorkOrderDTO createAbnormalWorkOrder = new CreateAbnormalWorkOrderDTO();
            createAbnormalWorkOrder.abnormalOrder = new AbnormalWorkOrderEditDTO();
            SetAbnormalOrderDefault(createAbnormalWorkOrder.abnormalOrder);
            createAbnormalWorkOrder.abnormalOrder.ABNORMAL_REASON = abnormalReason;
            // Null when there is no move, which is the path for types that do not move stock.
            createAbnormalWorkOrder.abnormalOrder.ASSOCIATED_ID = associatedId;
            createAbnormalWorkOrder.abnormalOrderDetail = new List<AbnormalWorkOrderDetailEditDTO>();
            return createAbnormalWorkOrder;
        }

        /// <summary>
        /// 构造异常工单明细信息
        /// </summary>
        /// <param name="abnormalReason"></param>
        /// <param name="picks"></param>
        /// <returns></returns>
        private List<AbnormalWorkOrderDetailEditDTO> BuilderAbnormalDetails(string abnormalReason, List<shipping_pick_detail> picks)
        {
            List<AbnormalWorkOrderDetailEditDTO> abormalsDetail = new List<AbnormalWorkOrderDetailEditDTO>();
            // The lookup below throws KeyNotFoundException for a request SKU that has no picked
            // line. GetPickDetails already limited the picks to the request's SKUs.
            var dir = picks.GroupBy(g => g.SKU_ID).ToDictionary(t => t.Key, v => v.ToList());
            foreach (OutReviewDiseaseUpInfo info in processRequset.OutReviewDiseaseUpInfos)
            {
                List<shipping_pick_detail> skuPicks = dir[info.SkuId];
                // A null DamageQty is checked as 0 here, while ABNORMAL_QTY below still receives
                // the raw nullable value.
                CheckExcuteQty(abnormalReason, skuPicks, info.DamageQty.GetValueOrDefault());
                AbnormalWorkOrderDetailEditDTO abormalDetail = new AbnormalWorkOrderDetailEditDTO();
                abormalDetail.SKU_ID = info.SkuId;
                // Takes the SKU name from the first pick of that SKU.
                abormalDetail.SKU_NAME = skuPicks.FirstOrDefault().SKU_NAME;
                abormalDetail.ABNORMAL_QTY = info.DamageQty;
                // 配置默认货主
                abormalDetail.OWNER_ID = orderRelatedData.GetOrder().OWNER_ID;
                abormalDetail.ABNORMAL_OBJECT = AbnormalObject.Owner;
                abormalDetail.ABNORMAL_OBJECT_ID = abormalDetail.OWNER_ID;
                abormalsDetail.Add(abormalDetail);
            }
            return abormalsDetail;
        }

        /// <summary>
        /// 设置异常工单默认值
        /// </summary>
        /// <param name="abnormalOrder"></param>
        private void SetAbnormalOrderDefault(AbnormalWorkOrderEditDTO abnormalOrder)
        {
            abnormalOrder.BUSINESS_MODULE = BusinessModule.Exwarehouse;
            // Fixed source code for orders raised from this service.
            abnormalOrder.ABNORMAL_SOURCE = "40";
            abnormalOrder.SOURCE_ORDER_ID = processRequset.OrderIdInfo.ShippingOrderId;
            abnormalOrder.SOURCE_EXTERNAL_ID = orderRelatedData.GetOrder().EXTERNAL_ORDER_ID;
            // Only a TMS shipment scan puts the scanned id into the container field; other scan
            // types leave it unset.
            if (processRequset.OrderIdInfo.Type == OutReviewOrderIdType.TMSSHIP)
            {
                abnormalOrder.SHIPPING_CONTAINER_ID = processRequset.ScanId;
            }
            abnormalOrder.ABNORMAL_ESCALATION_DATE = DateTime.Now;
            abnormalOrder.ABNORMAL_ESCALATION_BY = User.UserID;
        }

        /// <summary>
        /// Reads the logged-in user on every access.
        /// </summary>
        private DTO_LOGIN_USER_INFO User => UserContext.GetLoginUser();

        /// <summary>
        /// 病单类型检查
        /// </summary>
        private void CheckDiseaseTypes()
        {
            // Throws only when allowed and non-allowed types are mixed. For example, [Breaking,
            // CargoShortage] passes, [Breaking, X] throws, and [X, Y] passes into Excute's else
            // branch.
            if(processRequset.DiseaseTypes.Any(a => allowDiseaseTypes.Contains(a)) &&
                processRequset.DiseaseTypes.Any(a => !allowDiseaseTypes.Contains(a)))
            {
                throw new BusinessException("只有缺货与破损类型允许多选");
            }
        }

        /// <summary>
        /// 检查数量是否符合当前操作
        /// </summary>
        /// <param name="picks"></param>
        /// <param name="damageQty"></param>
        private void CheckExcuteQty(string abnormalReason, List<shipping_pick_detail> picks, decimal damageQty)
        {
            // Enumerable.Sum over nullable decimals skips nulls and returns a value, so both
            // totals are compared as numbers.
            decimal? pickedQty = picks.Sum(s => s.PICKED_QTY);
            decimal? reviewedQty = picks.Sum(s => s.REVIEWED_QTY);
            // MissingReport (多货) needs review to be finished, the opposite of the other types, and
            // it has no quantity limit.
            if (abnormalReason == OutReviewDiseaseType.MissingReport.ToString())
            {
                // 多货上报
                if (reviewedQty != pickedQty)
                {
                    throw new BusinessException("复核未完成不允许进行多货病单操作");
                }
                return;
            }
            if (reviewedQty == pickedQty)
            {
                throw new BusinessException("复核已完成不允许进行病单操作");
            }
            // Example: picked 10 and reviewed 7 give 3 reportable units, so a damage quantity of 4
            // throws while 3 passes.
            decimal? canUpQty = pickedQty - reviewedQty;
            if (canUpQty < damageQty)
            {
                throw new BusinessException("病单上报数量大于可上报量");
            }
        }

        /// <summary>
        /// 计算库存
        /// </summary>
        /// <param name="picks"></param>
        private void CalculateInv(Dictionary<shipping_pick_detail, decimal> picks)
        {

            // Grouping by an anonymous type compares the four fields by value, so all pick lines
            // at the same location, lot, LPN and case form one group.
            var invGroup = picks.Keys.Select(s => s).GroupBy(g => new { g.LOC, g.LOT, g.LPN_ID, g.CASE_ID })
                .ToDictionary(t => t.Key, v => v.ToList());
            foreach (var invs in invGroup)
            {
                // The match ignores SKU and relies on the query's owner and SKU filters; it picks
                // the exact combination out of the wider query result.
                vinv_lot_loc_lpn_case f = vinvs.FirstOrDefault(f => f.LOT == invs.Key.LOT && f.LOC == invs.Key.LOC && f.LPN_ID == invs.Key.LPN_ID && f.CASE_ID == invs.Key.CASE_ID);
                CheckInvExist(f, invs.Value.First());
                // The stock row is set to the total picked quantity of its pick lines, not the
                // dictionary values. For example, lines picked 3 and 5 on one case give INV_QTY =
                // AVAILABLE_QTY = 8. A line with a null PICKED_QTY throws here.
                decimal allocatedQty = invs.Value.Sum(s => s.PICKED_QTY.Value);
                f.INV_QTY = allocatedQty;
                f.AVAILABLE_QTY = allocatedQty;
            }
        }

        /// <summary>
        /// 获取拣货库存信息
        /// </summary>
        /// <param name="picks"></param>
        private void GetAllInvsByLotLocLpnCase(Dictionary<shipping_pick_detail, decimal> picks)
        {
            string ownerId = orderRelatedData.GetOrder().OWNER_ID;           
            List<string> skuIds = picks.Select(s => s.Key.SKU_ID).Distinct().ToList();
            List<string> locs = picks.Select(s => s.Key.LOC).Distinct().ToList();
            List<string> lots = picks.Select(s => s.Key.LOT).Distinct().ToList();
            List<string> lpns = picks.Select(s => s.Key.LPN_ID).Distinct().ToList();
            List<string> cases = picks.Select(s => s.Key.CASE_ID).Distinct().ToList();
            // Each column is filtered by its own list, so the result can include rows whose
            // location/lot/LPN/case combination belongs to no pick; CalculateInv only uses exact
            // matches.
            vinvs = repo.GetByQuery<vinv_lot_loc_lpn_case>(w => skuIds.Contains(w.SKU_ID) && w.OWNER_ID == ownerId 
            && locs.Contains(w.LOC) && lots.Contains(w.LOT) && lpns.Contains(w.LPN_ID) && cases.Contains(w.CASE_ID));
        }

        private void SetInvMoveInvs()
        {
            // The rows are mapped to vinventory, the type the move service takes as its inventory
            // source.
            moveServiceNew.SetInvMoveInvs(WmsAutoMapper.Mapper.Map(vinvs, new List<vinventory>()));
        }

        /// <summary>
        /// 创建正常移动单
        /// </summary>
        /// <param name="pickMoves"></param>
        /// <returns></returns>
        private string CreateNormalMove(Dictionary<OutReviewDiseaseType, Dictionary<shipping_pick_detail, decimal>> pickMoves)
        {
            // The type code is empty and the destinations come from GetLoc. The move is created
            // and confirmed in one call.
            var dir = moveServiceNew.GenerateByPicks(GenerateMove(""), pickMoves, null, GetLoc());
            moveServiceNew.CreateAndOneClickConfirm(dir.Item1, dir.Item2);
            return dir.Item1.MOVE_ID;
        }

        /// <summary>
        /// 创建既需要上架也需要下架的移动单，
        /// </summary>
        /// <param name="pickMoves"></param>
        private void CreatePickReviewMove(Dictionary<OutReviewDiseaseType, Dictionary<shipping_pick_detail, decimal>> pickMoves)
        {
            // The trailing true and the "PickReviewMove" type set this move apart from the normal
            // one. Its details are then given stock found by the allocation rules.
            var dir = moveServiceNew.GenerateByPicks(GenerateMove("PickReviewMove"), pickMoves, null, GetLoc(), true);
            List<inv_move_detail> moveDetails = new List<inv_move_detail>();
            List<vinventory> moveInvs = new List<vinventory>();
            // 计算下架库存，这里无法使用外层计算的库存，需要计算已经虚拟占用的库存
            foreach (var detail in dir.Item2)
            {
                // Every detail goes to the request's location, whatever its disease type.
                detail.TO_LOC = processRequset.ToLoc;
                // Stock is looked up through this service's unit of work, so changes made earlier
                // in this run are seen.
                moveInvs.AddRange(_invFucntion.MoveGetInvsByAllocateRule(unity, detail, unitOfWork, detail.MOVE_QTY));
            }

            moveDetails.AddRange(_invFucntion.GenerateInvMoveDetails(unity, dir.Item2, moveInvs));
            var moveDetailDTOs = WmsAutoMapper.Mapper.Map(moveDetails, new List<InvMoveDetailEditDTO>());
            // Clears the inventory list set by SetInvMoveInvs before allocating, so that
            // allocation does not reuse the rewritten rows.
            moveServiceNew.SetInvMoveInvs(null);
            moveServiceNew.CreateAndOneClickAllocate(dir.Item1, moveDetailDTOs);           
        }

        /// <summary>
        /// 货位设置
        /// </summary>
        /// <returns></returns>
        private Dictionary<OutReviewDiseaseType, string> GetLoc() 
        {
            // Breaking goes to the location given in the request, and CargoShortage goes to the
            // location in setting SYS-10209. The setting is read on each call.
            return new Dictionary<OutReviewDiseaseType, string>()
            {
                { OutReviewDiseaseType.Breaking, processRequset.ToLoc},
                { OutReviewDiseaseType.CargoShortage, CacheSysSetting.GetSettingValue(unity, "SYS-10209")}
            };
        }

        /// <summary>
        /// 检查缺货处理信息
        /// </summary>
        private void CheckLocExist()
        {
            // An empty setting is accepted unless CargoShortage was requested.
            if (CacheSysSetting.GetSettingValue(unity, "SYS-10209").IsEmpty())
            {
                if (processRequset.DiseaseTypes.Contains($"{OutReviewDiseaseType.CargoShortage}"))
                {
                    throw new BusinessException("系统设置【SYS-10209】缺货虚拟货位未维护");
                }
            }
        }

        private void CheckInvsExist()
        {
            // Throws only when nothing at all was found; per-group misses are caught in
            // CheckInvExist.
            if (vinvs.IsEmpty())
            {
                throw new BusinessException("拣货明细未匹配到库存信息");
            }
        }

        /// <summary>
        /// 检查库存是否存在
        /// </summary>
        /// <param name="inv"></param>
        /// <param name="pick"></param>
        private void CheckInvExist(vinv_lot_loc_lpn_case inv, shipping_pick_detail pick)
        {
            if (inv == null)
            {
                throw new BusinessException($"当前拣货明细:{pick.PICK_ID} 未匹配到库存信息");
            }
        }

        private void CancelPick(Dictionary<shipping_pick_detail, decimal> picksDir)
        {
            // Both processors share the order cache and have auto-commit switched off below, so
            // their cancellations stay uncommitted when this method returns.
            allocationProc.EnableUnitOfWorkWrap();
            allocationProc.SetRelatedData(orderRelatedData);
            allocationProc.SetOptions(new ShippingOrderAllocationOptions
            {
                IsNotReloadDetail = true,
                IsRecordAlreadyAllocateInvs = true
            });
            pickProc.EnableUnitOfWorkWrap();
            pickProc.SetRelatedData(orderRelatedData);
            pickProc.SetOptions(shippingOrderOptions);

            // One cancellation round runs per order line. A pick with a null ORDER_LINE_ID makes
            // d.Key.Value below throw.
            var dic = picksDir.GroupBy(g => g.Key.ORDER_LINE_ID).ToDictionary(t => t.Key, v => v.ToDictionary(t=>t.Key,v=>v.Value));
            foreach (var d in dic)
            {
                pickProc.SetProcessData(orderRelatedData.OrderId, d.Key.Value, true, true);
                pickProc.SetProcessRelatedData(details: orderRelatedData.GetDetails(), process: orderRelatedData.GetAllProcess());
                pickProc.SetIsAutoCommit(false);
                pickProc.SetPickDetails(d.Value);
                // Picks are cancelled before allocation, because the allocation processor is then
                // given pickProc.Detail, the line state the pick processor holds after this call.
                pickProc.Cancel(d.Value.Keys.ToList());
                allocationProc.SetProcessData(pickProc.Detail, null, true, false, false, true, true, true);
                allocationProc.SetProcessRelatedData(details: orderRelatedData.GetDetails(), process: orderRelatedData.GetAllProcess());
                allocationProc.SetIsAutoCommit(false);
                allocationProc.SetPickDetailDic(d.Value);
                allocationProc.Cancel(d.Value.Keys.ToList());
            }
        }

        /// <summary>
        /// 数据检查
        /// </summary>
        /// <param name="picks"></param>
        private void CheckDataExist(List<shipping_pick_detail> picks)
        {
            // Stops before any checks or changes when the order has no matching picked lines.
            if (picks.IsEmpty())
            {
                throw new BusinessException("没有需要处理的明细数据");
            }
        }

        public InvMoveDTO GenerateMove(string moveTypeSc)
        {
            // The shipping order id is stored as the move's external id.
            return new InvMoveDTO()
            {
                ownerid = orderRelatedData.GetOrder().OWNER_ID,
                externalMoveId = processRequset.OrderIdInfo.ShippingOrderId,
                moveTypeSc = moveTypeSc
            };
        }

        /// <summary>
        /// 获取出库拣货明细
        /// </summary>
        /// <returns></returns>
        private List<shipping_pick_detail> GetPickDetails()
        {
            if (processData == null)
            {
                // The array holds Picked twice, so only lines in Picked status are loaded.
                int[] orderStatus = new int[] { OrderStatus.Picked, OrderStatus.Picked };
                var query = repo.GetQueryableByQuery<shipping_pick_detail>(w => w.SHIPPING_ORDER_ID == processRequset.OrderIdInfo.ShippingOrderId && orderStatus.Contains(w.ORDER_STATUS_SC));
                // 如果并非所有明细的病单上报都是【缺货上报】，拿到的数据需要局部范围
                if (!processRequset.DiseaseTypes.Contains($"{OutReviewDiseaseType.CargoShortage}"))
                {
                    List<string> skuIds = processRequset.OutReviewDiseaseUpInfos.Select(s => s.SkuId).ToList();
                    query = query.Where(w => skuIds.Contains(w.SKU_ID));
                    processData = query.ToList();
                }
                else
                {
                    processData = query.ToList();
                }
            }
            return processData;
        }

        /// <summary>
        /// 处理出库单的详细数据（拣货、分配、订单详情）
        /// </summary>
        public Tuple<Dictionary<shipping_pick_detail, decimal>, Dictionary<OutReviewDiseaseType, Dictionary<shipping_pick_detail, decimal>>> GetProcessData(List<shipping_pick_detail> picks)
        {

            Dictionary<OutReviewDiseaseType, Dictionary<shipping_pick_detail, decimal>> dir = new Dictionary<OutReviewDiseaseType, Dictionary<shipping_pick_detail, decimal>>();

            Dictionary<shipping_pick_detail, decimal> normalMoves = null;
            Dictionary<shipping_pick_detail, decimal> pickMoves = new Dictionary<shipping_pick_detail, decimal>();
            // Breakage is spread over the SKU's pick lines in list order, each line taking as much
            // as it holds. For example, damage 7 over lines picked 5 and 4 gives 5 and 2.
            if (processRequset.DiseaseTypes.Contains($"{OutReviewDiseaseType.Breaking}"))
            {
                pickMoves = new Dictionary<shipping_pick_detail, decimal>();
                foreach (var item in processRequset.OutReviewDiseaseUpInfos)
                {
                    List<shipping_pick_detail> pickSku = picks.Where(w => w.SKU_ID == item.SkuId).ToList();
                    // A null DamageQty throws here.
                    decimal causeQty = item.DamageQty.Value;
                    foreach (shipping_pick_detail soDetail in pickSku)
                    {
                        decimal breakageQty = Math.Min(soDetail.PICKED_QTY.Value, causeQty);
                        causeQty = causeQty - breakageQty;
                        // If one SKU appears twice in the request infos, the same pick line is
                        // added again and Dictionary.Add throws.
                        pickMoves.Add(soDetail, breakageQty);
                        if (causeQty <= 0)
                        {
                            break;
                        }
                    }
                    // Throws when the remaining damage exceeds all picked quantity for that SKU.
                    // For example, damage 10 over lines picked 5 and 4 leaves 1.
                    if (causeQty > 0)
                    {
                        throw new BusinessException("破损量大于拣货量");
                    }
                }
                dir.Add(OutReviewDiseaseType.Breaking, pickMoves);
            }

            if (processRequset.DiseaseTypes.Contains($"{OutReviewDiseaseType.CargoShortage}"))
            {
                normalMoves = new Dictionary<shipping_pick_detail, decimal>();
                Dictionary<shipping_pick_detail, decimal> cargoShortageMoves = new Dictionary<shipping_pick_detail, decimal>();
                foreach (shipping_pick_detail tmpDetail in picks)
                {
                    // Shortage is whatever each line holds beyond its breakage. For example,
                    // picked 5 with 5 broken adds nothing, and picked 4 with 2 broken adds 2.
                    decimal causeQty = tmpDetail.PICKED_QTY.Value;
                    if (pickMoves.ContainsKey(tmpDetail))
                    {
                        causeQty = causeQty - pickMoves[tmpDetail];
                    }
                    if (causeQty != 0)
                    {
                        cargoShortageMoves.Add(tmpDetail, causeQty);
                    }
                }
                // For a shortage the whole picked quantity of every line is cancelled and moved,
                // not only the shortage part.
                normalMoves = picks.ToDictionary(n => n, n => n.PICKED_QTY.Value);
                dir.Add(OutReviewDiseaseType.CargoShortage, cargoShortageMoves);
            }

            // Item1 holds the full pick quantities when CargoShortage was requested and only the
            // broken quantities otherwise. When neither type was requested it is an empty
            // dictionary.
            return new Tuple<Dictionary<shipping_pick_detail, decimal>, Dictionary<OutReviewDiseaseType, Dictionary<shipping_pick_detail, decimal>>>(normalMoves ?? pickMoves, dir);
        }

        private List<shipping_order_detail> GetOrderDetailByMove() 
        {
            // Needs Init(string, ...) to have set movePickDetails first; otherwise this line
            // throws a null reference.
            List<string> skuIds = movePickDetails.Select(s => s.SKU_ID).Distinct().ToList();
            return orderRelatedData.GetDetails(g => skuIds.Contains(g.SKU_ID));
        }

        /// <summary>
        /// The services the members above read (none was assigned anywhere), resolved from the work context; the disease types
        /// that move stock are Breaking and CargoShortage (as Excute describes them).
        /// </summary>
        public DiseaseUpService(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            this.unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.allocationProc = unity.Resolve<AllocationProcessor>();
            this.pickProc = unity.Resolve<PickProcessor>();
            this.moveServiceNew = unity.Resolve<InvMoveServiceNew>();
            // The enum names are kept as strings because the request lists its disease types as
            // strings.
            this.allowDiseaseTypes = new[] { OutReviewDiseaseType.Breaking.ToString(), OutReviewDiseaseType.CargoShortage.ToString() };
        }

        /// <summary>
        /// 设置请求数据: the review's disease-up request that Excute works on.
        /// </summary>
        public void SetProcessData(OutReviewDiseaseUpRequestDTO data)
        {
            // Must be set before Excute, because GetPickDetails and every check read this request.
            processRequset = data;
        }

        private string externalMoveOrderId;

        /// <summary>
        /// 初始化移库联动: the shipping order a confirmed move was made for (the move's EXTERNAL_MOVE_ID) and the move's picked lines.
        /// </summary>
        public void Init(string externalMoveId, List<inv_move_pick_detail> pickDetails)
        {
            externalMoveOrderId = externalMoveId;
            movePickDetails = pickDetails;
        }

        /// <summary>
        /// 自动触发出库单分配拣货: once the move has brought the stock (picked lines given), the shipping order is allocated
        /// (OutboundInfoService.AutoAllocate) and its allocation picked (AutoPick); the first failure is thrown.
        /// </summary>
        public void Pick()
        {
            // Does nothing when no order id or no move pick lines were given.
            if (string.IsNullOrEmpty(externalMoveOrderId) || movePickDetails == null || !movePickDetails.Any())
                return;
            var wh = CommonMethod.GetWh(unity);
            var outboundService = unity.Resolve<OutboundInfoService>();
            // Because of the ?? operator, picking is attempted only when no allocation result is
            // marked "N". Only the first failed result's message is thrown.
            var failed = outboundService.AutoAllocate(externalMoveOrderId, wh, unity).FirstOrDefault(r => r.IS_OK == "N")
                ?? outboundService.AutoPick(externalMoveOrderId, wh).FirstOrDefault(r => r.IS_OK == "N");
            if (failed != null)
            {
                throw new BusinessException(failed.ERROR_MSG);
            }
        }
    }
}
