/*
 * Declares data insulate members to save one item with its RuleSetValue list, delete by ids, and
 * link an item to a role or a user, each link returning a string. The interface carries the
 * System.ServiceModel ServiceContract attribute.
 */
using SCM.WMS7.DTO.Edit;
using System.Collections.Generic;
using Quantum.FrameWorkCore.WebUI;
using System.ServiceModel;

namespace SCM.WMS7.Service.IService
{
    [ServiceContract]
    public interface IDataInsulateService
    {
        /// <summary>
        /// RuleSetValue is imported from Quantum.FrameWorkCore.WebUI, so this signature depends on
        /// that namespace.
        /// </summary>
        void SaveDataInsulate(DataInsulateEditDTO dataInsulateDTO, List<RuleSetValue> qtRuleSetValues);

        void DeleteDataInsulate(List<string> ids);

        string SaveDataInsulateRole(string diID, string roleID);

        string SaveDataInsulateUser(string diID, string userID);

    }
}
