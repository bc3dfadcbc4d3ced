/*
 * Declares three delegate signatures on the partial container service. Every one takes the
 * logged-in user, a userssid string and a warehouse configuration DTO. Two of them return a list
 * of SyncResult, and one returns pick-detail query DTOs.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CommonModels.DTO;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Config.Log;
using SCM.WMS7.Model.Constants;
using SCM.WMS7.Model.Constants.Outbound;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Config.Message;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Stockup;
using SCM.WMS7.Service.Tools.FTPTool;
using SCM.WMS7.Service.Tools.LogTool;
using SCM.WMS7.Service.Tools.OutCountTool;
using SCM.WMS7.Service.Tools.PickTool;
using SCM.WMS7.Service.Tools.RFTool;
using SCM.WMS7.Service.Tools.StockupTool;
using SCM.WMS7.Service.Tools.UserTool;
using System.Collections.Generic;
using System.Transactions;
using SCM.WMS7.DTO.Message;
using SCM.WMS7.Model.Config.Tool;
using SCM.WMS7.Service.Tools.WMS7Config;
using SCM.RoleManage.DTO;
using Nest;

namespace SCM.WMS7.Service.Outbound
{
    /// <summary>
    /// 出库装箱单服务实现
    /// </summary>
    public partial class ShippingContainerService : BaseService, IShippingContainerService
    {
        /// <summary>
        /// Fits a method that takes container ids plus pick-detail and stockup-detail entity rows
        /// and returns SyncResult entries.
        /// </summary>
        delegate List<SyncResult> BuildContainerDelegate(List<string> containerids, List<shipping_pick_detail> pickDetails, List<shipping_stockup_detail> stockupModelList, DTO_LOGIN_USER_INFO loginUser, string userssid, SCM.RoleManage.DTO.WHConfigQueryDTO wh);

        /// <summary>
        /// Fits a method that takes pick-detail query DTOs and a string-to-string map named
        /// dicskuPickType and returns SyncResult entries.
        /// </summary>
        delegate List<SyncResult> StockupExecByOrderDelegate(List<ShippingPickDetailQueryDTO> pickList, Dictionary<string, string> dicskuPickType, DTO_LOGIN_USER_INFO loginUser, string userssid, SCM.RoleManage.DTO.WHConfigQueryDTO wh);

        /// <summary>
        /// Fits a method that turns stockup-detail entity rows into pick-detail query DTOs.
        /// </summary>
        delegate List<ShippingPickDetailQueryDTO> StockupExecGrpSkuDelegate(List<shipping_stockup_detail> stockupList, DTO_LOGIN_USER_INFO loginUser, string userssid, SCM.RoleManage.DTO.WHConfigQueryDTO wh);
    }
}
