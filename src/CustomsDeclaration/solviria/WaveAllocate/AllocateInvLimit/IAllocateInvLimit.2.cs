/*
 * Declares an inventory limit. It takes a SKU id, one inventory row and distribution infos, and
 * returns a list of distribution infos.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound.Wave;
using System.Collections.Generic;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateInvLimit
{
    public interface IAllocateInvLimit
    {
        List<WaveOrderDistributeInfo> GetLimitDatas(string skuId, vinventory inv, List<WaveOrderDistributeInfo> data);
    }
}
