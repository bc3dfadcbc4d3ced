/*
 * Applies case-pick results, each a quantity for a set of pick IDs, to shipping pick details,
 * their wave pick tasks and one shipping container. Init stores the inputs and loads the eligible
 * pick details and their level-3 pack details into fields that ShippingOrderIds, GetProcessData
 * and Exceute all read, so Init must run first. GetProcessData spreads each case quantity greedily
 * over the loaded details. Exceute then marks the matching pick task details as picked, tags each
 * detail with the container, builds container detail rows split into whole-case and remainder
 * groups from the Data property, and copies UDF settings last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.CustomsDeclaration.CFB;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.CustomsDeclaration.CFB
{
    /// <summary>
    /// 配货更新数据处理
    /// </summary>
    public class DistributionPickGenerateDataProcess : IGenerateShippingPickDetailProcess,IPickAdditionProcess, IDataProcessor<shipping_pick_detail>
    {
        
        private readonly CacheShippingOrderRelatedData relatedData;
        private readonly IWavePickTaskService wavePickTaskService;
        private readonly IWmsWorkContext unity;
        /// <summary>
        /// Each entry carries PICK_IDS and a QTY; both quantity spreads iterate these entries in
        /// list order.
        /// </summary>
        private List<CFBCasePickDTO>  pickInfos;
        private string labelId;
        private string caseId;
        private label label;
        private string skuId;
        private  shipping_container shippingContainer;
        private List<shipping_pick_detail> pickDetails;
        /// <summary>
        /// Only pack level "3" rows are kept; their PACK_QTY decides whole-case versus remainder
        /// handling for container details.
        /// </summary>
        private List<pack_detail> PackDetails;
        private string customerId;
        private string shippingContainerId;
        private CrudRepositoryBase repo;
        private UDFSettingDTO udfSettingDto;

        public DistributionPickGenerateDataProcess(IWmsWorkContext unity,CrudRepositoryBase repo, CacheShippingOrderRelatedData relatedData,IWavePickTaskService wavePickTaskService)
        {
            this.relatedData = relatedData;
            this.unity = unity;
            this.wavePickTaskService = wavePickTaskService;
            this.repo = repo;
        }

        /// <summary>
        /// 订单单据号List
        /// </summary>
        public List<string> ShippingOrderIds => pickDetails.Select(n=>n.SHIPPING_ORDER_ID).Distinct().ToList();

        /// <summary>
        /// 处理数据
        /// </summary>
        public Dictionary<shipping_pick_detail, decimal> Data { get; set; }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="customerId"></param>
        /// <param name="shippingContainerId"></param>
        /// <param name="pickInfos"></param>
        /// <param name="caseId"></param>
        public void Init(string customerId, string shippingContainerId,List<CFBCasePickDTO> pickInfos,  string caseId = null,UDFSettingDTO udfSettingDto=null)
        {
            this.pickInfos = pickInfos;
            this.caseId = caseId;
            this.customerId = customerId;
            this.shippingContainerId = shippingContainerId;
            this.udfSettingDto = udfSettingDto;
            // Loads pick details immediately, so the repository is queried once per Init call.
            SetPickDetails();
        }

        public Dictionary<shipping_pick_detail, decimal> GetProcessData()
        {
            return CalcPickQty();
        }

        private void SetPickDetails()
        {
            var pickIds = pickInfos.SelectMany(a => a.PICK_IDS).ToList();
            // Only details with ALLOCATED_QTY above zero and a TO_LPN_ID or PICK_UDF2 are kept, so
            // a listed pick ID failing these tests gets no quantity later.
            pickDetails=repo.GetByQuery<shipping_pick_detail>(a=>pickIds.Contains(a.PICK_ID) &&(!string.IsNullOrEmpty(a.TO_LPN_ID) || !string.IsNullOrEmpty(a.PICK_UDF2)) && a.ALLOCATED_QTY>0);
            PackDetails = repo.GetByQuery<pack_detail>(a =>
                pickDetails.Select(s => s.PACK_ID).Distinct().ToList().Contains(a.PACK_ID) && a.PACK_LEVEL=="3");
        }

        private Dictionary<shipping_pick_detail, decimal> CalcPickQty()
        {
            var data=new Dictionary<shipping_pick_detail, decimal>();

            foreach (var item in pickInfos)
            {
                // Order follows what the repository returned; earlier details are filled first.
                var detailData = pickDetails.Where(a => item.PICK_IDS.Contains(a.PICK_ID)).ToList();

                var taskQty = item.QTY;
                foreach (var pick in detailData)
                {
                 
                    // Greedy fill, e.g. QTY 10 over details allocated 6 and 8 gives 6 then 4. If
                    // QTY exceeds the total allocated, the excess is dropped. A detail matched by
                    // two entries makes Add throw on the duplicate key.
                    var realAllocatedQty=Math.Min(taskQty ,pick.ALLOCATED_QTY ?? 0);
                    data.Add(pick,realAllocatedQty);
                    taskQty -= realAllocatedQty;
                    // Stops once the case quantity is used up so later details get no entry at
                    // all, not a zero.
                    if (taskQty == 0)
                    {
                        break;
                    }
                }
            }

            return data;
        }

        public void SetSplitPickedIds(Dictionary<string, string> splitPickIds)
        {
        
        }

        /// <summary>
        /// Runs in a fixed order: task pick first, then container binding, then UDF copy.
        /// </summary>
        public void Exceute(List<shipping_pick_detail> data)
        {
            TaskPicked(data);
            PickedBingContainer(data);
            UpdatePickUdf(data);
        }

        private void UpdatePickUdf(List<shipping_pick_detail> data)
        {
            // With no UDF settings passed to Init, pick details keep their current UDF values.
            if (udfSettingDto == null) return;

            foreach (var pickDetail in data)
            {
                // Extends each pick detail from the settings using the "PICK_" prefix.
                SCM.WMS7.DTO.AutoMapper.Extend(pickDetail, udfSettingDto, "PICK_");
            }
        }

        private void PickedBingContainer(List<shipping_pick_detail> data)
        {
            PickedDetailBingContainer(data);
            SetContainerDetails(data);
        }

        private void PickedDetailBingContainer(List<shipping_pick_detail> data)
        {
            foreach (var pickDetail in data)
            {
                var pickUdf1 = new List<string>();
                // PICK_UDF1 holds a comma-separated list of container IDs.
                if (!string.IsNullOrEmpty(pickDetail.PICK_UDF1))
                {
                    pickUdf1.AddRange(pickDetail.PICK_UDF1.Split(",").ToList());
                }
                pickUdf1.Add(shippingContainerId);
                // Distinct keeps the list free of repeats, e.g. "C1,C2" plus C2 stays "C1,C2",
                // while a new ID is appended at the end.
                pickDetail.PICK_UDF1 = string.Join(",", pickUdf1.Distinct().ToList());
            }
           
        }

        private void SetContainerDetails(List<shipping_pick_detail> data)
        {
            var service = unity.Resolve<ShippingContainerService>();
          
            List<shipping_container_detail> containerDetails=new List<shipping_container_detail>();
            // The container service is bound to this container before any details are added to it.
            service.SetData(shippingContainerId);

            var pickWholeCaseDic=new Dictionary<string,decimal>();
            var pickNoWholeCaseCaseDic = new Dictionary<string, decimal>();

            // Iterates the Data property, not the list argument; quantities come from Data while
            // the entities added come from the list.
            foreach (var pick in Data)
            {
                var packDetail=PackDetails.FirstOrDefault(a=>a.PACK_ID==pick.Key.PACK_ID);
                if (packDetail!=null && packDetail != null)
                {
                    if (packDetail.PACK_QTY != null && packDetail.PACK_QTY > 0)
                    {
                        // For quantity 25 and PACK_QTY 12 the remainder 1 goes to the
                        // non-whole-case group with value 1.
                        var value = pick.Value % packDetail.PACK_QTY;
                        if (value > 0)
                        {
                            pickNoWholeCaseCaseDic.Add(pick.Key.PICK_ID, value ?? 0M);
                        }
                        else
                        {
                            // A quantity of exact cases is stored as a case count, e.g. 24 with
                            // PACK_QTY 12 becomes 2.
                            pickWholeCaseDic.Add(pick.Key.PICK_ID, pick.Value / (decimal)packDetail.PACK_QTY);
                        }

                        continue;
                    }
                }

                // Without a level-3 pack or a positive PACK_QTY, the raw quantity is treated as
                // whole-case.
                pickWholeCaseDic.Add(pick.Key.PICK_ID, pick.Value);
            }

            if (pickWholeCaseDic.Any())
            {
                service.SetPickDetails(pickWholeCaseDic);
                // Only list entries whose PICK_ID is in this group are added, so the two groups
                // are added in separate passes.
                var wholeCaseData = data.Where(a => pickWholeCaseDic.Keys.Contains(a.PICK_ID)).ToList();
                service.AddDetails(wholeCaseData);

                // AddedContainerDetails is read right after each AddDetails so rows from each pass
                // are collected.
                containerDetails.AddRange(service.AddedContainerDetails);
            }

            if (pickNoWholeCaseCaseDic.Any())
            {
                service.SetPickDetails(pickNoWholeCaseCaseDic);
                var noWholeCaseData = data.Where(a => pickNoWholeCaseCaseDic.Keys.Contains(a.PICK_ID)).ToList();
                service.AddDetails(noWholeCaseData);
                containerDetails.AddRange(service.AddedContainerDetails);
            }

            if (containerDetails==null || !containerDetails.Any())
            {
                return;
            }

            // Flags each new container row by comparing its SCONTAINER_QTY with the pack size of
            // the pick it came from.
            containerDetails.ForEach(a =>
            {
                // Resolves pack via the row's PICK_ID, then the matching pick detail's PACK_ID.
                var packDetail = PackDetails.FirstOrDefault(g => g.PACK_ID == data.FirstOrDefault(p => p.PICK_ID == a.PICK_ID)?.PACK_ID);
                if (packDetail != null && packDetail != null)
                {
                    if (packDetail.PACK_QTY != null && packDetail.PACK_QTY > 0)
                    {
                        var value = a.SCONTAINER_QTY % packDetail.PACK_QTY;
                        if (value > 0)
                        {
                            // A row that is not a multiple of the pack size is marked mixed and
                            // tagged with the case ID from Init.
                            a.IS_MIX_CONTAINER = "Y";
                            a.MIX_CONTAINER_FLAG = caseId;
                            return;
                        }

                        // Rows with no pack info or no positive PACK_QTY keep their flags
                        // unchanged.
                        a.IS_MIX_CONTAINER = "N";
                    }
                }
            });
        }
        /// <summary>
        /// 拣货任务领用
        /// </summary>
        /// <param name="data"></param>
        private void TaskPicked(List<shipping_pick_detail> data  )
        {
            // Returns at once when no pick task detail is open for these picks.
            var taskPickDatas = GetWavePickTaskDetail(data);
            if (!taskPickDatas.Any())
            {
                return;
            }

            
            var tasks = taskPickDatas.GroupBy(a => a.TASK_ID)
                .ToDictionary(n=>n.Key,n=>n.ToList());
            // Each case quantity is spread once over all task details, then split by task.
            var allPickData = PickByPickQty(taskPickDatas);
            
            foreach (var item in tasks)
            {
                var taskId = item.Key;
                var pickData = allPickData.Where(a => a.Key.TASK_ID == taskId).ToDictionary(a => a.Key, a => a.Value);
                // The shared task service is re-initialised per task before Picked, so calls must
                // stay in this order.
                wavePickTaskService.Init(taskId);
                wavePickTaskService.Picked(pickData);
            }
        }

        /// <summary>
        /// 获取拣货任务
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private List<wave_pick_task_detail> GetWavePickTaskDetail(List<shipping_pick_detail> data)
        {
            var pickIds = data.Select(n => n.PICK_ID).Distinct().ToList();
            return
                repo
                    .GetByQuery<wave_pick_task_detail>(
                        n => pickIds.Contains(n.PICK_ID) && n.PICK_STATUS == 10).OrderBy(a=>a.PICK_ID)
                    .ToList();
        }

        private Dictionary<wave_pick_task_detail,decimal> PickByPickQty(List<wave_pick_task_detail> pickDatas)
        {
            var data=new Dictionary<wave_pick_task_detail, decimal>();

            foreach (var item in pickInfos)
            {
                var detailData = pickDatas.Where(a => item.PICK_IDS.Contains(a.PICK_ID)).ToList();

                var taskQty = item.QTY;
                foreach (var pick in detailData)
                {
                 
                    // Same greedy fill as CalcPickQty but capped by each task detail's PICKED_QTY,
                    // with null counted as zero.
                    var realAllocatedQty=Math.Min(taskQty ,pick.PICKED_QTY ?? 0);
                    data.Add(pick,realAllocatedQty);
                    taskQty -= realAllocatedQty;
                    if (taskQty == 0)
                    {
                        break;
                    }
                }
            }

            return data;
        }
    }
}
