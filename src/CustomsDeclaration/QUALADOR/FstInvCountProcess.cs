/*
 * Configures the shared count flow for first-count lines: detail lines typed "FST" are searched,
 * confirmed lines get the Counted status, and the location search only stops on lines whose status
 * code is 10, 20 or 25.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.QUALADOR
{
    public class FstInvCountProcess : InvCountProcess
    {
        public FstInvCountProcess(CacheInvCountRelatedData invCountRelatedData, CrudRepositoryBase repo) 
            : base(invCountRelatedData, repo)
        {
        }

        public override string InvCountType => "FST";

        public override int StepStatus => InvCountStatus.Counted;

        public override QueryModel QueryModel
        {
            get
            {
                QueryModel queryModel = new QueryModel();
                // Contains with an array keeps lines whose INVCOUNT_STATUS_SC is one of the listed
                // codes; a new model is built on every read.
                queryModel.Items = new List<ConditionItem>
                {
                    new ConditionItem(nameof(inv_count_detail.INVCOUNT_STATUS_SC), QueryMethod.Contains, new int[] { 10, 20, 25 })
                };

                return queryModel;
            }
        }
    }
}
