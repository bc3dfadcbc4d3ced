/*
 * Hands the disassembly pick step the list of disassembly pick details it will process.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.VAS.DisassemblyOrder.Processor
{
    /// <summary>
    /// 拆卸-拣货-数据提供者
    /// </summary>
    public interface IDisassemblyPickDataProvide
    {
        void SetProcessData(List<disassembly_pick_detail> picks);
    }
}
