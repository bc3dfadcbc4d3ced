/*
 * Configures the shared count flow for recount lines: detail lines typed "REC" are searched,
 * confirmed lines get the Recounted status, and the location search only stops on lines whose
 * status code is 10, 40 or 45.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.CustomsDeclaration.QUALADOR
{
    /// <summary>
    /// Not public; InvCountProcessFactory resolves it for the REC type.
    /// </summary>
    class RecInvCountProcess : InvCountProcess
    {
        public RecInvCountProcess(CacheInvCountRelatedData invCountRelatedData, CrudRepositoryBase repo) 
            : base(invCountRelatedData, repo)
        {
        }

        public override string InvCountType => "REC";

        public override int StepStatus => InvCountStatus.Recounted;

        public override QueryModel QueryModel
        {
            get
            {
                QueryModel queryModel = new QueryModel();
                // Contains with an array keeps lines whose INVCOUNT_STATUS_SC is one of the listed
                // codes; a new model is built on every read.
                queryModel.Items = new List<ConditionItem>
                {
                    new ConditionItem(nameof(inv_count_detail.INVCOUNT_STATUS_SC), QueryMethod.Contains, new int[] { 10, 40, 45 })
                };

                return queryModel;
            }
        }
    }
}
