/*
 * Blocks an MVC action before it runs when a rule processor for the request's document type
 * reports that the targeted records may not take the operation. OnActionExecuting resolves the
 * work context and requires a warehouse id in it. It then builds an OpertaionLimitInfo from the
 * attribute's settings, the controller's ModuleAttribute or class name, the route action name and
 * the action arguments. The DTO type picks a processor from OperationRuleProcessorFactory, and
 * without one the check is skipped. A non-empty result aborts the request with a BusinessException
 * listing the failed records, unless the attribute is set for batch processing.
 */
using Quantum.Framework;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;
using System.Linq;
using SCM.WMS7.Service.Common.OperationCheckRule;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.JsonEx;
using System.Collections.Generic;
using Quantum.FrameWorkCore.UserSession;

namespace SCM.WMS7.Service.Filter
{
    /// <summary>
    /// 调用变更前操作限制
    /// </summary>
    public partial class OpertaionLimitAttribute : ActionFilterAttribute
    {
        /// <summary>
        /// Attribute arguments are fixed at compile time. OpertaionName is stored as the DTO type
        /// and is only used when module is also given.
        /// </summary>
        public OpertaionLimitAttribute(
            bool isBatchProcess = false,
            string actionName = "",
            string actionCRName = null,
            string module = null,
            string OpertaionName = null,
            string paramInfo = null)
        {
            this.isBatchProcess = isBatchProcess;
            this.actionName = actionName;
            this.actionCRName = actionCRName;
            this.module = module;
            this.dtoType = OpertaionName;

            if (!string.IsNullOrWhiteSpace(paramInfo))
            {
                // paramInfo is JSON naming which action arguments hold the ids, the order id and
                // the order object. It is parsed once when the attribute is constructed, so
                // malformed JSON fails there rather than per request.
                this.paramInfo = JsonConvert.DeserializeObject<OpertaionParamInfo>(paramInfo);
            }
        }

        /// <summary>
        /// 是否批量处理
        /// </summary>
        private readonly bool isBatchProcess;

        /// <summary>
        /// 动作名称
        /// </summary>
        private readonly string actionName;

        /// <summary>
        /// ACtion名称特殊时候用此变量传值
        /// </summary>
        private readonly string actionCRName;

        /// <summary>
        /// 依赖注入
        /// </summary>
        private IWmsWorkContext unity;

        /// <summary>
        /// 模块
        /// </summary>
        private string module;

        /// <summary>
        /// 单据类型
        /// </summary>
        private string dtoType;

        /// <summary>
        /// 其他参数
        /// </summary>
        private OpertaionParamInfo paramInfo;

        /// <summary>
        /// Order matters: the work context must be set before the warehouse check and the processor
        /// lookup use it. This filter never sets context.Result; it either returns or throws.
        /// </summary>
        public override void OnActionExecuting(ActionExecutingContext context)
        {
            //初始化依赖注入
            InitUnity();
            //检查仓库编码
            CheckWarehouseExist();
            //获取操作限制参数
            var opertaionLimitInfo = GenerateOperationLimitInfo(context);
            //限制
            Limit(opertaionLimitInfo);
        }

