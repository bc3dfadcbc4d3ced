/*
 * Builds SerialDetail entries for an inventory move from a location, its pick details and
 * inventory rows.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.Serial
{
    /// <summary>
    /// 移库的序列号处理器
    /// </summary>
    public interface IInvMoveSerialProcessor
    {
        List<SerialDetail> GenerateDetails(string loc, List<inv_move_pick_detail> picks, List<vinventory> vinvs);
    }
}
