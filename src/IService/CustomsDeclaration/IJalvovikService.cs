/*
 * Declares one operation that saves serial-number receipt details and receives them, returning a
 * list of sync results.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService.CustomsDeclaration
{
    public interface IJalvovikService
    {
        /// <summary>
        /// s일련번호 입고등록
        /// </summary>
        List<SyncResult> SerialSaveAndReceiving(List<ReceiptSerialDetailEditDTO> datas);
    }
}
