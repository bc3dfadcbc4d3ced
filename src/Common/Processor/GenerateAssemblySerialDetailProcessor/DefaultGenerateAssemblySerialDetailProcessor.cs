/*
 * Default serial-detail generator for assembly pick details whose two GenerateDatas overloads both
 * return null. Because they are virtual, a subclass can supply real generation.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.AssemblyProcessor;
using SCM.WMS7.Service.Common.Processor.GenerateAssemblyOrderProcessor;

namespace SCM.WMS7.Service.Common.Processor.GenerateAssemblySerialDetailProcessor
{
    public class DefaultGenerateAssemblySerialDetailProcessor : IGenerateAssemblySerialDetailProcessor
    {
        public virtual Dictionary<assembly_pick_detail, List<AssemblySerialDetailEditDTO>> GenerateDatas(List<assembly_pick_detail> assemblyPickDetails)
        {
            // Returns null rather than an empty dictionary, whatever the input.
            return null;
        }

        public virtual Dictionary<assembly_pick_detail, List<AssemblySerialDetailEditDTO>> GenerateDatas(AssemblyDetailList assemblyDetail)
        {
            // Like the list overload, returns null for any assembly detail.
            return null;
        }

    }
}
