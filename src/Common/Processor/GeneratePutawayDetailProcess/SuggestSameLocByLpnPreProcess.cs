/*
 * Requires all details of one LPN to share a suggested location. Init stores the LPN id, which is
 * used only in the error message, and Exceute throws a BusinessException when the entries' first
 * suggested locations differ.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.GeneratePutawayDetailProcess
{
    public class SuggestSameLocByLpnPreProcess: IRequestProcessor<Dictionary<putaway_detail, SuggectLocResponseDTO>>
    {
        private string lpnId;

        public void Init(string lpnId)
        {
            this.lpnId = lpnId;
        }

        public void Exceute(Dictionary<putaway_detail, SuggectLocResponseDTO> data)
        {
            CheckSuggestSameLoc(data);
        }

        private void CheckSuggestSameLoc(Dictionary<putaway_detail, SuggectLocResponseDTO> data)
        {
            // Only the first location of each suggestion counts, and an empty list contributes
            // null. For example, suggestions [A] and [] give two distinct values and fail.
            if (data.Select(n => n.Value.LocIds.FirstOrDefault()).Distinct().ToList().Count > 1)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]建议到多个货位"), C.R("LPN_ID"), lpnId));
            }
        }
    }
}
