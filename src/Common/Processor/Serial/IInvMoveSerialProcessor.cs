/*
 * Builds serial detail rows for an inventory move from a location string, inv_move_pick_detail
 * rows and vinventory rows, and returns them as a list of SerialDetail DTOs.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.Serial
{
    public interface IInvMoveSerialProcessor
    {
        /// <summary>
        /// 根据lpn，move明细数据，库存数据，产生序列号明细数据，
        /// 由于外面调用的地方没有序列号信息，更新完序列号信息已保存，进行该方法由外面自己保存
        /// </summary>
        List<SerialDetail> GenerateDetails(string loc, List<inv_move_pick_detail> picks, List<vinventory> vinvs);
    }
}
