using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.Ext;
using Quantum.Framework.Core.NetCore.SCM;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.EnumConstant;
using SCM.WMS7.Local.IService;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// Searches, edits and deletes consumables usage history records.
    /// </summary>
    public partial class ConsumablesHistoryAppService : AppServiceBase
    {
#if CANNOT_COMPILE // the three methods are called by nothing and use framework members that exist nowhere (repo.Search untyped, ApplyUpdateInfo, Update(list, action), PersistenceController, enumRequestState, repo.Context)
        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public object SearchConsumablesHistoryFields(SearchParameters seachParameters)
        {
            // The search result is returned as a plain object, so callers must know its runtime
            // shape.
            return repo.Search(seachParameters);
        }
        /// <summary>
        /// 编辑
        /// </summary>
        /// <param name="collection"></param>
        /// <param name="isSingleExUpdator"></param>
        /// <returns></returns>
        public CommandResponse SaveConsumablesHistoryFields(object collection, bool isSingleExUpdator = false)
        {
            // Update info is applied before saving, so the audit fields go out with the same
            // commit.
            ApplyUpdateInfo(collection);
            
            // The collection is cast with "as", so anything that is not a List of
            // consumables_history arrives as null.
            repo.Update(collection as List<consumables_history>,
                a =>
                {
                    // Every edited row is marked as reversed.
                    a.REVERSE_MARKING = "Y";
                });

            // Changes are committed through the work context, not by the repository itself.
            unity.PersistenceController.SaveWork();
            return new CommandResponse
            {
                ReturnCode = (int)enumRequestState.Success
            };
        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public CommandResponse DeleteConsumablesHistoryFields(object key)
        {
            var result = new CommandResponse();

            var history = repo.FindByID<consumables_history>(key);

            if (history != null)
            {
                // Deletion saves straight on the repository context, outside the work context
                // commit.
                repo.Context.Remove(history);
                repo.Context.SaveChanges();
                result.ReturnCode = (int)enumRequestState.Success;
            }
            else
            {
                // A missing key returns Fail with a validation error; no exception is thrown.
                result.ReturnCode = (int)enumRequestState.Fail;
                result.SetError((int)enumRequestState.ValidationError);
            }

            return result;
        }
#endif
    }
}
