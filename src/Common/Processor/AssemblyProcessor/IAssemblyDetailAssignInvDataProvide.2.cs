/*
 * Supplies the IAssignInv for a given assembly BOM detail, alongside a parameterless Validate
 * method.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv;

namespace SCM.WMS7.Service.Common.Processor.AssemblyProcessor
{
    public interface IAssemblyDetailAssignInvDataProvide
    {
        /// <summary>
        /// 对应IAssemblyDetailAssignQtyDataProvide,传递相应的with，没有传则验证逻辑中的寻库查询默认全库
        /// </summary>
        void Validate();

        IAssignInv GetAssignInv(assembly_bom_detail detail);
    }
}
