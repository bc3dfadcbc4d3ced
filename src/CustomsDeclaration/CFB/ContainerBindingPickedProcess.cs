using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.Framework.WebAppkit;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Api;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.CommonUDF;
using SCM.WMS7.Service.Common.PkgExt;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Processor.ShippingOrderPickCancel;
using SCM.WMS7.Service.Processor.ShippingOrderPickConfirm;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query.Basic;

namespace SCM.WMS7.Service.CustomsDeclaration.CFB
{
    public partial class ContainerBindingPickedProcess
    {
        private CrudRepositoryBase repo;
        private IWmsWorkContext unity;
        private IWaveTaskRelatedData wavePickTaskRelatedData;
        private CacheShippingOrderRelatedData shippingRelatedData;
        private UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> unitofWork;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public ContainerBindingPickedProcess(CrudRepositoryBase repo, IWmsWorkContext unity, UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> unitofWork)
        {
            this.repo = repo;
            this.unity = unity;
            this.unitofWork = unitofWork;
            this.wavePickTaskRelatedData = unity.Resolve<IWaveTaskRelatedData>();
        }

        private string taskId;
        private string skuId;
        private string loc;
        private LotAttributeEditDTO lot;
        private string labelId;
        private label label;
        private decimal pickedQty;
        private List<wave_pick_task_detail> taskDetails;
        private List<shipping_pick_detail> picks;
        private wave_pick_task task;
        private Dictionary<shipping_pick_detail, decimal> pickDicData;
        private UDFSettingDTO udfSettingDto;
        
        public void Init(string taskId, string skuId, string loc, LotAttributeEditDTO lot, string labelId, decimal pickedQty)
        {
            this.taskId = taskId;
            this.skuId = skuId;
            this.loc = loc;
            this.lot = lot;
            this.labelId = labelId;
            this.pickedQty = pickedQty;
        }
        
        public void SetParams(UDFSettingDTO udfSettingDto)
        {
            this.udfSettingDto = udfSettingDto;
        }


#if CANNOT_COMPILE // never called (the class is used nowhere); it runs Process below
        /// <summary>
        /// Runs in a fixed order: load the related rows, validate them, then update them.
        /// Validation reads fields that SetRelationData fills, so it must run second.
        /// </summary>
        public void Exceute()
        {
            SetRelationData();
            Validation();
            Process();
        }
#endif

        /// <summary>
        /// The pick lines are looked up by the PICK_IDs of the task details, so SetWavePickTask
        /// must run before SetPickDetail.
        /// </summary>
        private void SetRelationData()
        {
            SetWavePickTask();
            SetLabel();
            SetPickDetail();
        }

        private void Validation()
        {
            CheckLabel();
            CheckLocation();
            CheckTaskExist();
            CheckTaskStatus();
            CheckTaskDetails();
            CheckPickQty();
        }

#if CANNOT_COMPILE // called only by the uncalled Exceute above; UpdatePickDetail is written nowhere in the tree
        /// <summary>
        /// UpdateTaskDetail must run before UpdateTask. UpdateTask counts details by the marker
        /// value that UpdateTaskDetail writes.
        /// </summary>
        private void Process()
        {
            UpdateTaskDetail();
            UpdateTask();
            BingPickDetailLabel();
            UpdatePickDetail();
            UpdateLabel();
        }
#endif

        private void UpdateTaskPickUdf(List<wave_pick_task_detail> taskPicks)
        {
            if (udfSettingDto == null)
            {
                return;
            }
            foreach (var taskPick in taskPicks)
            {
                taskPick.Extend(udfSettingDto, "WAVE_PICK_TASK_DETAIL_");
            }
        }

        /// <summary>
        /// Spreads the scanned quantity over the matched task details in list order. Only details
        /// whose PICK_ID has a loaded open pick line take part. The detail where the remaining
        /// amount fits gets that amount as its PICKED_QTY, and its pick line records it in
        /// pickDicData. Details passed earlier only reduce the remainder. Each visited detail is
        /// marked picked. Example: 5 scanned over details of 3 and 4 gives 3 deducted from the
        /// first, then the second is set to 2.
        /// </summary>
        private void UpdateTaskDetail()
        {
            var sum = pickedQty;
            Dictionary<shipping_pick_detail, decimal> dicPick = new Dictionary<shipping_pick_detail, decimal>();
            foreach (var detail in taskDetails)
            {
                var picked_qty = detail.PICKED_QTY.GetValueOrDefault();
                shipping_pick_detail? pick = picks.FirstOrDefault(a => a.PICK_ID == detail.PICK_ID);
                if (pick != null)
                {
                    if (sum <= picked_qty)
                    {
                        detail.PICKED_QTY = sum;
                        sum = decimal.Zero;
                        // Several task details can share one pick line, so amounts for the same
                        // line are added up rather than added twice.
                        if (!dicPick.ContainsKey(pick))
                        {
                            dicPick.Add(pick, detail.PICKED_QTY.GetValueOrDefault());
                        }
                        else
                        {
                            dicPick[pick] += detail.PICKED_QTY.GetValueOrDefault();
                        }
                    }
                    else
                    {
                        sum -= picked_qty;
                    }
                    detail.WAVE_PICK_TASK_DETAIL_UDF5 = "拣货";
                    // Stops at zero so later details are not marked picked.
                    if (sum == decimal.Zero)
                    {
                        break;
                    }
                }
            }
            pickDicData = dicPick;
        }

