/*
 * Collects a key for each LPN detail row it is given, built as receipt id, a hyphen and line id,
 * and hands the list back through GetKeyIds. Exceute must run first, since until then GetKeyIds
 * returns null, and each later call replaces the list.
 */
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.CustomsDeclaration.Dalvavex.Receiving;
using SCM.WMS7.Service.Wms.InventoryManage;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.Dalvavex.Palletized
{
    /// <summary>
    /// 托重扫描后托盘是否需要额外叠盘扣减-叠盘处理
    /// 
    /// 处理因超额主动取整机会额外叠盘的问题
    /// </summary>
    public class AdditionalPalletizedProcess : IDataProcessor<receipt_detail_lpn>
    {
        List<string> keyIds;

        /// <summary>
        /// 处理
        /// </summary>
        /// <param name="data"></param>
        public void Exceute(List<receipt_detail_lpn> data)
        {
            keyIds = data.Select(x => x.RECEIPT_ID + "-" + x.LINE_ID).ToList();
        }

        /// <summary>
        /// 获取keyIds
        /// </summary>
        /// <returns></returns>
        public List<string> GetKeyIds()
        {
            return keyIds;
        }
    }
}
