/*
 * Declares search, lookup, create, edit and delete for tt_lpnew_serial rows, with writes taking
 * LpnewSerialEditDTO.
 */
using Quantum.Applications;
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

        /// <summary>
        /// Unlike Create, the batch form returns a list of untyped objects.
        /// </summary>
        List<object> BatchCreate(List<LpnewSerialEditDTO> editDto);

        /// <summary>
        /// Despite its name, editDto here is a list of string IDs.
        /// </summary>
        void Delete(List<string> editDto);
    }
}
