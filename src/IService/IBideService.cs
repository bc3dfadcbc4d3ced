using SCM.Contract.WebWork;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Wave pick lookup service.
    /// </summary>
    public interface IBideService
    {
        /// <summary>
        /// 拣货 查询任务所含信息
        /// </summary>
        /// <param name="WaveId"></param>
        /// <param name="Loc"></param>
        /// <param name="SkuId"></param>
        /// <param name="ExternalLotId"></param>
        /// <param name="NextLoc"></param>
        /// <param name="NextSku"></param>
        /// <param name="SortField"></param>
        /// <param name="NextBol">是否查询前后商品</param>
        /// <returns></returns>
        BDWaveQueryDTO SerachWavePickInfo(string WaveId, string Loc, string SkuId, string ExternalLotId, bool NextLoc, bool NextSku, string SortField,bool NextBol);
    }
}
