/*
 * The work context comes in through SetUnity rather than through Exceute, which takes a putaway
 * detail and a location string.
 */
using Quantum.Framework;
using SCM.WMS7.Model.Models;


namespace SCM.WMS7.Service.Common.PutawayLoc
{
     /// <summary>
     /// 收货上架逻辑处理类 
     /// </summary>
    public interface IPutawayDetailSuggestLocProcess
    {
        void SetUnity(IWmsWorkContext unity);

        void Exceute(putaway_detail putawayDetail, string loc);
    }
}
