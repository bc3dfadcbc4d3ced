/*
 * Declares a processor that turns a ConsumablesHistoryGenrateData request into consumables_history
 * records.
 */
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Consumables
{
    public interface IGenerateConsumablesHistoryProcessor
    {
        List<consumables_history> Generate(ConsumablesHistoryGenrateData request);
    }
}
