using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using System.Collections.Generic;
using System.ServiceModel;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 数据隔离服务
    /// </summary>
    [ServiceContract]
    public interface IDataInsulateService
    {
        /// <summary>
        /// 保存数据隔离
        /// </summary>
        /// <param name="dataInsulateDTO"></param>
        /// <param name="qtRuleSetValues"></param>
        void SaveDataInsulate(DataInsulateEditDTO dataInsulateDTO, List<RuleSetValue> qtRuleSetValues);
        /// <summary>
        /// 删除数据隔离
        /// </summary>
        /// <param name="ids"></param>
        void DeleteDataInsulate(List<string> ids);
        /// <summary>
        /// 数据隔离分配角色
        /// </summary>
        /// <param name="diID"></param>
        /// <param name="roleID"></param>
        string SaveDataInsulateRole(string diID, string roleID);
        /// <summary>
        /// 数据隔离分配用户
        /// </summary>
        /// <param name="diID"></param>
        /// <param name="userID"></param>
        string SaveDataInsulateUser(string diID, string userID);
    }
}