        /// <summary>
        /// The request must run in a warehouse.
        /// </summary>
        private void CheckWarehouseExist()
        {
            // GetWhGid reads the warehouse of the current work context, and a null or empty id
            // rejects the request before any rule runs.
            if (string.IsNullOrEmpty(unity.GetWhGid()))
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("WMSBaseApiController_000135"));
            }
        }

        /// <summary>
        /// The limit processor of the DTO type ({DTOType}OperationLimitProcessor); null when there
        /// is none.
        /// </summary>
        private IOperationLimitProcessor GetOperationLimitProcessor(OpertaionLimitInfo opertaionLimitInfo)
        {
            // Without a DTO type there is no processor to name, so Limit treats the action as
            // unrestricted.
            if (string.IsNullOrEmpty(opertaionLimitInfo.DTOType))
            {
                return null;
            }
            return unity.Resolve<OperationRuleProcessorFactory>().CreateInstance(opertaionLimitInfo.DTOType);
        }

        /// <summary>
        /// 初始话依赖注入
        /// </summary>
        private void InitUnity()
        {
            unity = UnityTool.GetUnityContainer();
        }

        /// <summary>
        /// 限制
        /// </summary>
        /// <param name="opertaionLimitInfo"></param>
        private void Limit(OpertaionLimitInfo opertaionLimitInfo)
        {
            var limitProcessor = GetOperationLimitProcessor(opertaionLimitInfo);
            // A null from the factory also means the type has no rules.
            if (limitProcessor == null) return;
            // The processor receives this request's limit info before Execute evaluates it.
            limitProcessor.Init(opertaionLimitInfo);
            var limitResult = limitProcessor.Execute();

            // An empty result means every record passed.
            if (StringHelper.IsEmpty(limitResult.Results)) return;
            //批量处理不抛出异常
            if (isBatchProcess) return;
            //单个处理抛出异常
            LimitInfoThrow(limitResult);
        }

        /// <summary>
        /// 限制信息抛出
        /// </summary>
        /// <param name="limitResult"></param>
        private static void LimitInfoThrow(OpertaionLimitResult limitResult)
        {
            //抛出异常
            throw new BusinessException(limitResult.Results.Select(s => "单号:[" + s.DATA_ID + "]," + s.ERROR_MSG).Plain(","));
        }

        /// <summary>
        /// 生成操作限制参数
        /// </summary>
        /// <param name="context"></param>
        private OpertaionLimitInfo GenerateOperationLimitInfo(ActionExecutingContext context)
        {
            var opertaionLimitInfo = new OpertaionLimitInfo();
            // The module's name and DTO type are copied into separate fields of the limit info.
            var module = GetModule(context);
            opertaionLimitInfo.Module = module.Name;
            opertaionLimitInfo.DTOType = module.DTOType;
            opertaionLimitInfo.ActionName = GetActionName(context);
            opertaionLimitInfo.ActionCRName = actionCRName;
            // Ids and OrderId come from the arguments named in paramInfo when it is given;
            // otherwise they come from the action's first argument.
            opertaionLimitInfo.Ids = GetIds(context.ActionArguments, out string orderId);
            opertaionLimitInfo.OrderId = orderId;
            // Order stays null unless paramInfo names an argument for it.
            opertaionLimitInfo.Order = GetOrder(context.ActionArguments);
            return opertaionLimitInfo;
        }

        /// <summary>
        /// 获取Ids
        /// </summary>
        /// <param name="actionArguments"></param>
        /// <returns></returns>
        private List<string> GetIds(IDictionary<string, object> actionArguments, out string orderId)
        {
            // OrderId defaults to an empty string, so without paramInfo.OrderId the processor gets
            // "" rather than null.
            orderId = string.Empty;

            if (paramInfo != null)
            {
                var ids = new List<string>();
                if (!string.IsNullOrWhiteSpace(paramInfo.Ids))
                {
                    // First throws InvalidOperationException when no action argument has the
                    // configured name, so names in paramInfo must match the action's parameter
                    // names exactly.
                    var param = actionArguments.Where(w => paramInfo.Ids == w.Key).First().Value;
                    if (param != null)
                    {
                        // The argument's string form is split on commas with empty pieces dropped:
                        // "12,,34," gives ["12","34"].
                        ids.AddRange(param.ToString().Split(',', System.StringSplitOptions.RemoveEmptyEntries));
                    }
                }

                if (!string.IsNullOrWhiteSpace(paramInfo.OrderId))
                {
                    var param = actionArguments.Where(w => paramInfo.OrderId == w.Key).First().Value;
                    if (param != null)
                    {
                        orderId = param.ToString();
                    }
                }

                // With paramInfo present but no Ids name set, the list is empty.
                return ids;
            }
            else
            {
                //获取第一个参数为ID或者ids
                var param = actionArguments.FirstOrDefault().Value;
                // Without paramInfo the id argument must come first. With no arguments at all,
                // FirstOrDefault yields a default pair whose Value is null, giving an empty list.
                if (param == null)
                {
                    return new List<string>();
                }
                // A non-string argument is split on its ToString output, so a single numeric id 42
                // gives ["42"].
                return param.ToString().Split(',', System.StringSplitOptions.RemoveEmptyEntries).ToList();
            }
        }

        /// <summary>
        /// 获取order
        /// </summary>
        /// <param name="actionArguments"></param>
        /// <returns></returns>
        private object GetOrder(IDictionary<string, object> actionArguments)
        {
            if (paramInfo != null)
            {
                if (paramInfo?.Order != null)
                {
                    // Returns the bound argument object itself, such as a posted DTO, with no
                    // conversion. First throws if the name is absent.
                    return actionArguments.Where(w => paramInfo.Order == w.Key).First().Value;
                }
            }
            return null;
        }

        /// <summary>
        /// 获取Action名称
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        private string GetActionName(ActionExecutingContext context)
        {
            var actionName = this.actionName;
            if (string.IsNullOrEmpty(actionName))
            {
                // Without an explicit actionName, the route's "action" value is used.
                actionName = context.ActionDescriptor.RouteValues["action"];
            }
            return actionName;
        }

        /// <summary>
        /// 根据Mudule字符串或者Controller类名获取Module
        /// </summary>
        /// <returns></returns>
        private ModuleAttribute GetModule(ActionExecutingContext context)
        {
            //有指定模块优先指定模块
            if (!string.IsNullOrWhiteSpace(this.module) && !string.IsNullOrWhiteSpace(dtoType))
            {
                // Both module and OpertaionName must be set for this override, and either one
                // alone is ignored.
                return new ModuleAttribute(this.module, dtoType);
            }

            var controllerType = context.Controller.GetType();
            // Only an attribute declared directly on the controller class counts, because inherit
            // is false.
            var moudleAttribute = controllerType.GetCustomAttributes(typeof(ModuleAttribute), false).FirstOrDefault();
            if (moudleAttribute != null)
            {
                return (ModuleAttribute)moudleAttribute;
            }
            else
            {
                //如果没有指定，那设置为控制器名
                var index = controllerType.Name.IndexOf("Controller");
                // The name is cut at the first "Controller": OrderController gives "Order", and a
                // class name without that text is kept whole.
                return new ModuleAttribute(index < 0 ? controllerType.Name : controllerType.Name.Substring(0, index));
            }
        }
    }
}
