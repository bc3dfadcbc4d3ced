/*
 * Tally level: Init takes a TallyRequestDTO and Tallying returns an integer list.
 */
using SCM.WMS7.DTO.Api.Request;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Tally.Level
{
    public interface ITallyLevel
    {
        void Init(TallyRequestDTO request);

        List<int> Tallying();
    }
}
