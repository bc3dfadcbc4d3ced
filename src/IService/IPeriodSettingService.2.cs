/*
 * Declares period setting operations keyed by a string id: search by parameters, get one record,
 * create from an edit DTO, and delete.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.Exceptions;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IPeriodSettingService
    {
        List<period_setting> Search(SearchParameters searchParameters);

        void Create(PeriodSettingEditDTO editDto);

        void Delete(string periodSettingId);

        period_setting Get(string periodSettingId);
    }
}
