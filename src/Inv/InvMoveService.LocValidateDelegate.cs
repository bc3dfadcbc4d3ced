using Quantum.FrameWorkCore.CommonModels;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    /// 移库
    /// </summary>
    public partial class InvMoveService : IInvMoveService
    {
        /// <summary>
        /// 目标库位校验
        /// </summary>
        public delegate PutawayLocValid LocValidateDelegate(string loc, inv_move_detail detail, putaway_rule_detail item, sku skumodel, DTO_LOGIN_USER_INFO loginUser, string userssid, WHConfigQueryDTO whModel);
    }
}
