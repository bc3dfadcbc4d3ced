/*
 * Loads wave records for the given WAVE_ID values and maps them to WaveEditDTO for the
 * operation-limit checks. It uses no shipping cache and relies on the inherited
 * GetUnPassCalibrationIds.
 */
using SCM.WMS7.DTO.Edit;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Util;
using Quantum.Framework;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.Common.OperationCheckRule
{
    public class WaveDTOOperationLimitProcessor : OperationLimitAbstratorProcessor<WaveEditDTO>
    {
        public WaveDTOOperationLimitProcessor(IWmsWorkContext unity, CrudRepositoryBase repo, CacheOwnerInfo cacheOwnerInfo, OpertaionLimitResult opertaionLimitResult) : base(unity, repo, cacheOwnerInfo, opertaionLimitResult)
        {

        }
        protected override string IdField => "WAVE_ID";

        protected override List<WaveEditDTO> GetData(List<string> ids)
        {
            // Result blocks until the asynchronous query finishes. An id with no matching wave
            // produces no DTO.
            return WmsAutoMapper.Mapper.Map<List<wave>, List<WaveEditDTO>>(repo.GetByQueryAsync<wave>(x => ids.Contains(x.WAVE_ID), true, true).Result);
        }
    }
}
