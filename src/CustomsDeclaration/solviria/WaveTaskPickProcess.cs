using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.UpdateGenerator;
using Quantum.FrameWorkCore.EFEx.WithPagerQueryable;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Core.Utils;
using Quantum.FrameWorkCore.Model;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Sku.Model;
using Quantum.FrameWorkCore.Cache.RedisEx;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.CommonSource;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound.Inv;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Dispatcher;
using SCM.WMS7.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.RoleManage.DTO;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria
{
    public partial class WaveTaskPickProcess
    {

        private IWmsWorkContext _unity;
        private CrudRepositoryBase _repo;
        private CacheOwnerInfo _ownerInfo;

        /// <summary>
        /// 当前拣货任务数据
        /// </summary>
        private Dictionary<wave_pick_task_detail, decimal> wavePickTaskDetails;

        StockupParamDTO pickData;
        String taskId;
        List<string> shippingOrderIds;

        List<shipping_preallocate_detail> nowPickPreDatas;
        List<v_shipping_detail_list> nowPickOrderDetails;
        decimal pickQty;

        UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        CacheShippingOrderRelatedData orderRelatedData;
        List<shipping_pick_detail> nowPickDatas;
        List<vinventory> nowInvDats;
        private IWavePickTaskService wavePickTaskService;
        private List<shipping_preallocate_detail> preNewSplitDatas;

        public WaveTaskPickProcess(IWmsWorkContext unity)
        {
            _unity = unity;
            unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            wavePickTaskService = unity.Resolve<IWavePickTaskService>();
        }

        /// <summary>
        /// 初始化Pick，依据拣货任务和打包箱明细进行
        /// </summary>
        public void Init(string taskId, StockupParamDTO pickData)
        {
            this.taskId = taskId;
            this.pickData = pickData;
            pickQty = pickData.PICKED_QTY ?? 0;
        }

#if CANNOT_COMPILE // called only by Picked (left out); GetInvDatas (which stock the task may pick) is written nowhere in the tree
        private void SetPickDatas()
        {
            var completedStatus = new decimal?[] { (Decimal)OrderStatus.Picked, (Decimal)CommonStatus.Cancelled };
            // Lines already picked or cancelled are left out, as are other SKUs.
            var pickTaskQ = _repo.GetQueryableByQuery<wave_pick_task_detail>(n => n.TASK_ID == taskId && !completedStatus.Contains(n.PICK_STATUS) && n.SKU_ID == pickData.SKU_ID);
            if (!string.IsNullOrEmpty(pickData?.CUSTOMER_ID))
            {
                pickTaskQ = pickTaskQ.Where(n => n.CUSTOMER_ID == pickData.CUSTOMER_ID);
            }
            //根据拣货数量拣货获取拣货任务明细
            wavePickTaskDetails = PickByPickQty(pickTaskQ.ToList());
            // Runs after PickByPickQty, which spends pickQty down. Any quantity still left means
            // the request exceeds the open task lines, so it is rejected.
            CheckPickQty();
            //获取拣货任务对应的拣货明细
            shippingOrderIds = wavePickTaskDetails.Keys.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            //获取拣货任务对应的订单明细
            var preIds = wavePickTaskDetails.Keys.Where(n => !string.IsNullOrWhiteSpace(n.PREALLOCATE_ID)).Select(n => n.PREALLOCATE_ID).Distinct().ToArray();

            // PrePickByPickQty reads wavePickTaskDetails, so it must run after PickByPickQty has
            // filled it.
            nowPickPreDatas = PrePickByPickQty(_repo.GetByQueryAsync<shipping_preallocate_detail>(n => preIds.Contains(n.PREALLOCATE_ID), true, false).Result);

            var skuIds = wavePickTaskDetails.Keys.Select(s => s.SKU_ID).Distinct().ToList();
            _ownerInfo.AddSkuRules(wavePickTaskDetails.Keys.First().OWNER_ID, skuIds.ToArray());

            nowPickOrderDetails = new List<v_shipping_detail_list>();
            foreach (var item in nowPickPreDatas.GroupBy(g => g.SHIPPING_ORDER_ID))
            {
                //获取订单与预分配的物理关系
                var lineIds = item.Select(s => s.ORDER_LINE_ID).Distinct().ToList();
                //获取当前拣货的订单
                nowPickOrderDetails.AddRange(_repo.GetByQueryAsync<v_shipping_detail_list>(n => n.SHIPPING_ORDER_ID == item.Key && lineIds.Contains(n.LINE_ID), true, true).Result);
            }
            // Needs nowPickPreDatas from the step above, because the order checks are grouped by
            // its order and line pairs.
            nowPickOrderDetails = OrderDetailPickByPickQty(nowPickOrderDetails);

            nowInvDats = GetInvDatas(skuIds);
            CheckInvDatas();
        }
#endif

        private void CheckInvDatas()
        {
            if (nowInvDats is null || nowInvDats.Any() is false)
            {
                throw new BusinessException(taskId + "没有可拣货库存，请刷新");
            }
        }
        private void CheckPickQty()
        {

            if (pickQty > 0)
            {
                throw new BusinessException(taskId + "拣货数量大于拣货任务数量");
            }
        }
        /// <summary>
        /// 根据拣货数量确定拣货任务
        /// </summary>
        /// <param name="pickDatas"></param>
        /// <returns></returns>
        private Dictionary<wave_pick_task_detail, decimal> PickByPickQty(List<wave_pick_task_detail> pickDatas)
        {
            Dictionary<wave_pick_task_detail, decimal> wavePickTaskDetails = new Dictionary<wave_pick_task_detail, decimal>();
            foreach (var pickData in pickDatas)
            {
                // The subtraction below lowers the pickQty field itself. CheckPickQty relies on
                // that remainder.
                if (pickQty >= pickData.PICKED_QTY)
                {
                    pickQty -= pickData.PICKED_QTY.Value;
                    wavePickTaskDetails.Add(pickData, pickData.PICKED_QTY.Value);
                }
                else
                {
                    wavePickTaskDetails.Add(pickData, pickQty);
                    pickQty = 0;
                }
                if (pickQty == 0)
                {
                    break;
                }
            }
            return wavePickTaskDetails;
        }

        /// <summary>
        /// 根据拣货数量确定预分配成
        /// </summary>
        private List<shipping_preallocate_detail> PrePickByPickQty(List<shipping_preallocate_detail> preDatas)
        {
            List<shipping_preallocate_detail> nowPickPreDatas = new List<shipping_preallocate_detail>();
            preNewSplitDatas = new List<shipping_preallocate_detail>();
            // 自动拆分拣货任务
            Dictionary<string, decimal> prePickQty = wavePickTaskDetails.Keys.Where(n => !string.IsNullOrWhiteSpace(n.PREALLOCATE_ID)).GroupBy(g => g.PREALLOCATE_ID).ToDictionary(k => k.Key, v => v.Sum(s => wavePickTaskDetails[s]));
            foreach (var item in prePickQty)
            {
                shipping_preallocate_detail pre = preDatas.First(f => f.PREALLOCATE_ID == item.Key);
                // 拣货任务数量大于预分配时则报错
                if (item.Value > pre.PREALLOCATED_QTY)
                {
                    throw new BusinessException("拣货任务数量大于预分配数量");
                }
                else if (item.Value < pre.PREALLOCATED_QTY)
                {
                    // 拆分预分配 把拆分的预分配设置为未打包
                    var cloneModel = pre.QtCopy();
                    pre.PREALLOCATED_QTY = item.Value;
                    // For example, a preallocation of 10 picked for 6 keeps 6 here. The clone gets
                    // 4 and a new number.
                    cloneModel.PREALLOCATED_QTY = cloneModel.PREALLOCATED_QTY - item.Value;
                    cloneModel.PREALLOCATE_ID = NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_PREALLOCATE_DETAIL", CommonMethod.GetWh(_unity));
                    CommonMethod.AutoFillModelData(cloneModel, _unity, true, true, null);
                    unitOfWorkWrap.Insert(cloneModel);
                    preNewSplitDatas.Add(cloneModel);
                }
                // Only the picked part is closed. The split-off clone keeps the status copied from
                // pre.
                pre.PREALLOCATED_STATUS_SC = CommonStatus.Closed;
                nowPickPreDatas.Add(pre);
            }

            return nowPickPreDatas;
        }

        /// <summary>
        /// 根据拣货数量确定订单明细
        /// </summary>
        /// <param name="orderDetails"></param>
        /// <returns></returns>
        private List<v_shipping_detail_list> OrderDetailPickByPickQty(List<v_shipping_detail_list> orderDetails)
        {
            List<v_shipping_detail_list> pickOrderDetails = new List<v_shipping_detail_list>();

            Dictionary<ds<string, decimal?>, decimal?> preHead = nowPickPreDatas.GroupBy(g => new ds<string, decimal?>(g.SHIPPING_ORDER_ID, g.ORDER_LINE_ID)).ToDictionary(k => k.Key, v => v.Sum(s => s.PREALLOCATED_QTY));
            foreach (var item in preHead)
            {
                v_shipping_detail_list orderDetail = orderDetails.First(f => f.SHIPPING_ORDER_ID == item.Key.SHIPPING_ORDER_ID && f.LINE_ID == item.Key.ORDER_LINE_ID);
                // Remaining order quantity is the order quantity less allocated, picked and
                // shipped. The picked preallocation total for an order line may not exceed it.
                var remainQty = CommonMethod.GetDecReduce(orderDetail.ORDER_QTY, orderDetail.ALLOCATED_QTY, orderDetail.PICKED_QTY, orderDetail.SHIPPED_QTY);
                // 拣货任务数量大于订单可分配数量时则报错
                if (item.Value > remainQty)
                {
                    throw new BusinessException("拣货任务数量大于订单可分配数量");
                }

                pickOrderDetails.Add(orderDetail);
            }
            return pickOrderDetails;
        }

        private void CheckHasValidVDetails()
        {
            if (nowPickDatas is null || nowPickDatas.Any() is false)
            {
                throw new BusinessException(string.Format(C.R("Outbound_001239"), C.R("TASK_ID"), taskId));
            }
        }

#if CANNOT_COMPILE // called only by the uncalled SolviriaService.TaskPickNew; CheckParam is written nowhere, and it runs SetPickDatas/GenerateDetails, left out below
        /// <summary>
        /// 拣货处理
        /// </summary>
        public void Picked()
        {
            CheckParam();
            SetPickDatas();
            GenerateDetails();
            CheckHasValidVDetails();
            WavePickTaskPick();
            UpdatePreDatas();
        }
#endif

        public List<shipping_pick_detail> PickDatas
        {
            get
            {
                return nowPickDatas;
            }
        }
        private QueryModel preGetQueryModel(shipping_preallocate_detail preData)
        {
            QueryModel query = new QueryModel();
            if (!string.IsNullOrEmpty(preData.SPDL_UDF4))
            {
                query.Items.Add(new ConditionItem() { Field = "LOT_ATTR04", Method = QueryMethod.Equal, Value = preData.SPDL_UDF4 });
            }
            if (!string.IsNullOrEmpty(preData.SPDL_UDF3))
            {
                query.Items.Add(new ConditionItem() { Field = "LOT_ATTR03", Method = QueryMethod.Equal, Value = preData.SPDL_UDF3 });
            }
            // Production date is matched only when SPDL_UDF5 is "Y". The date is then read from
            // SPDL_UDF2.
            if (!string.IsNullOrEmpty(preData.SPDL_UDF5) && preData.SPDL_UDF5 == "Y")
            {
                query.Items.Add(new ConditionItem() { Field = "PRODUCE_DATE", Method = QueryMethod.Equal, Value = Convert.ToDateTime(preData.SPDL_UDF2) });
            }
            return query;
        }
#if CANNOT_COMPILE // called only by Picked (left out); the GenerateDetails(detail, invs, qty, udf) form that makes the picks is written nowhere in the tree
        /// <summary>
        /// 生成明细数据逻辑
        /// </summary>
        public void GenerateDetails()
        {
            nowPickDatas = new List<shipping_pick_detail>();
            foreach (shipping_preallocate_detail preData in nowPickPreDatas)
            {
                decimal? preAllocateQty = preData.PREALLOCATED_QTY;

                // Pick details are produced in rounds against inventory filtered by the
                // preallocation's lot attributes, until their ALLOCATED_QTY covers the
                // preallocated quantity.
                while (preAllocateQty > 0)
                {
                    orderRelatedData.Register(preData.SHIPPING_ORDER_ID);
                    shipping_order_detail detail = orderRelatedData.GetDetail(preData.ORDER_LINE_ID.Value);
                    QueryModel query = preGetQueryModel(preData);
                    var details = GenerateDetails(detail, nowInvDats.AsQueryable().Where(query).ToList(), preAllocateQty.Value, pickData.UDF_DATA);
                    preAllocateQty = preAllocateQty - details.Sum(s => s.ALLOCATED_QTY);
                    nowPickDatas.AddRange(details);
                }
            }

            if (nowPickDatas.Any())
            {
                var pickIds = GeneratIds(nowPickDatas.Count);
                // Numbers are reserved in one call and handed out in list order, one per pick
                // detail.
                nowPickDatas.ForEach(f =>
                {
                    f.PICK_ID = pickIds.First();
                    pickIds.RemoveAt(0);
                });
            }
        }
#endif

        private List<string> GeneratIds(int count)
        {
            return NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_PICK_DETAIL", count, _unity);
        }

        private void WavePickTaskPick()
        {
            // Commit is blocked before the wave task service runs, so its changes and the inserts
            // above stay in this unit of work.
            unitOfWorkWrap.ProhibitCommit();
            wavePickTaskService.Init(taskId);
            // Split-off preallocations are handed over before Picked, so the service can take them
            // into account.
            wavePickTaskService.SetPreData(preNewSplitDatas);
            wavePickTaskService.Picked(wavePickTaskDetails);
        }

        /// <summary>
        /// Gives the picked production date to the picked preallocations. Other open preallocations
        /// of the same SKU that carry that date take over the picked preallocations' SPDL_UDF1 and
        /// SPDL_UDF2 in exchange, up to the same quantity.
        /// </summary>
        private void UpdatePreDatas()
        {
            ISkuPreAllocateInv preAllocateInv = _unity.Resolve<ISkuPreAllocateInv>();
            // First() requires at least one task line, which SetPickDatas has already checked
            // through its inventory and quantity steps.
            preAllocateInv.Init(null, wavePickTaskDetails.Keys.First().OWNER_ID, wavePickTaskDetails.Keys.Select(s => s.SKU_ID).ToList());

            var preIds = nowPickPreDatas.Select(n => n.PREALLOCATE_ID).ToList();
            List<string> skuIds = nowPickPreDatas.Select(s => s.SKU_ID).Distinct().ToList();
            Dictionary<shipping_preallocate_detail, shipping_preallocate_detail> tempCachePreDatas = new Dictionary<shipping_preallocate_detail, shipping_preallocate_detail>();
            
            foreach (var item in skuIds)
            {
                //获取该物料本次拣货的预分配
                var datas = nowPickPreDatas.Where(w => w.SKU_ID == item).ToList();
                //获取该物料不在本次拣货中且生产日期与拣货生产日期相同的预分配
                var preAllocateDatas = preAllocateInv.GetSkuDetails(item).Where(w => !preIds.Contains(w.PREALLOCATE_ID) && w.SPDL_UDF2 == ((LotAttributeEditDTO)pickData).PRODUCE_DATE.Value.ToString("yyyy-MM-dd")).ToList();

                foreach (var preData in datas)
                {
                    // 效期 
                    var cachePreAllocateDatas = new List<shipping_preallocate_detail>(preAllocateDatas);
                    if (!string.IsNullOrWhiteSpace(preData.SPDL_UDF4))
                    {
                        cachePreAllocateDatas = cachePreAllocateDatas.Where(w => w.SPDL_UDF4 == preData.SPDL_UDF4).ToList();
                    }
                    if (!string.IsNullOrWhiteSpace(preData.SPDL_UDF3))
                    {
                        cachePreAllocateDatas = cachePreAllocateDatas.Where(w => w.SPDL_UDF3 == preData.SPDL_UDF3).ToList();
                    }
                    if (!string.IsNullOrWhiteSpace(preData.SPDL_UDF5) && preData.SPDL_UDF5 == "Y")
                    {
                        cachePreAllocateDatas = cachePreAllocateDatas.Where(w => w.SPDL_UDF2 == preData.SPDL_UDF2).ToList();
                    }
                    var shareQty = preData.PREALLOCATED_QTY;
                    foreach (var tempPreData in cachePreAllocateDatas)
                    {
                        // Each candidate is used at most once across all picked records, because
                        // the dictionary key marks it as taken.
                        if (tempCachePreDatas.ContainsKey(tempPreData) is false)
                        {
                           
                            // For example, a share of 6 against candidates of 4 and 5 takes the 4
                            // whole. It then splits the 5 into 2 taken and 3 left in a new record.
                            if (shareQty >= tempPreData.PREALLOCATED_QTY)
                            {
                                shareQty -= tempPreData.PREALLOCATED_QTY;
                                tempCachePreDatas.Add(tempPreData, new shipping_preallocate_detail() { SPDL_UDF1 = preData.SPDL_UDF1, SPDL_UDF2 = preData.SPDL_UDF2 });
                            }
                            else
                            {
                                // 拆分预分配 把拆分的预分配设置为未打包
                                var cloneModel = tempPreData.QtCopy();
                                tempPreData.PREALLOCATED_QTY = shareQty;
                                cloneModel.PREALLOCATED_QTY = cloneModel.PREALLOCATED_QTY - shareQty;
                                cloneModel.PREALLOCATE_ID = NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_PREALLOCATE_DETAIL", CommonMethod.GetWh(_unity));
                                CommonMethod.AutoFillModelData(cloneModel, _unity, true, true, null);
                                unitOfWorkWrap.Insert(cloneModel);
                                // The remainder is appended to the candidate list, so a later
                                // picked record of the same SKU can still use it.
                                preAllocateDatas.Add(cloneModel);
                                tempCachePreDatas.Add(tempPreData, new shipping_preallocate_detail() { SPDL_UDF1 = preData.SPDL_UDF1, SPDL_UDF2 = preData.SPDL_UDF2 });
                            }
                            // 如果克隆到的效期数据满足拣货数量，则处理下一条
                            if (shareQty <= 0)
                            {
                                break;
                            }
                        }
                    }
                    // The date is overwritten only after matching, because the filter above
                    // compared the old SPDL_UDF2.
                    preData.SPDL_UDF2 = ((LotAttributeEditDTO)pickData).PRODUCE_DATE.Value.ToString("yyyy-MM-dd");
                    if (shareQty <= 0)
                    {
                        continue;
                    }
                }
            }
            // Values are written at the end, so the filters during the loop still see each
            // candidate's original SPDL_UDF2.
            tempCachePreDatas.Keys.ForEach(n => { n.SPDL_UDF1 = tempCachePreDatas[n].SPDL_UDF1; n.SPDL_UDF2 = tempCachePreDatas[n].SPDL_UDF2; });
        }
    }
}
