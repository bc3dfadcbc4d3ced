/*
 * Receives the disassembly pick details for a cancel pick, each mapped to a decimal quantity.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.VAS.DisassemblyOrder.Processor
{
    public interface IDisassemblyCancelPickDataProvide
    {
        void SetProcessData(Dictionary<disassembly_pick_detail, decimal> processData);
    }
}
