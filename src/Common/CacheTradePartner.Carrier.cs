/*
 * Caches carrier rows by carrier ID for one work context and queries the repository only for IDs
 * not yet held. GetCarrier serves hits from the dictionary; on a miss it sends the ID through
 * AddCarrier, which merges the query's rows into the same dictionary.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// 三方缓存
    /// </summary>
    public class CacheTradePartner
    {
        /// <summary>
        /// 工作上下文
        /// </summary>
        private readonly IWmsWorkContext _unity;
        private readonly CrudRepositoryBase _crud;
        private Dictionary<string, carrier> _carrierDic;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="unity">工作上下文</param>
        public CacheTradePartner(IWmsWorkContext unity)
        {
            _unity = unity;
            // The repository is resolved once here and reused for every lookup.
            _crud = _unity.Resolve<CrudRepositoryBase>();
            _carrierDic = new Dictionary<string, carrier>();
        }

        /// <summary>
        /// 获取承运商
        /// </summary>
        /// <param name="carrierId">承运商编号</param>
        /// <returns>承运商</returns>
        public carrier GetCarrier(string carrierId)
        {
            if (string.IsNullOrEmpty(carrierId))
            {
                return null;
            }
            if (!_carrierDic.ContainsKey(carrierId))
            {
                // A miss queries only this one ID; AddCarrier takes a list so it can merge several
                // rows.
                AddCarrier(new List<string> { carrierId });
            }
            if (_carrierDic.ContainsKey(carrierId))
            {
                return _carrierDic[carrierId];
            }
            // IDs with no row are not remembered, so each call for such an ID queries again.
            return null;
        }

        /// <summary>
        /// 添加承运商
        /// </summary>
        /// <param name="carrierIds">承运商编号</param>
        private void AddCarrier(List<string> carrierIds)
        {
            var list = _crud.GetByQuery<carrier>(q => carrierIds.Contains(q.CARRIER_ID));
            foreach (var item in list)
            {
                // Rows whose ID is already cached are skipped, so duplicates cannot make Add
                // throw.
                if (!_carrierDic.ContainsKey(item.CARRIER_ID))
                {
                    _carrierDic.Add(item.CARRIER_ID, item);
                }
            }
        }
    }
}
