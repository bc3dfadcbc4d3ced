/*
 * Hands disassembly cancel-pick processing its pick details, each paired with a decimal amount,
 * through one setter.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.VAS.DisassemblyOrder.Processor
{
    /// <summary>
    /// 拆卸-取消拣货-数据提供者
    /// </summary>
    public interface IDisassemblyCancelPickDataProvide
    {
        void SetProcessData(Dictionary<disassembly_pick_detail, decimal> processData);
    }
}
