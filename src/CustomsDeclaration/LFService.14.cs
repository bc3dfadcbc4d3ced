/*
 * Exposes thin entry points that pass work to other components: a pick-quantity update through
 * PrivateSysBaseService, full and incremental backups through BackupOperation, and a hex
 * conversion through PrinterHost. Most methods only forward their argument and return the callee's
 * result unchanged. IsNeedCallWMS is the one method with its own logic: it reads a setting and
 * turns it into a Y/N flag. No state is shared between the methods, and no call order is required.
 */
using System;
using Dapper;
using Quantum.FrameWorkCore.BaseClass.Extension.Common;
using Quantum.FrameWorkCore.BaseClass.Extension.Encryption;
using Quantum.FrameWorkCore.BaseClass.Model;
using Quantum.FrameWorkCore.BaseClass.Repository;
using Quantum.FrameWorkCore.BaseClass.Response;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.Application.WebApi.Api.Controllers.Attributes;
using SCM.Contract.Configration.IService;
using SCM.Contract.Message;
using SCM.Contract.Message.EnumExtensions;
using SCM.Contract.WebWork.IService;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Common.Extensions;
using SCM.WMS7.DTO.Api.Dto.Model;
using SCM.WMS7.DTO.Api.Dto.View.Common;
using SCM.WMS7.DTO.Common.Extensions;
using SCM.WMS7.DTO.Customization.LF;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.DBModels;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Implement;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Server;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using SCM.WMS7.DTO.Api.Common.Http;
using SCM.WMS7.DTO.Api.Dto.Query;
using SCM.WMS7.DTO.Api.Receipt;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Other;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using SCM.WMS7.Model.Enums;
using SCM.WMS7.Service.Base.BaseService.Pda;
using SCM.WMS7.Service.Base.BaseService.Print;
using Newtonsoft.Json.Linq;
using SCM.WMS7.DTO.AdoDto;
using SCM.WMS7.DTO.Api.Dto.AppView.DataView;
using SCM.WMS7.DTO.Api.Dto.AppView.DataView.Main;
using SCM.WMS7.DTO.Api.Dto.AppView.Define;
using SCM.WMS7.DTO.Api.Dto.Enum;
using SCM.WMS7.DTO.Api.Inventory.Stock;
using SCM.WMS7.DTO.Api.Shipping.Control;
using Quantum.FrameWorkCore.BaseClass.Extension.Pager;
using SCM.Contract.TMS7;
using SCM.WMS7.DTO.Customization.EIP;
using System.Dynamic;
using SCM.WMS7.DTO.Api.Dto.AppView.DataView.HandlingUnit;
using SCM.WMS7.DTO.Api.Receipt.Operations;
using SCM.WMS7.Service.ImplementAsync;
using SCM.WMS7.Service.ImplementAsync.Common;
using SCM.WMS7.DTO.Api.Dto.AppView.DataView.WorkingBench;
using SCM.WMS7.DTO.Customization.KML;
using SCM.Contract.WMS7.Entity;
using SCM.Contract.ConvertValue;
using FluentFTP;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LFService : BaseService, ILFService, IAppService
    {
        #region 生产装配托盘组托单


        #endregion

        #region 生产拆解工单

        #endregion

        #region 船务 接口 任务中使用的方法

        #endregion
        #region 出库 移动作业

        #endregion

        #region 入库通知接收拆分
        #endregion

        #region 出库订单接收扩展拆分

        #endregion

        #region 备货单接收拆分

        #endregion

        #region 入库确认拆分

        #endregion

        #region 出库反馈拆分

        #endregion

        #region 定时任务拆分

        #endregion

        #region 拣货单更新备货完成数并生成负库存记录
        /// <summary>
        /// Awaits the private system service and returns its status unchanged. There is no
        /// try/catch here, so any exception propagates to the caller.
        /// </summary>
        public async Task<SCM.WMS7.Model.Enums.ResponseStatus> StockupUpdatePickQty_SCNNXH_InvAdj()
        {
            var response = await PrivateSysBaseService.StockupUpdatePickQty_SCNNXH_InvAdj();
            return response;
        }
        #endregion

        #region 第一次备份
        /// <summary>
        /// Synchronous pass-through: the options go straight to BackupOperation.Backup, and its
        /// response is returned as is.
        /// </summary>
        public ApiResponse Backup(SCM.WMS7.DTO.Customization.LF.Backup.BackupOptions bop) {
            //传一个类型，一个值  类型为库存或出库单或入库单
            var response = BackupOperation.Backup(bop);

            return response;
        }
        #endregion

        #region 自上次备份 后明细迭代备份
        /// <summary>
        /// Has the same shape as Backup, but delegates to BackupOperation.SyncBackRec.
        /// </summary>
        public ApiResponse SyncBackupRec(SCM.WMS7.DTO.Customization.LF.Backup.BackupOptions bop)
        {
            //传一个类型，一个值  类型为库存或出库单或入库单
            var response = BackupOperation.SyncBackRec(bop);

            return response;
        }
        /// <summary>
        /// Has the same shape as SyncBackupRec, but delegates to BackupOperation.SyncBackShip.
        /// </summary>
        public ApiResponse SyncBackupShip(SCM.WMS7.DTO.Customization.LF.Backup.BackupOptions bop)
        {
            //传一个类型，一个值  类型为库存或出库单或入库单
            var response = BackupOperation.SyncBackShip(bop);

            return response;
        }
        #endregion

        #region AWC 相关接口
        /// <summary>
        /// AWC是否同步数据到WMS
        /// </summary>
        /// <returns></returns>
        public async Task<ApiResponse> IsNeedCallWMS()
        {
            var response = new ApiResponse();
            // The setting service is resolved on each call rather than held in a field.
            var iSetting = Wms7Business.Implement<ISettingService>();
            var key = SCM.WMS7.DTO.Customization.LF.ObjectAndData.AWCKey;
            // The same key is passed as both arguments, so the lookup is keyed twice by the AWC
            // key.
            var result = await iSetting.GetSettingValue(key, key);
            // When no setting record exists, the answer defaults to "Y", so a missing
            // configuration means syncing is needed.
            if (result.RecordCount == 0)
            {
                response.IsSuccess = true;
                response.Code = "0";
                response.Message = "是";
                response.Data = new { IsOK = "Y" };
                return response;

            }
            else
            {
                // The comparison is case-insensitive through ToUpper, so "y" and "Y" both give
                // "Y", while any other text, such as "N" or "1", gives "N". The null-forgiving
                // Extend assumes that a nonzero RecordCount always comes with Extend populated; a
                // null Extend or IS_USE throws here.
                var isOK = result.Extend!.IS_USE.ToUpper() == "Y" ? "Y" : "N";
                response.IsSuccess = true;
                response.Code = "0";
                // Message mirrors the flag ("是" for Y, "否" for N), while Code "0" and IsSuccess
                // stay the same in both branches.
                response.Message = isOK == "Y" ? "是" : "否";
                response.Data = new { IsOK = isOK }; ;
                return response;
            }


        }
        #endregion

        #region 同步数据

        #endregion


        #region 获取站点、打印机是否允许作业

        #endregion

        #region Code128 转16进制
        public ApiResponse Code128Host(string Data)
        {

            // PrinterHost.ToHex does the whole conversion; the input is not checked here.
            var response=PrinterHost.ToHex(Data);

            // Success is reported without any check on the conversion result, which is returned in
            // Data.
            return new ApiResponse { Code = "0", Message = "转换成功", IsSuccess = true, Data = response };
        }
        #endregion
    }
}
