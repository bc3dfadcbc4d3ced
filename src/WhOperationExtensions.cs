/*
 * Runs a function in a warehouse work context: the caller's context when one is given, otherwise a
 * child container that lives only for the call.
 */
using System;
using Quantum.Framework;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service
{
    public static class WhOperationExtensions
    {
        public static TResult ExecuteWhMethodInternal<TResult>(ref WHConfigQueryDTO wh, IWmsWorkContext _unity, Func<IWmsWorkContext, TResult> func)
           {
            if (_unity != null) {
                return func(_unity);
            }
            // The child container is disposed when func returns, so the result must not depend on
            // it afterwards. wh is passed by ref to the container factory.
            using (var ctx = UnityTool.GetCreateChildContainer(ref wh))
            {
                return func(ctx.WorkContext as IWmsWorkContext);
            }
        }
    }
}
