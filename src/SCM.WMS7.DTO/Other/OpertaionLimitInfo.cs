/*
 * Names a module, an action and the record ids it targets, with optional filter conditions, order,
 * order id and DTO type.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Edit;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class OpertaionLimitInfo
    {
        /// <summary>
        /// Kept because declaring the three-argument constructor removes the implicit parameterless
        /// one, which new OpertaionLimitInfo { ... } initializers need.
        /// </summary>
        public OpertaionLimitInfo()
        {
        }

        public OpertaionLimitInfo(string module, string actionName, List<string> ids)
        {
            Module = module;
            ActionName = actionName;
            Ids = ids;
        }

        public string ActionCRName { get; set; }
        public string ActionName { get; set; }
        public string DTOType { get; set; }
        public List<ConditionItem> Filter { get; set; }
        public List<string> Ids { get; set; }
        public string Module { get; set; }
        public object Order { get; set; }
        public string OrderId { get; set; }
    }
}
