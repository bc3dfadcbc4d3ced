/*
 * Init takes an assembly id, and SetProcessData takes serials per assembly pick detail, either as
 * edit DTOs or as plain strings; the parameterless CreateSerials returns assembly_serial_detail
 * entities.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.Serial
{
    public interface IAssemblySerialProcessor
    {
        void Init(string assemblyId);
        void SetProcessData(Dictionary<assembly_pick_detail, List<AssemblySerialDetailEditDTO>> data);
        void SetProcessData(Dictionary<assembly_pick_detail, List<string>> serials);
        List<assembly_serial_detail> CreateSerials();
    }
}
