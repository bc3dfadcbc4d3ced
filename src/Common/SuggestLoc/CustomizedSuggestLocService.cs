/*
 * Suggests locations from a list and constraint setting that the caller supplies, not from
 * anything in the request. Init stores both values, and the overrides hand them to
 * SuggestLocBaseService when it asks for candidate locations and constraints. Call Init before the
 * base service runs, or both overrides return null.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.Framework.kernel;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.DataBase;
using Quantum.FrameWorkCore.Distribution.WoKaTa;
using Quantum.FrameWorkCore.EFEx.LFT;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extension;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework.kernel.TimeExecution;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Request;
using SCM.WMS7.DTO.Auth.Enum;
using SCM.WMS7.DTO.BasicData;
using SCM.WMS7.DTO.BasicData.Enum;
using SCM.WMS7.DTO.BasicData.Sys;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Operation;
using SCM.WMS7.DTO.Operation.MoveTask;
using SCM.WMS7.DTO.Operation.MoveTask.Enum;
using SCM.WMS7.DTO.Operation.PutOn;
using SCM.WMS7.DTO.Operation.Wave;
using SCM.WMS7.DTO.WebApi;
using SCM.WMS7.Failure;
using SCM.WMS7.Integration.Log;
using SCM.WMS7.Log;
using SCM.WMS7.Log.Enum;
using SCM.WMS7.Log.Extentions;
using SCM.WMS7.Log.Factory;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.WebApi;
using SCM.WMS7.Service.IServices.Synchronize;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.SuggestLoc
{
    public class CustomizedSuggestLocService : SuggestLocBaseService
    {
        private List<string> locIds;
        private SuggectLocConstraintSetting constraintSetting;

        public CustomizedSuggestLocService(IWmsWorkContext unity)
            : base(unity)
        {

        }

        /// <summary>
        /// The list and setting are kept by reference, so later changes the caller makes to the
        /// list show up in the suggestions.
        /// </summary>
        public void Init(List<string> locIds, SuggectLocConstraintSetting constraintSetting)
        {
            this.locIds = locIds;
            this.constraintSetting = constraintSetting;
        }

        /// <summary>
        /// Ignores the request and returns the same list for every call.
        /// </summary>
        protected override List<string> GetSuggestLocIds(SuggestLocRequestDTO request)
        {
            return locIds;
        }

        protected override SuggectLocConstraintSetting InitConstraintSetting()
        {
            return constraintSetting;
        }

        /// <summary>
        /// Returns null, so no limit-quantity setting is supplied.
        /// </summary>
        protected override SuggectLocLimitQtyConstraintSetting InitLimitQtyConstraintSetting()
        {
            return null;
        }
    }
}
