/*
 * Declares search, batch delete by id list, save from an edit DTO and get-by-id for temperature
 * acquisition records; deletes return a list of SyncResult and a save returns one.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface ITemperatureAcqService
    {
        List<temperature_acquisition> GetTemperatureAcquisition(SearchParameters searchParameters);
        List<SyncResult> DeleteTemperatureAcquisition(List<string> ids);
        SyncResult SaveTemperatureAcquisition(TemperatureAcquisitionEditDTO tempAcqEditDto);
        temperature_acquisition GetTemperatureAcquisitionById(string id);
    }
}
