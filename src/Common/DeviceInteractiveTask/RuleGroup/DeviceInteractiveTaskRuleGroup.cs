/*
 * Generates device tasks for one operation. It loads group keys, walks them in batches, fetches
 * the waiting task data for each key, and has the subclass split that data by equipment. All the
 * splits are then grouped by equipment and passed to the rule built for each equipment. Subclasses
 * supply the keys, the per-batch preload, the per-key data and the equipment split, while this
 * class does the batching, rule matching, wave grouping and final dispatch. Equipments must be set
 * before SendTask, and SetOptions and SetCanMergeProcess take effect only when called before it.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using SCM.Contract.Common.Extension;
using SCM.Contract.Configration.IService;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Extend.Device;
using SCM.WMS7.DTO.Other.DeviceInteractiveTask;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.TaskData;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.Repository;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.Rule;
using SCM.WMS7.Service.Common.Processor;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.RuleGroup
{
    public abstract class DeviceInteractiveTaskRuleGroup
    {
        protected Quantum.Framework.IWmsWorkContext unity;
        private CacheOwnerInfo ownerInfo;
        private ISkuPackService skuPackService;
        private IDeviceTaskRuleRelatedData ruleData;
        protected ITaskDataRepository taskRepo;
        protected IDeviceInteractiveTaskRepository deviceTaskRepo;
        protected CrudRepositoryBase repo;
        protected DeviceInteractiveTaskBase deviceInteractiveTask;
        private DeviceInteractiveTaskOptions options;
        private CacheLocationData locationRelatedData;
        private CacheShippingOrderRelatedData shippingRelatedData;
        private IDeviceTaskIsCanMergeProcess canMergeProcess;

        protected DeviceInteractiveTaskRuleGroup(Quantum.Framework.IWmsWorkContext unity,
                                                CacheOwnerInfo ownerInfo,
                                                ISkuPackService skuPackService,
                                                DeviceInteractiveTaskBase deviceInteractiveTask,
                                                CrudRepositoryBase repo,
                                                ITaskDataRepository taskRepo,
                                                IDeviceInteractiveTaskRepository deviceTaskRepo,
                                                IDeviceTaskRuleRelatedData ruleData,
                                                CacheLocationData locationRelatedData)
        {
            this.unity = unity;
            this.ownerInfo = ownerInfo;
            this.skuPackService = skuPackService;
            this.deviceInteractiveTask = deviceInteractiveTask;
            this.repo = repo;
            this.taskRepo = taskRepo;
            this.deviceTaskRepo = deviceTaskRepo;
            this.ruleData = ruleData;
            this.locationRelatedData = locationRelatedData;
            // Resolved from the work context rather than injected. Only GroupByWave uses it.
            this.shippingRelatedData = unity.Resolve<CacheShippingOrderRelatedData>();
        }
        protected abstract List<PushDataGroupEquipment> GroupByEquipment(string locId, List<ITaskData> waitPushData);
        protected abstract List<string> LoadGroupData(string operation);
        /// <summary>
        /// The number of group keys taken per batch in SendTask. Subclasses may override it.
        /// </summary>
        protected virtual int BatchGroupCount
        {
            get { return 100; }
        }
        public virtual List<equipment_management> Equipments { get; set; }
        protected abstract void PreLoadData(string operation, List<string> groupDatas);
        protected abstract List<ITaskData> GetData(string groupData);
        #region 设置 获取设备任务参数
        protected DeviceInteractiveTaskOptions Options
        {
            // Never returns null: when SetOptions was not called, a fresh default options object
            // is returned on each read.
            get { return options ?? new DeviceInteractiveTaskOptions(); }
        }

        public void SendTask(string operation)
        {
            // Without a device task there is nothing to generate, so the call logs and returns.
            if (deviceInteractiveTask == null)
            {
                LogEx.LogInfo("DeviceInteractiveTaskRuleGroup.SendTask没有设备任务");
                return;
            }
            if (Equipments.Count == 0) //没有可用设备
            {
                return;
            }
            // The repository flags are set before any group data is loaded or read.
            SetDeviceTaskSign();
            BatchProcess<string> batchProcess = new BatchProcess<string>(null, BatchGroupCount);//默认100条数据
            List<PushDataEquipment> summaryData = new List<PushDataEquipment>();
            // The batch helper is loaded with every group key from the subclass. PreLoadData sees
            // each batch before its keys are read one by one, so the subclass can fetch shared
            // data once per batch.
            batchProcess.Reset(LoadGroupData(operation));
            while (!batchProcess.IsProcessEnd)
            {
                #region 数据分批，降低数据量太大内存问题
                List<string> groupDatas = batchProcess.GetProcessData();
                PreLoadData(operation, groupDatas);

                //指定库区取待推送数据
                foreach (string groupData in groupDatas)
                {
                    List<ITaskData> data = GetData(groupData);
                    if (data.Count == 0)
                    {
                        continue;
                    }

                    //根据规则指定设备
                    List<PushDataGroupEquipment> waitPush = GroupByEquipment(groupData, data);
                    //待推送数据数据按照设备分类
                    foreach (PushDataGroupEquipment n in waitPush)
                    {
                        // Each equipment split is tagged with the key it came from, so a rule can
                        // see the location of each data set.
                        summaryData.Add(new PushDataEquipment() { Equipment = n.Equipment, DataGroupLoc = new PushDataGroupLoc() { Data = n.Data, Loc = groupData } });
                    }
                }
                #endregion
            }

            //相同设备任务数据，再次按照规则分类处理
            foreach (IGrouping<equipment_management, PushDataEquipment> n in summaryData.GroupBy(g => g.Equipment))
            {
                // MatchRule returns null for a null equipment, so data that the subclass split
                // left without equipment is marked as having no matching equipment.
                DeviceInteractiveTaskRule rule = MatchRule(n.Key);
                if (rule == null)//没有匹配设备规则，指定无匹配设备
                {
                    SetNoMatchRule(n.Select(s => s.DataGroupLoc).SelectMany(s => s.Data).ToList());
                    continue;
                }
                // The rule divides the group's data into keyed batches. Each batch is then sent
                // separately, with the merge check set on the rule before any send.
                Dictionary<string, List<ITaskData>> ruleBatchProcessData = rule.GenerateProcessData(n.Select(s => s.DataGroupLoc).ToList());
                rule.SetCanMergeProcess(canMergeProcess);

                #region 按照规则分类的数据分类推送
                foreach (KeyValuePair<string, List<ITaskData>> y in ruleBatchProcessData)
                {
                    //查询数据的主表数据
                    Dictionary<string, object> masters = GetMasters(y.Value);
                    //库存拣货补货按照波次生成任务
                    if (IsNeedGroupWave(operation))
                    {
                        //根据波次
                        foreach (KeyValuePair<string, List<ITaskData>> xItem in GroupByWave(y.Value))
                        {
                            // Each wave is sent as its own set of data but shares the batch's
                            // header map.
                            rule.SendTask(deviceInteractiveTask, operation, options, masters, xItem.Value);
                        }
                    }
                    else
                    {
                        rule.SendTask(deviceInteractiveTask, operation, options, masters, y.Value);
                    }
                }
                #endregion
            }
        }
        public void SetAdditionalProcess()
        {
        }


        /// <summary>
        /// Reports whether an equipment is present: false only for null.
        /// </summary>
        private bool HasEquipment(equipment_management equipment)
        {
            if (equipment == null)
            {
                return false;
            }
            return true;
        }

        protected class PushDataGroupEquipment
        {
            public List<ITaskData> Data { get; set; }
            public equipment_management Equipment { get; set; }

        }

        /// <summary>
        /// 获取主表数据
        /// 需要时可以重载该方法
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        protected virtual Dictionary<string, object> GetMasters(List<ITaskData> data)
        {
            // Duplicates are removed so each order header is requested once.
            List<string> orderIds = data.Select(n => n.GetOrderId()).Distinct().ToList();
            return taskRepo.GetTaskOrderMap(orderIds);
        }

        #endregion

        #region 拣货任务单生成任务特殊情况处理--库存拣货跟补货按照波次生成任务
        protected Dictionary<string, List<ITaskData>> GroupByWave(List<ITaskData> data)
        {
            // Default result: a single "" key holding all the data. It is returned when the data
            // is empty or no shipping order is found.
            Dictionary<string, List<ITaskData>> waveKeys = new Dictionary<string, List<ITaskData>>() { { "", data } };
            if (!data.Any())
            {
                return waveKeys;
            }

            List<string> orderIds = data.Select(n => n.GetOrderId()).Distinct().ToList();
            // Loads the shipping orders of these ids into the shared cache. Their waves are then
            // read from its Orders list.
            shippingRelatedData.Fill(orderIds, new List<shipping_order>());
            Dictionary<string, string> shippingWaveDic = shippingRelatedData.Orders.ToDictionary(n => n.SHIPPING_ORDER_ID, n => n.WAVE_ID);
            if (shippingWaveDic.Count() == 0)
            {
                return waveKeys;
            }
            // For example, orders A and B in wave W1 and order C with an empty wave give keys "W1"
            // (A and B data) and "" (C data).
            return data.GroupBy(n => string.IsNullOrEmpty(shippingWaveDic[n.GetOrderId()]) ? "" : shippingWaveDic[n.GetOrderId()]).ToDictionary(n => n.Key, n => n.ToList());
        }

        private bool IsNeedGroupWave(string operation)
        {
            // Wave grouping applies only to the PICK module, and only for the operations listed
            // below, matched case-sensitively.
            if (deviceInteractiveTask.Module == Module.PICK)
            {
                return new List<string> { "Stockup", "Allocate", "Pick" }.Contains(operation);
            }
            return false;
        }
        #endregion

        protected virtual DeviceInteractiveTaskRule MatchRule(equipment_management equ)
        {
            if (equ == null)
            {
                return null;
            }

            // Each call builds a new rule through the factory, so each equipment group gets its
            // own rule instance.
            return DeviceInteractiveTaskRuleFactory.CreateRule(ownerInfo, skuPackService, equ, deviceTaskRepo, ruleData, locationRelatedData);
        }

        private void SetNoMatchRule(List<ITaskData> data)
        {
            foreach (ITaskData n in data)
            {
                // Marks each item so it is recorded as having no matching equipment.
                n.SetNoMatchEquipment();
            }
        }

        /// <summary>
        /// 任务生成选项
        /// </summary>
        /// <param name="options"></param>
        public void SetOptions(DeviceInteractiveTaskOptions options)
        {
            this.options = options;
        }

        public void SetCanMergeProcess(IDeviceTaskIsCanMergeProcess canMergeProcess)
        {
            this.canMergeProcess = canMergeProcess;
        }

        private void SetDeviceTaskSign()
        {
            // The two flags are independent. Complete-status filtering is enabled only by
            // IsFilterCompleteStatus, and the generate sign is set only when IsForceGenerate is
            // true.
            if (Options.IsFilterCompleteStatus)
            {
                taskRepo.EnableIsFilterCompleteStatus();
            }

            if (!Options.IsForceGenerate)
            {
                return;
            }
            taskRepo.SetGenerateDeviceTaskSign();
        }
    }
}
