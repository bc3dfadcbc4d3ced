/*
 * Extends the allocate data processor with a setter for the inventory list to allocate from.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.Allocate
{
    public interface IAllocateDataProcessorByInv : IAllocateDataProcessor
    {
        void SetInventory(List<vinventory> invs);
    }
}
