/*
 * Appends a module-specific tip to the message of a successful JSON reply. Before the action, it
 * requires a warehouse id in the work context and builds a TipDataSource from the named
 * business-id and line-id arguments. That source goes into HttpContext.Items under
 * typeof(TipsAttribute) only when the business id is non-empty. After the action it resolves the
 * module's tip provider and reads that source back. When the tip is non-empty and the result is a
 * SimpleJsonData with Flag true, the result is replaced. Exceptions in both phases are logged and
 * rethrown as BusinessException carrying the original message.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO;
using SCM.WMS7.Model;
using SCM.WMS7.Service.Extend;
using SCM.WMS7.Service.ModuleTip;
using SCM.WMS7.Service.Tools;
using System;


namespace SCM.WMS7.Service.Filter
{
    /// <summary>
    /// 操作结果提示
    /// </summary>
    public partial class TipsAttribute : ActionFilterAttribute
    {
        /// <summary>
        /// 模块
        /// </summary>
        private readonly TipModule module;

        /// <summary>
        /// 业务ID参数名
        /// </summary>
        private string bussnessIdName;

        /// <summary>
        /// 业务行ID参数名
        /// </summary>
        private string lineIdName;

        /// <summary>
        /// 提示数据源
        /// </summary>
        private TipDataSource tipDataSource = null;


        /// <summary>
        /// Both parameter names default to empty but must match action argument names, because
        /// GeneratetTipDataSource indexes ActionArguments with them.
        /// </summary>
        public TipsAttribute(
            TipModule module,
             string bussnessIdName = "",
            string lineIdName = "")
        {
            this.module = module;
            this.bussnessIdName = bussnessIdName;
            this.lineIdName = lineIdName;
        }

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            //获得依赖注入工作单元
            var unity = UnityTool.GetUnityContainer();
            // Any failure, such as a missing warehouse or an argument name absent from
            // ActionArguments, is logged with the action id, context hash code and thread id. It
            // is then rethrown with only its message, so the stack trace survives only in the log.
            try
            {
                //检查仓库编码
                CheckWarehouseExist(unity);
                //生成实质提示数据源
                GeneratetTipDataSource(context);
                // An empty business id stores no tip source for this request and the action runs
                // without one.
                if (tipDataSource == null)
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                LogEx.LogInfo($"OnActionExecuting:{context.ActionDescriptor.Id},hashCode:{ unity.GetHashCode().ToString()}线程:{ System.Threading.Thread.CurrentThread.ManagedThreadId.ToString() }异常详情:{Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(ex)}");
                throw new BusinessException(ex.Message);
            }
        }

        public override void OnActionExecuted(ActionExecutedContext context)
        {
            //获得依赖注入工作单元
            var unity = UnityTool.GetUnityContainer();
            try
            {
                // The provider is resolved on each call from the current work context.
                ITip tipProcessor = GetTipProcessor(unity);
                if (tipProcessor == null)
                {
                    return;
                }
                // With no tip source stored for this request (empty business id), the reply is
                // left unchanged.
                var requestTipDataSource = context.HttpContext.Items[typeof(TipsAttribute)] as TipDataSource;
                // The source is read from HttpContext.Items, which belongs to this request, not
                // from a field of the attribute.
                if (requestTipDataSource == null)
                {
                    return;
                }
                //供Api控制器执行后调用
                var tip = tipProcessor.GetTip(requestTipDataSource);
                //生成新的提示结果
                GenerateResponseResult(context, tip);
            }
            catch (Exception ex)
            {
                // A failure here still fails the request, even though the action has already run.
                LogEx.LogInfo($"OnActionExecuted:{context.ActionDescriptor.Id},hashCode:{ unity.GetHashCode().ToString()}线程:{ System.Threading.Thread.CurrentThread.ManagedThreadId.ToString() }异常详情:{Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(ex)}");
                throw new BusinessException(ex.Message);
            }
        }


        /// <summary>
        /// The request must run in a warehouse.
        /// </summary>
        private void CheckWarehouseExist(IWmsWorkContext unity)
        {
            // A null or empty warehouse id stops the request before the action runs.
            if (string.IsNullOrEmpty(unity.GetWhGid()))
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("WMSBaseApiController_000135"));
            }
        }

        /// <summary>
        /// The tip provider of the attribute's module; null when the module has none.
        /// </summary>
        private ITip GetTipProcessor(IWmsWorkContext unity)
        {
            // The factory maps the module given to the attribute to its provider.
            return unity.Resolve<ITipMouduleFactory>().CreateTipProvide(module);
        }

        /// <summary>
        /// 生成新的提示结果
        /// </summary>
        /// <param name="context"></param>
        private void GenerateResponseResult(ActionExecutedContext context, string tip)
        {
            // With no tip or no result, the reply stays as the action produced it.
            if (string.IsNullOrEmpty(tip)) return;
            if (context.Result == null) return;
            // Only JsonResult replies are changed; other result types pass through untouched.
            if (context.Result is JsonResult)
            {
                //判断结果类型
                SimpleJsonData jsonResultObj = ((JsonResult)context.Result).Value as SimpleJsonData;
                //只有当成功的情况下才返回提示
                if (jsonResultObj == null || !jsonResultObj.Flag) return;
                // The new result sets only Flag and Msg, so other SimpleJsonData members of the
                // original are left at their defaults. Msg "Saved" with tip "3 pending" gives
                // "Saved,3 pending", and a null Msg gives ",3 pending".
                context.Result = new JsonResult(new SimpleJsonData
                {
                    Flag = true,
                    Msg = $"{jsonResultObj.Msg?.ToString()},{tip}",
                });
            }
        }

        /// <summary>
        /// 生成提示数据源
        /// </summary>
        /// <param name="context"></param>
        private void GeneratetTipDataSource(ActionExecutingContext context)
        {
            var tipDataSource = new TipDataSource();
            // The indexer throws when bussnessIdName is not an action argument name. A null
            // argument value gives a null BussnessId.
            tipDataSource.BussnessId = context.ActionArguments[bussnessIdName]?.ToString();  //获取业务ID
            //获取业务Line编码
            var bussnessLineIds = context.ActionArguments[lineIdName]?.ToString();
            // A line id of "0" means no lines and becomes empty; any other value, null included,
            // passes through.
            tipDataSource.BussnessLineIds = bussnessLineIds == "0" ? string.Empty : bussnessLineIds;
            if (string.IsNullOrEmpty(tipDataSource.BussnessId))
            {
                return;
            }
            // Stored per request so OnActionExecuted can read it back.
            context.HttpContext.Items[typeof(TipsAttribute)] = tipDataSource;
        }
    }
}
