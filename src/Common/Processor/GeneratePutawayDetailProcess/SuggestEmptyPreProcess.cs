/*
 * Stops putaway when any detail got no suggested location. Exceute scans the detail-to-suggestion
 * map and throws a BusinessException naming the SKU and key lot of the first such detail.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.GeneratePutawayDetailProcess
{
    public class SuggestEmptyPreProcess: IRequestProcessor<Dictionary<putaway_detail, SuggectLocResponseDTO>>
    {
        public void Exceute(Dictionary<putaway_detail, SuggectLocResponseDTO> data)
        {
            CheckEmptySuggestLoc(data);
        }

        private void CheckEmptySuggestLoc(Dictionary<putaway_detail, SuggectLocResponseDTO> data)
        {
            // With no match, FirstOrDefault returns a default pair whose Key is null, which is why
            // the Key is tested.
            var res = data.FirstOrDefault(n => n.Value.LocIds.Count == 0);
            if (res.Key != null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]建议货位为空"), C.R("SKU_ID"), res.Key.SKU_ID, C.R("KEY_LOT"), res.Key.KEY_LOT));
            }
        }
    }
}
