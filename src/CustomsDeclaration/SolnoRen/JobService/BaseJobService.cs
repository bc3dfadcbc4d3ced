/*
 * Runs one job with a typed request: a caller first passes a loose object to SetRequest, which
 * turns it into TParam, then calls Execute, which checks the request's required properties, runs
 * the subclass's Handle with commits held back, commits once, and queues a message task.
 * Validation reads the request, so SetRequest must come before Execute. The other members are
 * helpers for Handle. They turn BuildSearch's key/value pairs into dynamic query conditions, parse
 * "key=value" UDF strings, read today's pick details for given LPNs, and send pick device tasks
 * through a device-interaction service picked by module name.
 */
using Newtonsoft.Json;
using Quantum;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common.Util;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.CustomsDeclaration.SolnoRen.CommonService;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.WebWorkContext;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen.JobService
{
    public abstract partial class BaseJobService<TParam>
    {
        /// <summary>
        /// 请求参数
        /// </summary>
        protected TParam request;

        /// <summary>
        /// 工作单元管理器
        /// </summary>
        protected UnitOfWorkWrap<scmwmsContext> unitOfWorkWarp;

        /// <summary>
        /// 数据库上下文
        /// </summary>
        protected scmwmsContext dbContext;

        /// <summary>
        /// 仓储
        /// </summary>
        protected CrudRepository repository;

        protected LpnDeviceTaskService lpnDeviceTaskService;

        /// <summary>
        /// Each dependency comes from the work context. dbContext is the DataContext of the
        /// resolved unit of work, not a separate resolve.
        /// </summary>
        protected BaseJobService(IWmsWorkContext unityContainer)
        {
            this.unityContainer = unityContainer;
            this.unitOfWorkWarp = unityContainer.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            this.dbContext = this.unitOfWorkWarp.UnitOfWork.DataContext;
            this.repository = unityContainer.Resolve<CrudRepository>();
            this.lpnDeviceTaskService = unityContainer.Resolve<LpnDeviceTaskService>();
        }

        /// <summary>
        /// 设置请求参数
        /// </summary>
        /// <param name="param"></param>
        public void SetRequest(object param)
        {
            // A JSON round trip lets any object whose property names match TParam, such as an
            // anonymous object or another DTO, become the request. A null param yields a null
            // request, which ValidateParameter then dereferences, so a non-null value is required.
            var jsonObj = JsonConvert.SerializeObject(param);
            var tObj = JsonConvert.DeserializeObject(jsonObj, typeof(TParam));
            this.request = (TParam)tObj;
        }

        /// <summary>
        /// 执行
        /// </summary>
        public virtual void Execute()
        {
            LogEx.LogInfo("开始执行" + this.GetType().Name + "服务");

            //验证参数
            this.ValidateParameter();

            //禁止提交事务，共用一个上下文
            this.unitOfWorkWarp.ProhibitCommit();

            //核心业务逻辑处理
            this.Handle();

            //打开上下文事务自动提交
            this.unitOfWorkWarp.ResetCommit();
            // ResetCommit must come first so that this Commit is not held back by the earlier
            // ProhibitCommit.
            this.unitOfWorkWarp.Commit();

            //异步发送消息，不影响
            this.SendMessage();
        }

        /// <summary>
        /// 验证参数
        /// </summary>
        protected virtual void ValidateParameter()
        {
            // Every failing property is logged before the single exception, so one run reports all
            // missing fields. A value fails only when it is null or its ToString is empty. A
            // whitespace string passes, and so does a value type such as an int 0, whose text is
            // "0". The log uses the Description attribute text when present, else the property
            // name.
            bool findIllegal = false;
            this.request.GetType().GetProperties().Where(p => p.GetCustomAttributes<RequiredAttribute>().Any()).ToList().ForEach(p =>
               {
                   var value = p.GetValue(this.request);
                   if (value == null || string.IsNullOrEmpty(value.ToString()))
                   {
                       findIllegal = true;
                       var propertyOrDescription = p.Name;
                       var desAttr = p.GetCustomAttribute<DescriptionAttribute>();
                       if (desAttr != null)
                       {
                           propertyOrDescription = desAttr.Description;
                       }
                       AddErrorLog($"{propertyOrDescription}为空此次不执行!");
                   }

               });

            if (findIllegal == true)
            {
                throw new BusinessException("验证参数信息失败");
            }
        }

        /// <summary>
        /// 处理逻辑
        /// </summary>
        protected abstract void Handle();

        /// <summary>
        /// Ioc注入
        /// </summary>
        protected IWmsWorkContext unityContainer { get; set; }

        /// <summary>
        /// 将逗号隔开的字符串格式化集合
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        protected List<string> SplitStringToList(string str)
        {
            // Null, empty or whitespace input gives an empty list. Entries are not trimmed, so
            // "A,,B" gives ["A","B"] but "A, B" gives ["A"," B"].
            if (string.IsNullOrWhiteSpace(str))
            {
                return new List<string>();
            }

            return str.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        /// <summary>
        /// 添加日志
        /// </summary>
        /// <param name="message">日志</param>
        protected void AddLog(string message)
        {
            LogEx.LogInfo(message);
        }


        /// <summary>
        /// 添加日志
        /// </summary>
        /// <param name="message">日志</param>
        protected void AddErrorLog(string message)
        {
            LogEx.LogError(message);
        }

        /// <summary>
        /// 添加日志
        /// </summary>
        /// <param name="obj">模型</param>
        protected virtual void AddJsonLog(object obj)
        {
            // A list is wrapped in a GroupItem before serialization. Any other object is
            // serialized as it is.
            object showObj = null;
            if (obj is System.Collections.IList)
            {
                showObj = new GroupItem<object>(obj);
            }
            else
            {
                showObj = obj;
            }
            AddLog(JsonConvert.SerializeObject(showObj));
        }


        /// <summary>
        /// 构建查询条件 key为查询的实体字段名字（可以用".NET反射获取字段名字"）
        /// </summary>
        /// <returns></returns>
        protected virtual Dictionary<string, Object> BuildSearch()
        {
            // The default empty dictionary makes BuildSearchParameters add no conditions unless a
            // subclass overrides this.
            Dictionary<string, object> queries = new Dictionary<string, object>();
            return queries;
        }

        /// <summary>
        /// 构建动态查询条件
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="pageIndex"></param>
        /// <param name="pageSize"></param>
        /// <param name="sortField"></param>
        /// <returns></returns>
        protected SearchParameters BuildSearchParameters<T>(int pageIndex = 1, int pageSize = 9999, string sortField = "") where T : class
        {
            // The defaults give page 1 with up to 9999 rows. The sort field is set only when one
            // is given.
            SearchParameters queryOrder = new SearchParameters();
            queryOrder.PageInfo.PageSize = pageSize;
            queryOrder.PageInfo.CurrentPage = pageIndex;
            if (!string.IsNullOrEmpty(sortField))
            {
                queryOrder.PageInfo.SortField = sortField;
            }

            foreach (var x in BuildSearch())
            {
                // An entry is skipped silently when its key is not a property of T, or when its
                // value is null or has empty text. Properties that are neither string nor
                // decimal/decimal? also add no condition.
                var properinfo = ReflectionTool.GetPropertyInfoFromCache(typeof(T), x.Key);
                if (properinfo != null && x.Value != null && !string.IsNullOrEmpty(x.Value.ToString()))
                {
                    //字符串
                    if (properinfo.PropertyType == typeof(string))
                    {
                        // Comma-separated text becomes an InValues list. For example,
                        // {"SKU":"A,B"} on a string SKU matches rows whose SKU is A or B.
                        queryOrder.QueryModel.Items.Add(new ConditionItem() { Field = x.Key, Method = QueryMethod.InValues, Value = x.Value.ToString().Split(",", StringSplitOptions.RemoveEmptyEntries) });
                    }
                    //数字类型
                    if (properinfo.PropertyType == typeof(decimal) || properinfo.PropertyType == typeof(decimal?))
                    {
                        // For decimal properties each comma piece goes through
                        // ConvertString2Decimal, so "1,2.5" becomes the values 1 and 2.5.
                        queryOrder.QueryModel.Items.Add(new ConditionItem() { Field = x.Key, Method = QueryMethod.InValues, Value = x.Value.ToString().Split(",", StringSplitOptions.RemoveEmptyEntries).Select(s => CommonMethod.ConvertString2Decimal(s)).ToArray() });
                    }
                }

            }

            LogEx.LogInfo("查询条件:" + JsonEx.JsonConvert.JsonSerializer(queryOrder, false));

            return queryOrder;
        }

        /// <summary>
        /// 获取托盘
        /// </summary>
        /// <param name="Locs"></param>
        /// <param name="isNoTracking"></param>
        /// <returns></returns>
        protected List<container> GetContainers(List<string> Locs, bool isNoTracking = true)
        {
            // Matches pallets on CONTAINER_UDF1 against the given values, reading by default
            // without change tracking.
            return this.repository.GetByQuery<SCM.WMS7.Model.Models.container>(x => Locs.Contains(x.CONTAINER_UDF1), isNoTracking: isNoTracking);
        }


        /// <summary>
        /// 预处理UDF
        /// </summary>
        /// <param name="udfInfo"></param>
        /// <returns></returns>
        public UDFSettingDTO ProcessUdf(string udfInfo)
        {
            // A null or empty input returns a DTO that was only constructed.
            UDFSettingDTO UDFSettingDTO = new UDFSettingDTO();
            if (!string.IsNullOrEmpty(udfInfo))
            {
                var kvListUdf = udfInfo.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
                kvListUdf.ForEach(itemudf =>
                {
                    // Only pieces that split into exactly two non-empty parts are used. "A=" and
                    // "A=b=c" are skipped.
                    var kv = itemudf.Split("=", StringSplitOptions.RemoveEmptyEntries).ToList();
                    if (kv.Count == 2)
                    {
                        // The key is trimmed and upper-cased before the property lookup, so " udf1
                        // = x " looks up "UDF1" and stores "x". Keys with no matching property are
                        // ignored.
                        var propterUdf = ReflectionTool.GetPropertyInfoFromCache(typeof(UDFSettingDTO), kv[0].ToUpper().Trim());
                        if (propterUdf != null)
                        {
                            propterUdf.SetValue(UDFSettingDTO, kv[1].Trim());
                        }
                    }
                });
            }
            return UDFSettingDTO;
        }

        /// <summary>
        /// 获取PICK明细
        /// </summary>
        /// <param name="ContairIds"></param>
        /// <returns></returns>
        protected List<shipping_pick_detail> GetPickDetails(List<string> ContairIds)
        {
            // The window is from local midnight today up to, but not including, midnight tomorrow.
            // Pick details created on earlier days are never returned, and at most 9999 rows come
            // back.
            DateTime BeginTime = DateTime.Now.Date;

            SearchParameters queryShippingPickOrder = CommonMethod.BuildSearchParameters(9999,
                new ConditionItem() { Field = "TO_LPN_ID", Method = QueryMethod.InValues, Value = ContairIds.ToArray() },
                new ConditionItem() { Field = "CREATED_DATE", Method = QueryMethod.GreaterThanOrEqual, Value = BeginTime },
                new ConditionItem() { Field = "CREATED_DATE", Method = QueryMethod.LessThan, Value = BeginTime.AddDays(1) });

            return this.repository.GetByPage<SCM.WMS7.Model.Models.shipping_pick_detail>(queryShippingPickOrder, "", true).ToList();
        }

        /// <summary>
        /// The device task of the module (resolved by the module's name, as LpnReturnLocBase does),
        /// registered for the request's operation and options and bound to the equipment whose code or
        /// type is equipmentKey (at the location when several), else to the location's equipment.
        /// </summary>
        protected DeviceInteractiveTaskBase GetDeviceInteractiveTask(SCM.WMS7.DTO.Enum.Module module, DeviceInteractiveTaskRequestDTO extension, string equipmentKey, string loc)
        {
            // Task info is registered before the equipment is bound, and both are set on the
            // resolved instance before it is returned.
            var deviceInteractiveTask = unityContainer.Resolve<DeviceInteractiveTaskBase>(module.ToString());
            deviceInteractiveTask.RegisterTaskInfo(extension.Operation, extension.Options, extension.Strategy);
            equipment_management equipment = null;
            if (!string.IsNullOrEmpty(equipmentKey))
            {
                var equipments = unityContainer.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>()
                    .GetByQuery<equipment_management>(n => n.EQUIPMENT_CODE == equipmentKey || n.EQUIPMENT_TYPE == equipmentKey, true);
                // For example, if two equipments have type "X" and one has DEVICE_LOC equal to
                // loc, that one is chosen, else the first match. An empty equipmentKey skips the
                // query and binds null equipment to loc.
                equipment = equipments.FirstOrDefault(n => n.DEVICE_LOC == loc) ?? equipments.FirstOrDefault();
            }
            deviceInteractiveTask.BindingEquipment(loc, equipment);
            return deviceInteractiveTask;
        }

        /// <summary>
        /// 下发出库任务
        /// </summary>
        /// <param name="task"></param>
        /// <param name="taskDetails"></param>
        /// <param name="extension"></param>
        /// <returns></returns>
        protected string CreateOutboundDeviceTask(DeviceTaskDTO task, List<DeviceTaskDetailDTO> taskDetails, DeviceInteractiveTaskRequestDTO extension)
        {
            // The equipment key is the task's DEVICE_TYPE and the location is the first detail's
            // LOC. taskDetails must contain at least one item, or reading LOC throws a
            // NullReferenceException.
            var deviceInteractiveTask = GetDeviceInteractiveTask(SCM.WMS7.DTO.Enum.Module.Pick, extension, task.DEVICE_TYPE, taskDetails.FirstOrDefault().LOC);

            deviceInteractiveTask.SendTask<DeviceTaskDTO, List<DeviceTaskDetailDTO>>(
                extension.Operation, task, taskDetails);

            // The id is read after ResetToForNewTask and is returned to the caller.
            deviceInteractiveTask.ResetToForNewTask();

            return deviceInteractiveTask.DeviceInteractiveTaskId;
        }

        /// <summary>
        /// Works like CreateOutboundDeviceTask, also under Module.Pick, but the equipment is keyed
        /// by the task's EQUIPMENT_CODE. It needs a non-empty taskDetails for the same reason.
        /// </summary>
        protected string CreateLpnDeviceTask(DeviceLpnTaskDTO task, List<DeviceLpnTaskDetailDTO> taskDetails, DeviceInteractiveTaskRequestDTO extension)
        {
            var deviceInteractiveTask = GetDeviceInteractiveTask(SCM.WMS7.DTO.Enum.Module.Pick, extension, task.EQUIPMENT_CODE, taskDetails.FirstOrDefault().LOC);

            deviceInteractiveTask.SendTask<DeviceLpnTaskDTO, List<DeviceLpnTaskDetailDTO>>(
                extension.Operation, task, taskDetails);

            deviceInteractiveTask.ResetToForNewTask();

            return deviceInteractiveTask.DeviceInteractiveTaskId;
        }

        private void CheckHasBindingEquipment(string equipmentId, equipment_management equipment)
        {
            if (equipment == null)
            {
                throw new BusinessException(string.Format(C.R($"设备[{equipmentId}]不存在"), equipmentId));
            }
        }

        /// <summary>
        /// 发送消息
        /// </summary>
        protected void SendMessage()
        {
            // Execute calls this only after Commit. The work goes through
            // TaskContextExtensions.RunAsync with a warehouse-scoped context built from the same
            // work context.
            TaskContextExtensions.RunAsync(new TaskContextWithWh(this.unityContainer), unity =>
            {
            });
        }
    }
}
