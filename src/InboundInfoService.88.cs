using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.DTO.Edit;
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.ConstDefined;
using SCM.WMS7.DTO.WorkCommon;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.List;
using System.Linq.Expressions;
using SCM.RoleManage.DTO;
using SCM.Common.Helper;
using Newtonsoft.Json;
using SCM.WMS7.DTO.Query;
using Newtonsoft.Json.Linq;
using SCM.WMS7.DTO.BasicSearch;
using SCM.WMS7.Model.WmsEfExtension;
using Dapper;
using SCM.WMS7.Logic;
using SCM.WMS7.Service.Common.Processor;
using SCM.RoleManage.Model.Model;
using Quantum.Framework.Log;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// Inbound Info 服务实现类
    /// </summary>
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
		#region 收货
		#region 同步收货


		#region 直接收货

		/// <summary>
		/// 收货
		/// </summary>
		public delegate List<SyncResult> RecevingDelegate(object obj, DTO_LOGIN_USER_INFO loginUser, string userssid, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null, ReceiptOptions options = null);

		#endregion

		#endregion

		#region 取消收货

		/// <summary>
		/// 取消收货
		/// </summary>
		public delegate List<SyncResult> CancelReceivingDelegate(object obj, DTO_LOGIN_USER_INFO loginUser, string userssid, List<putaway_task_detail> cancelTasks, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null);

		#endregion

		#endregion

		#region 保存

		/// <summary>
		/// 保存
		/// </summary>
		public delegate List<SyncResult> SaveDelegate(object obj, DTO_LOGIN_USER_INFO loginUser, string userssid);

		/// <summary>
		/// 按仓库保存
		/// </summary>
		public delegate List<SyncResult> SaveWHDelegate(object obj, DTO_LOGIN_USER_INFO loginUser, string userssid, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null);

		#endregion

		#region QC

		/// <summary>
		/// 保存QC
		/// </summary>
		public delegate List<SyncResult> SaveQcDelegate(object obj, DTO_LOGIN_USER_INFO loginUser, string userssid, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null);

		/// <summary>
		/// 保存QC（可一键QC）
		/// </summary>
		public delegate List<SyncResult> SaveOneKeyQcDelegate(object obj, DTO_LOGIN_USER_INFO loginUser, string userssid, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null, bool isOneKeyQc = false);

		#region QC确认
		/// <summary>
		/// QC确认
		/// </summary>
		public delegate List<SyncResult> QcConfirmWHDelegate(object obj, DTO_LOGIN_USER_INFO loginUser, string userssid, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null, List<qc_detail> detail = null);


		#endregion
		#endregion





		#region 异步导入



		#region 导入

		/// <summary>
		/// 收货
		/// </summary>
		private delegate List<SyncResult> ImportReceivingDelegate(List<ReceiptDetailHistoryEditDTO> list, ReceivingParameter receivingParm, List<receipt> allReceiptList, List<receipt_detail> allDetails, List<receipt_detail_lot> allDetailLots, bool allowInsert, List<int> allowReceivingStatus, SysCodeSetting sysCodeSetting, DTO_LOGIN_USER_INFO loginUser, string userssid, SCM.RoleManage.DTO.WHConfigQueryDTO wh);

		#endregion



		#endregion
	}
}
