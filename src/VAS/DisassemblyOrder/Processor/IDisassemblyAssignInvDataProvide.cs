/*
 * Declares validation and retrieval of the IAssignInv that disassembly stockup uses to assign
 * inventory.
 */
using SCM.WMS7.Service.Inv;

namespace SCM.WMS7.Service.VAS.DisassemblyOrder.Processor
{
    /// <summary>
    /// 拆卸-加工-备库存分配方式提供者
    ///<para></para>
    /// 所有属性都是lazy
    /// </summary>
    public interface IDisassemblyAssignInvDataProvide
    {
        void Validate();

        IAssignInv GetAssignInv();
    }
}
