/*
 * Runs a caller-supplied database check against every warehouse of each tenant work station
 * registered for system "TMS". For each station it opens a fresh work-context scope, logs in as
 * that station's tenant and lists its warehouse configurations. Each warehouse gets its own nested
 * scope and child container. That container's DbContext and work context are passed to checkAction
 * with the tenant id. The per-tenant results are flattened into one list.
 */
using Quantum.FrameWorkCore.UserSession;
using System;
using SCM.Cloud.DTO;
using SCM.Cloud.DTO.Abstract;
using SCM.Contract.Cloud.IService.Proxy;
using Quantum.Framework;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework.QuantumContexts;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.Contract.RoleManage.IService.Proxy;
using Quantum.Framework.Core.NetCore.HealthCheck;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Tools;
using Microsoft.Extensions.DependencyInjection;

namespace SCM.WMS7.Service.HealthCheck
{
    public class PoolDatabaseHealthCheck : IPoolDatabaseHealthCheck
    {
        public List<HealthCheckResult> CheckDatabaseByTTID(Func<string, Microsoft.EntityFrameworkCore.DbContext, IWorkContext, HealthCheckResult> checkAction)
        {
            //获取所有的Host
            var searchParameters = new SearchParameters();
            // Only one page of up to 10000 stations is read; stations beyond that are not checked.
            searchParameters.PageInfo.PageSize = 10000;
            searchParameters.QueryModel.Items.Add(new ConditionItem { Field = "SYS_ID", Method = QueryMethod.Equal, Value = "TMS" });
            return TenantServiceProxy.GetInstance().GetWorkStations(searchParameters).SelectMany(t =>
            {
                var ttId = t.TT_ID;
                using (QuantumContexts.Context.CreateScopeWithWorkContextForNewTask())
                {
                    try
                    {
                        // Logging in sets the user inside this scope, so the warehouse list below
                        // belongs to this tenant.
                        UserContext.SetLoginUser(UserInfoServiceProxy.GetInstance().LoginTenant(ttId, null), false);
                        // ToList runs the warehouse lambdas here, while this tenant's scope and
                        // login are still active. Deferred enumeration would run them after the
                        // using block had ended.
                        return CommonMethod.GetWhconfigs().Select(wh =>
                        {
                            using (QuantumContexts.Context.CreateScopeWithWorkContextForNewTask())
                            {
                                // The child container is disposed as soon as checkAction returns,
                                // so checkAction must finish its database work before returning.
                                using (var newScope = UnityTool.GetCreateChildContainer(wh))
                                {
                                    var workContext = newScope.WorkContext;
                                    var dbFactory = newScope.WorkContext.ServiceProvider.GetService<IDbContextFactory>();
                                    return checkAction(t.TT_ID, dbFactory.GetDBContext(), workContext as IWorkContext);
                                }
                            }
                        }).ToList();
                    }
                    catch (Exception e)
                    {
                        // A failure for one tenant, including a single warehouse check, discards
                        // that tenant's other results and yields one Degraded entry naming the
                        // tenant id. The remaining tenants are still checked.
                        return new List<HealthCheckResult>() { HealthCheckResult.Degraded($"租户{ttId},{e.Message}", e) };
                    }
                }
            }).ToList();
        }
    }
}
