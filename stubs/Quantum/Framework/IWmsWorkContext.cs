// Stand-in for the maker's framework (Quantum.Framework), which can't be had: the WMS work context that
// services resolve their collaborators from, per request and per warehouse.
namespace Quantum.Framework
{
    using global::System;
    using global::System.Collections.Generic;
    using global::Quantum.FrameWorkCore.CommonModels;
    using global::SCM.RoleManage.DTO;

    public interface IWmsWorkContext : IWorkContext
    {
        /// <summary>The service registered under the name (Autofac named / keyed service).</summary>
        T Resolve<T>(string name);

        /// <summary>Same as <see cref="Resolve{T}(string)"/>.</summary>
        T ResolveByName<T>(string name);

        /// <summary>Every service registered for T, in registration order.</summary>
        IEnumerable<T> ResolveAll<T>();

        /// <summary>The given instance when it is not null, else T resolved from this context.</summary>
        T CR<T>(T instance = default(T));

        /// <summary>The warehouse (WH_GID) this context works in; null when none is known.</summary>
        string GetWhGid();

        /// <summary>Same as <see cref="GetWhGid"/>.</summary>
        string Warehouse();

        /// <summary>Same as <see cref="GetWhGid"/>.</summary>
        string WHID { get; }

        /// <summary>Same as <see cref="GetWhGid"/>.</summary>
        string WarehouseId { get; }

        /// <summary>The context's common data (its warehouse as WhGid), for callers that read it late-bound.</summary>
        object CommonInterface => new WorkContextCommonInterface(GetWhGid());

        /// <summary>Makes this context work in the given warehouse (WH_GID).</summary>
        void SetWhGid(string whGid);

        /// <summary>
        /// A new work context, in a scope of its own (as <see cref="IWorkContext.CreateScopeWithWorkContextForNewTask"/>),
        /// for work on a background thread in the warehouse <paramref name="whGid"/> (this context's when null).
        /// </summary>
        IWmsWorkContext CloneForBackThread(string whGid);

        /// <summary>
        /// Keeps the message until this context's changes are committed; after a successful Commit the kept
        /// messages are published (DefaultWmsWorkContext.MessagesCommitted) and written to the business log.
        /// </summary>
        void RegisterMessage(global::Quantum.FrameWorkCore.WebUI.MessageInfo message);

        /// <summary>Makes <paramref name="instance"/> what this context resolves for T, unless T already resolves to one set this way.</summary>
        void RegisterIfMissing<T>(T instance);

        /// <summary>The repository over the database context of this context's scope.</summary>
        global::Quantum.FrameWorkCore.EFEx.CrudRepositoryBase GetRepository();

        /// <summary>Saves the pending changes of this context's own database context (a task scope has its own connection).</summary>
        void CommitInNewConnection();

        /// <summary>The warehouse configuration of the scope (the scoped WHConfigQueryDTO).</summary>
        WHConfigQueryDTO GetWh();

        /// <summary>Same as <see cref="GetWh"/>.</summary>
        WHConfigQueryDTO GetCurrentWhConfig();

        /// <summary>The user the context works for: the one set with <see cref="SetUser"/>, else the session's.</summary>
        DTO_LOGIN_USER_INFO User { get; }

        /// <summary>Same as <see cref="User"/>.</summary>
        DTO_LOGIN_USER_INFO LoginUser => User;

        /// <summary>Makes <paramref name="user"/> the user this context works for.</summary>
        void SetUser(DTO_LOGIN_USER_INFO user);

        /// <summary>Makes <paramref name="ssid"/> the session this context (and the running flow) works in.</summary>
        void SetUserSession(string ssid);

        /// <summary>Saves the pending changes of the scope's database context.</summary>
        void Commit(bool acceptAllChangesOnSuccess = true);

        /// <summary>Saves the pending changes, then runs <paramref name="afterCommit"/> (for example, sending messages).</summary>
        void Commit(Action afterCommit);

        /// <summary>Saves the pending changes of the scope's database context; returns the number of rows written.</summary>
        int SaveChanges();

        /// <summary>Drops the pending (unsaved) changes of the scope's database context.</summary>
        void DiscardChanges();

        /// <summary>The time now (local).</summary>
        DateTime GetDateTime();

        /// <summary>The id of the user the context works for.</summary>
        string UserId { get; }

        IWorkContextIdentity Identity { get; }

        IWorkContextTenant Tenant { get; }

        /// <summary>The time now (local).</summary>
        DateTime SysDate { get; }

        /// <summary>A value put on the context with <see cref="SetPara"/>; null when there is none.</summary>
        object GetPara(string key);

        void SetPara(string key, object value);
    }
}
