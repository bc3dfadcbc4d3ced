/*
 * Tests whether a list of wave previews falls within a limit.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.Common.Processor.WaveTemplateLimit
{
    public interface IWaveTemplateLimit
    {
        bool IsIn(List<WavePreViewDTO> waves);
    }
}
