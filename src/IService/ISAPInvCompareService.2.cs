/*
 * Declares an inventory comparison that returns detail lines, and a lot check on pick details
 * given as one id string.
 */
using SCM.WMS7.DTO.CustomsDeclaration.RALBENO;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface ISAPInvCompareService
    {
        List<InvCompareDetail> GetDataList(InvCompare invCompare);

        void CheckPickDetailLot(string ids);
    }
}
