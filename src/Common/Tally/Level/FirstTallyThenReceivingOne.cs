/*
 * Groups the details of the requested receipts under a tally rule. It selects only the lines that
 * have no tally group yet, so lines already grouped are left alone. TallyLevelBase drives
 * validation and grouping, and this class supplies the rule id and the lines.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.DataBase;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Auth.Enum;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Tally;
using SCM.WMS7.DTO.Api.Request;
using System;
using System.Linq;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.BasicData.Enum;
using SCM.WMS7.Integration.Log;
using SCM.WMS7.Log;
using SCM.WMS7.Log.Enum;

namespace SCM.WMS7.Service.Common.Tally.Level
{
    public class FirstTallyThenReceivingOne : TallyLevelBase
    {
        public FirstTallyThenReceivingOne(IWmsWorkContext unity)
            : base(unity)
        {
        }
        protected override string GetRuleId()
        {
            return request.RuleId;
        }
        protected override object GetDetails()
        {
            // Keeps lines of the requested receipts whose TALLY_GROUP_ID is null or empty.
            return repo.GetByQuery<receipt_detail>(x => request.ReceiptIds.Contains(x.RECEIPT_ID) && string.IsNullOrEmpty(x.TALLY_GROUP_ID), true);
        }
    }
}
