/*
 * Links a business module and an Id to a customised template URL, a list of ConditionItem filters
 * and a carrier interface setting.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class CustomizeModuleInfo
    {
        public BusinessOrderType BusinessModule { get; set; }
        public string CustomizeTemplateUrl { get; set; }
        /// <summary>
        /// Filter stays null unless a caller assigns it.
        /// </summary>
        public List<ConditionItem> Filter { get; set; }
        public string Id { get; set; }
        public CarrierInterfaceEditDTO carrierInterface { get; set; }
    }
}
