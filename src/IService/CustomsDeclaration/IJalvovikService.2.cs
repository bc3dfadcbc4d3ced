/*
 * Public contract that saves serial-number receipt details and receives them in a single call.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service.IService.CustomsDeclaration
{
    /// <summary>
    /// The whole batch of serial detail edits yields one list of SyncResult values.
    /// </summary>
    public interface IJalvovikService
    {
        /// <summary>
        /// 序列号明细保存收货
        /// </summary>
        /// <param name="datas"></param>
        /// <returns></returns>
        List<SyncResult> SerialSaveAndReceiving(List<ReceiptSerialDetailEditDTO> datas);
    }
}
