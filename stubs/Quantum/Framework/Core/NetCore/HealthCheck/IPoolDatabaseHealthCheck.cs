// Stand-in for the maker's framework (Quantum.Framework.Core.NetCore.HealthCheck), which can't be had: the
// health check of the warehouse databases, which the host's health endpoint calls with the check to run
// against each warehouse database (src/HealthCheck/PoolDatabaseHealthCheck implements it).
namespace Quantum.Framework.Core.NetCore.HealthCheck
{
    using global::System;
    using global::System.Collections.Generic;
    using global::Microsoft.Extensions.Diagnostics.HealthChecks;

    public interface IPoolDatabaseHealthCheck
    {
        List<HealthCheckResult> CheckDatabaseByTTID(Func<string, global::Microsoft.EntityFrameworkCore.DbContext, global::Quantum.Framework.IWorkContext, HealthCheckResult> checkAction);
    }
}
