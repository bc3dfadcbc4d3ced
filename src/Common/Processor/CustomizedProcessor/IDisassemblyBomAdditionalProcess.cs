using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.CustomizedProcessor
{
    /// <summary>Extra work on the lines a disassembly BOM change removed (e.g. DRADERA's DisassemblyBomAdditionalProcess).</summary>
    public interface IDisassemblyBomAdditionalProcess<T>
    {
        void Exceute(List<T> data);
    }
}
