/*
 * Checks and records serial-number tracking for inventory move pick lines, working against the
 * shared unit of work passed in. UpdateInvSerialTrade gathers the serial numbers listed for one
 * move line, keeps only those still in New status for the same owner and SKU, and hands each one
 * to InvTransRecord to save its trade record. CheckInvMoveSerialControl checks, for serial-managed
 * SKUs under control codes 10 or 30, that a move line has exactly as many serial rows as its move
 * quantity, and throws a BusinessException otherwise.
 */
using Autofac;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.ViewModels.Inv;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.NugetModels.InvModel;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using DbConcurrency = Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException;
using DbUpdate = Microsoft.EntityFrameworkCore.DbUpdateException;
using SCM.WMS7.Service.Common.BizModel.MessageModel;
using Newtonsoft.Json;
using SCM.WMS7.Service.Common.LicenseProcess;
using SCM.WMS7.Service.Common.WMSProcess;
using SCM.WMS7.Service.Common.WMSProcess.Model.Ob;
using SCM.WMS7.Service.Common.WMSProcess.Constant;
using SCM.WMS7.Service.Common.WMSProcess.Model.InvSub;
using SCM.WMS7.Service.Common.WMSProcess.Model.State;
using SCM.WMS7.Service.Common.WMSProcess.InvProcess;
using SCM.WMS7.DTO;
using Quantum.FrameWorkCore;

namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    /// 库存-Function
    /// </summary>
    public partial class InvFunction : BaseService
    {
        /// <summary>
        /// 更新库存SERIAL
        /// </summary>
        public void UpdateInvSerialTrade(inv_move_pick_detail InvMoveDetail, IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork)
        {
            InvTransRecord invTransRecord = unity.Resolve<InvTransRecord>();
            //启动自动化跟踪变更
            if (!_unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled)
            {
                // Turned on so EF Core notices edits to tracked entities without an explicit
                // DetectChanges call; the setting is left on for the rest of the shared context's
                // life.
                _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = true;
            }
            var _repository = unity.Resolve<CrudRepositoryBase>();
            /* serial明细中（inv_move_serial_detail)存在这2个单号的行 */
            var serialDetailList = _repository.GetByQuery<inv_move_serial_detail>(
                n => n.MOVE_ID.Equals(InvMoveDetail.MOVE_ID) && n.LINE_ID.Equals(InvMoveDetail.LINE_ID));
            // Several detail rows can carry the same serial, so Distinct keeps the list used in
            // the Contains filter free of repeats.
            var tempSerialList = serialDetailList.Select(inv => inv.SERIAL_NO).Distinct().ToList();
            /* 获取状态为新的，且存在于list中的serial */
            var serialList = _repository.GetByQuery<inv_serial>(n => n.SERIAL_STATUS.Equals(CommonStatus.New)
                   && tempSerialList.Contains(n.SERIAL_NO)
                   && n.OWNER_ID == InvMoveDetail.OWNER_ID
                   && n.SKU_ID == InvMoveDetail.SKU_ID);
            if (serialList != null)
            {
                // 处理
                foreach (var s in serialList)
                {
                    // Each matching serial is passed with the same unit of work and the same move
                    // line.
                    invTransRecord.SaveMoveInvSerialTrade(unity, _unitofWork, s, InvMoveDetail);
                }
            }
        }

        /// <summary>
        /// 检查行与SERIAL数量是否相同
        /// </summary>
        public void CheckInvMoveSerialControl(IWmsWorkContext unity, inv_move_pick_detail item, string serialContrl)
        {
            //10书入 30 调入
            List<string> serializeControls = new List<string>() { "10", "30" };
            var skuRuleRepository = unity.Resolve<CrudRepository<sku_rule>>();
            // The SKU rule is looked up by owner and SKU; a missing rule counts as not
            // serial-managed.
            var skus = skuRuleRepository.GetByID(item.OWNER_ID, item.SKU_ID);
            //判断有序列号，并且单据类型为调入入库单，采购入库单
            bool IS_SERIAL = false;
            if (skus != null && skus.IS_SERIAL == "Y")
            {
                IS_SERIAL = true;
            }
            // Both conditions must hold: the control code is 10 or 30, and the SKU is
            // serial-managed.
            if (serializeControls.Contains(serialContrl) & IS_SERIAL)
            {
                var serialList = unity.Resolve<CrudRepository<inv_move_serial_detail>>().GetByQuery(
                   n => n.MOVE_ID.Equals(item.MOVE_ID) && n.LINE_ID.Equals(item.LINE_ID), asNoTracking: false);

                if (serialList.Any())
                {
                    // For example, with MOVE_QTY 5 and 4 serial rows, Inv_000096 is thrown with 4
                    // and "5" in the message.
                    if (serialList.Count() != item.MOVE_QTY)
                    {
                        throw new BusinessException(string.Format(C.R("Inv_000096"), item.OWNER_ID, item.MOVE_ID, item.LINE_ID, item.SKU_ID, serialList.Count(), item.MOVE_QTY.Value.ToString("F0")));
                    }
                }
                else
                {
                    // A serial-managed line with no serial rows at all fails with this separate
                    // message.
                    throw new BusinessException(string.Format(C.R("Inv_000097"), item.OWNER_ID, item.MOVE_ID, item.LINE_ID, item.SKU_ID));
                }
            }
        }
    }
}
