/*
 * Splits a requested case quantity over a store's pick lines, then applies the split to wave pick
 * tasks, pick lines and containers. Init records the customer, the target container, the requests
 * (each a quantity with its list of pick ids) and optional custom-field settings, then calls
 * SetPickDetails before any other step. GetProcessData spreads each request over its matching pick
 * lines in list order, capping each line at its allocated quantity. Exceute first books matching
 * wave pick task lines as picked, one task at a time. It then adds the container id to each pick
 * line's PICK_UDF1 list, calls SetContainerDetails and copies the custom fields onto the lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework.Core.Model.SystemEntities;
using Quantum.FrameWorkCore;
using SCM.WMS7.DTO.CustomsDeclaration.CFB;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.CustomsDeclaration.CFB.Factory;
using SCM.WMS7.Service.CustomsDeclaration.CFB.Strategy.Processor;
using SCM.WMS7.Service.CustomsDeclaration.CFB.Strategy.Processor.PrePickProcess;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.EFEx;
using LoginUser = SCM.WMS7.DTO.LoginUser;
using SCM.WMS7.Service.DTO.SystemEntities;
using SCM.WMS7.DTO.Enum;
using Quantum.Framework;
using Common.WMS7.DTO.InternalTransfer;
using Common.WMS.Service.Model.SystemEntities.v_cfb_all_label_case_pick;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO;

namespace SCM.WMS7.Service.CustomsDeclaration.CFB
{
    public partial class DistributionPickGenerateDataProcess : IGenerateShippingPickDetailProcess, IPickAdditionProcess, IDataProcessor<shipping_pick_detail>
    {
        private CacheShippingOrderRelatedData relatedData;
        private IWavePickTaskService wavePickTaskService;
        private IWmsWorkContext unity;
        /// <summary>
        /// One remaining quantity per request, at the same index as pickInfos. It is shared by
        /// every task group in one TaskPicked call, so quantity booked on one task is not booked
        /// again on the next.
        /// </summary>
        private decimal[] taskRemainQtys;


        #region 背景信息

        List<CFBCasePickDTO> pickInfos;
        string labelId;
        string caseId;
        label label;
        string skuId;

        shipping_container shippingContainer;
        List<shipping_pick_detail> pickDetails;
        private List<pack_detail> PackDetails;
        private string customerId;
        private string shippingContainerId;
        private CrudRepositoryBase repo;
        private UDFSettingDTO udfSettingDto;

        #endregion

        /// <summary>
        /// Distinct shipping order ids across the loaded pick lines.
        /// </summary>
        public List<string> ShippingOrderIds => pickDetails.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();

        public Dictionary<shipping_pick_detail, decimal> Data { get; set ; }

        public DistributionPickGenerateDataProcess(IWmsWorkContext unity, CrudRepositoryBase repo,CacheShippingOrderRelatedData relatedData,IWavePickTaskService wavePickTaskService)
        {

            this.relatedData = relatedData;
            this.unity = unity;
            this.wavePickTaskService = wavePickTaskService;
            this.repo = repo;

        }

        public void Init(string customerId, string shippingContainerId, List<CFBCasePickDTO> pickInfos,string caseId = null,UDFSettingDTO udfSettingDto = null)
        {
            this.pickInfos = pickInfos;
            this.caseId = caseId;
            this.customerId = customerId;
            this.shippingContainerId = shippingContainerId;
            this.udfSettingDto = udfSettingDto;
            SetPickDetails();
          
        }


        public Dictionary<shipping_pick_detail, decimal> GetProcessData()
        {
            return CalcPickQty();
        }

        /// <summary>
        /// 计算需要分货的pick
        /// </summary>
        /// <returns></returns>
        private Dictionary<shipping_pick_detail, decimal> CalcPickQty()
        {
            // Each pick line may belong to only one request, since Dictionary.Add throws on a
            // repeated key.
            var result = new Dictionary<shipping_pick_detail, decimal>();
            foreach (var item in pickInfos)
            {
                var curpicks = pickDetails.Where(a => item.PICK_IDS.Contains(a.PICK_ID)).ToList();

                var remainQty = item.QTY;//初始化剩余需要分拨的量

                foreach (var pick in curpicks)
                {
                    // Example: a request of 10 over lines allocated 6 and 8 yields 6 then 4 and
                    // stops. A null allocation counts as 0 and still gets an entry of 0. Quantity
                    // left over after the last line is simply not assigned.
                    var pickQtyPicked = Math.Min(remainQty, pick.ALLOCATED_QTY ?? 0);
                    result.Add(pick, pickQtyPicked);
                    remainQty = remainQty - pickQtyPicked;

                    if (remainQty == 0m)
                    {
                        break;
                    }
                }
            }

            return result;
        }

        public void SetSplitPickedIds(Dictionary<string, string> splitPickIds)
        {
            // Does nothing; the split pick ids passed in are ignored.
            return;
        }

        public void Exceute(List<shipping_pick_detail> data)
        {
            // Task lines are booked first, then the pick lines get the container binding, then
            // custom fields.
            TaskPicked(data);

            PickedBingContainer(data);

            UpdatePickUdf(data);


        }


        /// <summary>
        /// 更新拣货自定义字段
        /// </summary>
        /// <param name="data"></param>
        private void UpdatePickUdf(List<shipping_pick_detail> data)
        {
            // Without settings the pick lines' custom fields are left as they are.
            if(udfSettingDto == null)
            {
                return;
            }
            foreach (var pick in data)
            {
                pick.Extend(udfSettingDto, "PICK_");
            }
        }


        /// <summary>
        /// 分货明细绑定箱号
        /// </summary>
        /// <param name="data"></param>
        private void PickedBingContainer(List<shipping_pick_detail> data)
        {
            PickedDetailBingContainer(data);
            SetContainerDetails(data);
        }

        /// <summary>
        /// 分货明细绑定箱号
        /// </summary>
        /// <param name="data"></param>
        private void PickedDetailBingContainer(List<shipping_pick_detail> data)
        {
            foreach (var pick in data)
            {
                var containerIds = new List<string>();
                if (!string.IsNullOrEmpty(pick.PICK_UDF1))
                {
                    // PICK_UDF1 holds a comma-separated list of container ids. Example: "C1,C2"
                    // plus container C2 stays "C1,C2", while plus C3 it becomes "C1,C2,C3".
                    containerIds.AddRange(pick.PICK_UDF1.Split(",").ToList());
                }
                containerIds.Add(shippingContainerId);

                pick.PICK_UDF1 = string.Join(",",containerIds.Distinct().ToList());
            }
        }

     
        /// <summary>
        /// 更新拣货任务
        /// </summary>
        /// <param name="data"></param>
        private void TaskPicked(List<shipping_pick_detail> data)
        {
            var wavePickTaskDetails = GetWavePickTaskDetail(data);

            // With no task lines nothing is booked, and the remaining quantities are not reset.
            if (!wavePickTaskDetails.Any())
            {
                return;
            }

            // Each call starts again from the requested quantities, not from anything left by an
            // earlier call.
            taskRemainQtys = pickInfos.Select(n => n.QTY).ToArray();

            // Task lines are grouped by TASK_ID, and each group is booked through the service
            // bound to that task.
            foreach (var taskPickDetails in wavePickTaskDetails.GroupBy(a => a.TASK_ID).ToDictionary(n => n.Key, n => n.ToList()))
            {
                var taskId = taskPickDetails.Key;

                var pickTaskByDetailData = PickByPickQty(taskPickDetails.Value);

                // The service is bound to one task by Init, so Init must precede each Picked call.
                wavePickTaskService.Init(taskId);

                wavePickTaskService.Picked(pickTaskByDetailData);
            }
       }

        /// <summary>
        /// 根据需要拣货的量，获取拣货量对应的拣货task
        /// </summary>
        /// <param name="pickDatas"></param>
        /// <returns></returns>
        private Dictionary<wave_pick_task_detail, decimal> PickByPickQty(List<wave_pick_task_detail> pickDatas)
        {
            var result = new Dictionary<wave_pick_task_detail, decimal>();
            var index = 0;
            foreach (var item in pickInfos)
            {
                var curpicks = pickDatas.Where(a => item.PICK_IDS.Contains(a.PICK_ID)).ToList();

                // The index follows pickInfos order, matching the array built from the same list
                // in TaskPicked.
                var remainQty = taskRemainQtys[index];//剩余需要分拨的量

                foreach (var pick in curpicks)
                {
                    // Example: a request of 10 whose first task's line picked 4 books 4 and keeps
                    // 6. A second task's line picked 9 then books only 6.
                    var pickQtyPicked = Math.Min(remainQty, pick.PICKED_QTY ?? 0);
                    result.Add(pick, pickQtyPicked);
                    remainQty = remainQty - pickQtyPicked;

                    if (remainQty == 0m)
                    {
                        break;
                    }
                }

                // The leftover is written back so the next task group continues from it.
                taskRemainQtys[index++] = remainQty;
            }

            return result;
        }
    }
}
