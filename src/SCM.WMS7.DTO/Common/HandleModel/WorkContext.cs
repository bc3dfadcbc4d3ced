namespace SCM.WMS7.DTO.Common.HandleModel
{
    using global::Quantum.FrameWorkCore.CommonModels;
    using global::Quantum.FrameWorkCore.UserSession;

    /// <summary>The work context of the running flow (request or background task).</summary>
    public static class WorkContext
    {
        /// <summary>The work context of the running flow; null when there is none.</summary>
        public static global::Quantum.Framework.IWmsWorkContext CurrentUnity
        {
            get { return global::Quantum.Framework.QuantumContexts.Context.CurrentWorkContext; }
        }

        /// <summary>
        /// Makes the user <paramref name="userId"/> of the tenant <paramref name="ttid"/> the user of the running
        /// flow (background work started from a request), unless the flow already works for that user.
        /// </summary>
        public static void LoginByTenant(string ttid, string tenantCode, string userId)
        {
            var current = UserContext.GetLoginUser();
            if (current != null && current.UserID == userId && current.TTID == (ttid ?? tenantCode))
                return;
            UserContext.SetLogicalLoginUser(new DTO_LOGIN_USER_INFO { UserID = userId, TTID = ttid ?? tenantCode, UserName = userId });
        }
    }
}
