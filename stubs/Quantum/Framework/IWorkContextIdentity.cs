// Stand-in for the maker's framework (Quantum.Framework), which can't be had: the WMS work context that
// services resolve their collaborators from, per request and per warehouse.
namespace Quantum.Framework
{
    using global::System;
    using global::System.Collections.Generic;
    using global::Quantum.FrameWorkCore.CommonModels;
    using global::SCM.RoleManage.DTO;

    /// <summary>Who the work is done for.</summary>
    public interface IWorkContextIdentity
    {
        string UserId { get; }
        string UserName { get; }
        /// <summary>The user's session id.</summary>
        string Ssid { get; }
    }
}