        /// <summary>
        /// Builds the allocated-minus-recorded difference for each pick line touched in this run.
        /// Lines with no difference are left out. Example: allocated 10 and recorded 7 gives 3.
        /// </summary>
        private Dictionary<shipping_pick_detail, decimal> GenerateCancelPickData(List<shipping_pick_detail> orderPicks)
        {
            Dictionary<shipping_pick_detail, decimal> cancelPickedData = new Dictionary<shipping_pick_detail, decimal>();
            foreach (var pick in orderPicks)
            {
                shipping_pick_detail? key = pickDicData.Keys.FirstOrDefault(a => a.PICK_ID == pick.PICK_ID);
                if(key!=null)
                {
                    decimal cancelQty = (pick.ALLOCATED_QTY.GetValueOrDefault() - pickDicData[key]);
                    if (cancelQty!= decimal.Zero)
                    {
                        cancelPickedData.Add(pick, cancelQty);
                    }
                }
            }
            return cancelPickedData;
        }

        private void BingPickDetailLabel()
        {
            foreach (var pick in picks)
            {
                pick.TO_LPN_ID = labelId;
            }
        }

        private void UpdateLabel()
        {
            label.LABEL_UDF1 = "拣货";
        }

        /// <summary>
        /// Re-reads every detail of the task and derives the task state from how many carry the
        /// picked marker: none gives open, some gives picking, all gives picked.
        /// </summary>
        private void UpdateTask()
        {
            var taskPicks = repo.GetByQuery<wave_pick_task_detail>(n => n.TASK_ID == taskId);
            var count = taskPicks.Count(a => a.WAVE_PICK_TASK_DETAIL_UDF5 == "拣货");
            if(count==0)
            {
                task.WAVE_PICK_TASK_UDF5 = "开放";
            }
            else if (count>0 && count< taskPicks.Count())
            {
                task.WAVE_PICK_TASK_UDF5 = "拣货中";
            }
            else
            {
                task.WAVE_PICK_TASK_UDF5 = "拣货";
            }
            UpdateTaskPickUdf(taskPicks);
        }

        private void SetWavePickTask()
        {
            var search = BuildSearch();
            wavePickTaskRelatedData.Register(taskId, search);
            task = wavePickTaskRelatedData.GetTask();
            var detail = wavePickTaskRelatedData.GetVDetails();
            var guids = detail.Select(a => a.GUID).Distinct().ToList();
            taskDetails = repo.GetByQuery<wave_pick_task_detail>(a => guids.Contains(a.GUID));
        }
        
        private void SetLabel()
        {
            label = repo.Get<label>(a => a.LABEL_ID == labelId);
        }

        private void SetPickDetail()
        {
            
            var pickIds = taskDetails.Select(a=>a.PICK_ID).Distinct().ToList();
            // Only pick lines with ORDER_STATUS_SC 10 are loaded. Details whose pick line has
            // another status are skipped when quantities are spread.
            picks = repo.GetByQuery<shipping_pick_detail>(a => a.ORDER_STATUS_SC == 10 && pickIds.Contains(a.PICK_ID));

        }

        private QueryModel BuildSearch()
        {
            QueryModel search = new QueryModel();
            // The lot is optional. Without it, the details of any lot at the location match.
            if(lot!=null)
            {
                var lots = CommonMethod.BuildConditionItems(lot);
                search.Items.AddRange(lots.Items);
            }
            search.Items.Add(new ConditionItem { Field = "TASK_ID", Value = taskId });
            search.Items.Add(new ConditionItem { Field = "SKU_ID", Value = skuId });
            search.Items.Add(new ConditionItem { Field = "PICK_LOC", Value = loc });
            // Restricts the lookup to details that do not yet carry the picked marker.
            search.Items.Add(new ConditionItem { Field = "WAVE_PICK_TASK_DETAIL_UDF5", Method = QueryMethod.ISNULL, Value = "拣货" });
            return search;
        }

        private void CheckTaskExist()
        {
            if (task == null)
            {
                throw new BusinessException($"波次拣货任务{taskId}不存在");
            }
        }
        private void CheckTaskStatus()
        {
            // The task-level UDF1 marker blocks any further binding once the whole task is picked.
            if(task.WAVE_PICK_TASK_UDF1=="拣货")
            {
                throw new BusinessException($"波次拣货任务{taskId}已总拣完成");
            }
        }

        private void CheckTaskDetails()
        {
            if (taskDetails == null || !taskDetails.Any())
            {
                throw new BusinessException("未找到开放的波次拣货任务明细");
            }
        }

        /// <summary>
        /// The scanned quantity may not exceed the total PICKED_QTY of the matched open details.
        /// Null quantities are ignored by Sum.
        /// </summary>
        private void CheckPickQty()
        {
            var taskqty = taskDetails.Sum(a => a.PICKED_QTY);
            if (pickedQty > taskqty)
            {
                throw new BusinessException("输入数量不能超过待拣量");
            }
        }

        private void CheckLabel()
        {
            if(label==null)
            {
                throw new BusinessException($"容器{labelId}不存在");
            }

        }

        private void CheckLocation()
        {
            location? location = repo.Get<location>(a => a.LOC == loc);
            if (location == null)
            {
                throw new BusinessException($"货位{loc}不存在");
            }

        }


    }

}
