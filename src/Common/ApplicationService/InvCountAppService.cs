/*
 * Inventory count service on AppServiceBase that holds an optional extra processor for
 * task-assignment results and builds filter conditions for inventory count detail rows. The
 * processor is supplied through SetAdditionalProcess and not through the constructor.
 */
using Quantum.Applications.QuantumLock;
using Quantum.Applications.QuantumLock.Grpc.Client;
using Quantum.Framework;
using Quantum.Framework.Log.Grpc.Client;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.CustomModels;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.QueryObject;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.TaskAssign;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class InvCountAppService : AppServiceBase
    {
        /// <summary>
        /// Null until SetAdditionalProcess is called; a later call replaces it.
        /// </summary>
        private IDataProcessor<AssignTaskResult> additionalProcess;

        /// <summary>
        /// 设置额外数据处理服务
        /// </summary>
        /// <param name="additionalProcess"></param>
        public void SetAdditionalProcess(IDataProcessor<AssignTaskResult> additionalProcess)
        {
            this.additionalProcess = additionalProcess;
        }

        public InvCountAppService(IWmsWorkContext unity, UnitOfWork<Model.Models.scmwmsContext> unitOfWork,
            UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }

        /// <summary>
        /// Returns a fresh list on each call. Example: ("A", null) gives one condition on
        /// INVCOUNT_DETAIL_TYPE, and ("A", "IC01") adds a second one on INVCOUNT_ID; both carry the
        /// prefix INV_COUNT_DETAIL.
        /// </summary>
        private static List<ConditionItem> BuildDetailConditions(string invCountDetailType, string invCountId = null)
        {
            var prefixs = "inv_count_detail".ToUpper();
            var conditions = new List<ConditionItem> {
                new ConditionItem(){
                    Field = "INVCOUNT_DETAIL_TYPE",
                    Value = invCountDetailType,
                    Prefix = prefixs
                }
            };
            // An empty string counts as absent, just like null, so no INVCOUNT_ID filter is added.
            if (!string.IsNullOrEmpty(invCountId))
            {
                conditions.Add(new ConditionItem()
                {
                    Field = "INVCOUNT_ID",
                    Value = invCountId,
                    Prefix = prefixs
                });
            }
            return conditions;
        }
    }
}
