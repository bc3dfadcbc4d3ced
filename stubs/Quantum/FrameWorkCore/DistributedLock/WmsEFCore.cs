// Stand-in for the maker's framework (Quantum.FrameWorkCore.DistributedLock), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.DistributedLock
{
    using global::System;

    /// <summary>The EF Core side of the WMS database, as the lock and SQL writers read it.</summary>
    public static class WmsEFCore
    {
        public static class DBContext
        {
            public static class RepositoryTool
            {
                /// <summary>
                /// The kind of database of the current scope's context, upper case ("MYSQL",
                /// "ORACLE", "SQLSERVER"); "MYSQL" outside a scope, as every warehouse database is
                /// MySQL/MariaDB.
                /// </summary>
                public static string DBType
                {
                    get
                    {
                        var work = global::Quantum.Framework.QuantumContexts.Context.CurrentWorkContext;
                        var factory = work == null ? null : work.Resolve<global::Quantum.FrameWorkCore.EFEx.IDbContextFactory>();
                        var provider = factory?.GetDBContext()?.Database.ProviderName ?? string.Empty;
                        if (provider.IndexOf("Oracle", StringComparison.OrdinalIgnoreCase) >= 0) return "ORACLE";
                        if (provider.IndexOf("SqlServer", StringComparison.OrdinalIgnoreCase) >= 0) return "SQLSERVER";
                        return "MYSQL";
                    }
                }
            }
        }
    }
}
