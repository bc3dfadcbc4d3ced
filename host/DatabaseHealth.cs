using System.Linq;
using Microsoft.EntityFrameworkCore;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Quantum.Framework.Core.NetCore.HealthCheck;

namespace SCM.WMS7.Host
{
    /// <summary>
    /// The health endpoint's database check, as the framework's host ran it: the service assembly's
    /// IPoolDatabaseHealthCheck runs a connection test against each warehouse database of each tenant, and
    /// the worst of its results is the answer.
    /// </summary>
    public class DatabaseHealth : IHealthCheck
    {
        private readonly IServiceScopeFactory scopes;

        public DatabaseHealth(IServiceScopeFactory scopes)
        {
            this.scopes = scopes;
        }

        public Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
        {
            using var scope = scopes.CreateScope();
            var results = scope.ServiceProvider.GetRequiredService<IPoolDatabaseHealthCheck>().CheckDatabaseByTTID((ttid, db, work) =>
                db.Database.CanConnect()
                    ? HealthCheckResult.Healthy($"{ttid} {db.Database.GetDbConnection().Database}")
                    : HealthCheckResult.Unhealthy($"{ttid} {db.Database.GetDbConnection().Database}: no connection"));
            if (results.Count == 0)
                return Task.FromResult(HealthCheckResult.Unhealthy("no warehouse database to check"));
            var worst = results.OrderBy(r => r.Status).First();
            return Task.FromResult(new HealthCheckResult(worst.Status, string.Join("; ", results.Select(r => r.Description))));
        }
    }
}
