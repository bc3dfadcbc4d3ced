/*
 * Hooks the unit-of-work events so that, before each commit, every newly added entity except
 * wh_config has its WH_ID property set to the current warehouse id. The events are static, so each
 * call to Start adds another pair of handlers, and each commit then runs them once per call. The
 * completion handler does nothing.
 */
using SCM.Contract.WMS7;
using SCM.WMS7.DTO;
using SCM.WMS7.Model;
using Quantum.Framework.QuantumContexts;
using SCM.WMS7.Service.Tools.CacheKeys;
using System;
using System.Linq;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.Extensions;
using Microsoft.Extensions.DependencyInjection;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Common;
using SCM.WMS7.DTO.Common;
using Quantum.Framework;
using Quantum.FrameWorkCore.Log;

namespace SCM.WMS7.Service.Tools
{
   public class SystemListener
   {
      public static void Start()
      {
         UnitOfWork<scmwmsContext>.BeforeCommit += (object obj) => { UnitOfWork_BeforeCommit(obj as UnitOfWork<scmwmsContext>); };
         UnitOfWork<scmwmsContext>.Complate += (object obj) => { UnitOfWork_Complate(obj as UnitOfWork<scmwmsContext>); };
      }

      static void UnitOfWork_BeforeCommit(UnitOfWork<scmwmsContext> context)
      {
         try
         {
            IWmsWorkContext workContext = Quantum.Framework.QuantumContexts.Context.CurrentWorkContext as IWmsWorkContext;
            var whgid = CommonMethod.GetWhGidNew(workContext);

            // The exclusion compares type names case-insensitively, so only the class named
            // wh_config is skipped. Only entries in the Added state are stamped; modified or
            // deleted entries keep their WH_ID.
            foreach (var i in context.DataContext.ChangeTracker.Entries().Where(w => w.Entity.GetType().Name.ToUpper() != (typeof(wh_config).Name.ToUpper()) && w.State == Microsoft.EntityFrameworkCore.EntityState.Added))
            {
               // The property is found by reflection, so entities without a public WH_ID property
               // are left as they are. Any WH_ID the caller already set is overwritten.
               var pi = i.Entity.GetType().GetProperty("WH_ID");
               if(pi != null)
               {
                  pi.SetValue(i.Entity, whgid);
               }
            }
         }
         catch (Exception ex)
         {
            // Failures are logged and rethrown so the commit does not go ahead with WH_ID left unstamped.
            LogEx.LogError("SystemListener_Save_WHGID", ex);
            throw;
         }

      }

      static void UnitOfWork_Complate(UnitOfWork<scmwmsContext> context)
      {

      }
   }
}
