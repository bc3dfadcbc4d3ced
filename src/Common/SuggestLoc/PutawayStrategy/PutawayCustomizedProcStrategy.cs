/*
 * Builds locations by handing the rule, strategy, cached SKU, matching receipt history row, base
 * location condition and request quantity to a CustomizedProcLocCollect, then returning its
 * BuildLoc result. No putaway detail or task details are passed, and the string list starts empty.
 */
using System.Collections.Generic;
using System.Data;
using System.Collections.Concurrent;
using System.Linq;
using System.Linq.Expressions;
using System.IdentityModel.Tokens.Jwt;
using AutoMapper;
using Autofac;
using Panda.DynamicWebApi;
using Panda.DynamicWebApi.Attributes;
using Quantum.FrameWorkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.DbEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.War.ExcelEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI.ControlEx;
using Quantum.FrameWorkCore.Validate;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Date;
using Quantum.FrameWorkCore.DBContext;
using Quantum.Framework.Core.Container;
using SCM.WMS7.Model;
using SCM.WMS7.Common.Model;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.Contract.TMS7;
using SCM.Contract.WMS7;
using SCM.Contract.Configration;
using SCM.Contract.Message;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Common.Model.PutawayConfig;
using Newtonsoft.Json;
using SCM.WMS7.Service.Common.EntityEx;
using Quantum.FrameWorkCore.Time;
using SCM.WMS7.Service.Common.PutawayLoc.LocCollect;
using AutoMapper.Configuration.Conventions;
using SCM.WMS7.Service.Common.PutawayAllocaiton;

namespace SCM.WMS7.Service.Common.SuggestLoc.PutawayStrategy
{
    public class PutawayCustomizedProcStrategy:PutawayStrategyBase
    {
        public PutawayCustomizedProcStrategy(Quantum.Framework.IWmsWorkContext unity) : base(unity) { }
        public override List<string> BuildLoc(SuggestLocRequestDTO request)
        {
            // The history row is matched by exact GUID among RelatedData's cached rows; with no
            // RDHGuid, or no match, null is passed.
            var rdh = string.IsNullOrEmpty(request.RDHGuid) ? null : RelatedData.GetRDHs().FirstOrDefault(n => n.GUID == request.RDHGuid);
            // SkuOwnerId takes precedence over OwnerId for the SKU lookup. GetRuleCondition
            // supplies the rule's location filters, any appended condition and the location group
            // condition.
            var item = new CustomizedProcLocCollect(unity, Rule, Strategy,
                ownerInfo.GetSku(request.SkuOwnerId ?? request.OwnerId, request.SkuId), rdh, (putaway_detail)null,
                new List<string>(), GetRuleCondition(), request.Qty, (List<putaway_task_detail>)null);
            return item.BuildLoc();
        }
    }
}
