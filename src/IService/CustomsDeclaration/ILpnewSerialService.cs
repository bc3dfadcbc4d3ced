/*
 * Declares record operations for tt_lpnew_serial. Reads return the model type, writes take
 * LpnewSerialEditDTO, and Delete takes a list of strings.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService.CustomsDeclaration
{
    public interface ILpnewSerialService
    {
        List<tt_lpnew_serial> Search(SearchParameters search);
        tt_lpnew_serial Get(string id);
        void Create(LpnewSerialEditDTO editDto);
        void Edit(LpnewSerialEditDTO editDto);
        //批量生成超额序列号托盘数据
        List<object> BatchCreate(List<LpnewSerialEditDTO> editDto);
        /// <summary>
        /// This takes plain strings, not the edit DTOs that its parameter name suggests.
        /// </summary>
        void Delete(List<string> editDto);
    }
    
}
