/*
 * Holds four helpers of the inventory service. The first fills blank lot attributes on a count
 * detail row with values from a scan, without overwriting anything already set. The second loads a
 * count's stored filter constraints as edit DTOs sorted by line. The third keeps or restores a
 * saved copy of the count query text. The fourth logs an inventory adjustment confirmation event
 * on a scoped background task.
 */
namespace SCM.WMS7.Service
{
    using AutoMapper;
    using Dapper;
    using Microsoft.AspNetCore.Http;
    using Microsoft.EntityFrameworkCore;
    using Quantum.Framework;
    using Quantum.FrameWorkCore;
    using Quantum.FrameWorkCore.BaseClass;
    using Quantum.FrameWorkCore.BaseClass.Service;
    using Quantum.FrameWorkCore.CommonModels;
    using Quantum.FrameWorkCore.EFEx;
    using Quantum.FrameWorkCore.EFExtensions;
    using Quantum.FrameWorkCore.ExceptionEx;
    using Quantum.FrameWorkCore.Extensions;
    using Quantum.FrameWorkCore.JsonEx;
    using Quantum.FrameWorkCore.UserSession;
    using Quantum.FrameWorkCore.WebUI;
    using SCM.RoleManage.DTO;
    using SCM.WMS7.DTO;
    using SCM.WMS7.DTO.Cloud.Message;
    using SCM.WMS7.DTO.Configuration;
    using SCM.WMS7.DTO.Edit;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.DTO.Invs;
    using SCM.WMS7.DTO.Other;
    using SCM.WMS7.DTO.Reports;
    using SCM.WMS7.Model.Common;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.Common;
    using SCM.WMS7.Service.Common.EFEx;
    using SCM.WMS7.Service.Inv;
    using SCM.WMS7.Service.OperationLog;
    using SCM.WMS7.Service.Tools;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Reflection;

    public partial class InvInfoService : BaseService, SCM.WMS7.Service.IService.IOutboundInfoService
    {
        /// <summary>
        /// Merges scan values into the detail row; a field already holding a value always wins, so
        /// repeated calls never change it. For example, with LOT "A1" on the row and scanInfo.lot
        /// "B2", LOT stays "A1"; with LOT "" it becomes "B2".
        /// </summary>
        private void FillInvCountDetailLotAttribute(SCM.WMS7.Model.Models.inv_count_detail invCountDetail, InvCountScanPara scanInfo)
        {
            // String fields use IsNullOrWhiteSpace, so a value of only spaces counts as blank and
            // is replaced.
            invCountDetail.LPN_ID = string.IsNullOrWhiteSpace(invCountDetail.LPN_ID) ? scanInfo.lpnId : invCountDetail.LPN_ID;

            invCountDetail.LOT = string.IsNullOrWhiteSpace(invCountDetail.LOT) ? scanInfo.lot : invCountDetail.LOT;

            invCountDetail.CASE_ID = string.IsNullOrWhiteSpace(invCountDetail.CASE_ID) ? scanInfo.caseid : invCountDetail.CASE_ID;

            invCountDetail.EXTERNAL_LOT = string.IsNullOrWhiteSpace(invCountDetail.EXTERNAL_LOT) ? scanInfo.externallot : invCountDetail.EXTERNAL_LOT;

            // The dates, and LOT_ATTR26 through LOT_ATTR30 below, are compared only to null, so
            // any non-null value on the row is kept.
            invCountDetail.PRODUCE_DATE = invCountDetail.PRODUCE_DATE == null ? scanInfo.producedate : invCountDetail.PRODUCE_DATE;

            invCountDetail.EXPIRE_DATE = invCountDetail.EXPIRE_DATE == null ? scanInfo.expiredate : invCountDetail.EXPIRE_DATE;

            invCountDetail.LOT_ATTR01 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR01) ? scanInfo.lotattr01 : invCountDetail.LOT_ATTR01;

            invCountDetail.LOT_ATTR02 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR02) ? scanInfo.lotattr02 : invCountDetail.LOT_ATTR02;

            invCountDetail.LOT_ATTR03 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR03) ? scanInfo.lotattr03 : invCountDetail.LOT_ATTR03;

            invCountDetail.LOT_ATTR04 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR04) ? scanInfo.lotattr04 : invCountDetail.LOT_ATTR04;

            invCountDetail.LOT_ATTR05 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR05) ? scanInfo.lotattr05 : invCountDetail.LOT_ATTR05;

            invCountDetail.LOT_ATTR06 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR06) ? scanInfo.lotattr06 : invCountDetail.LOT_ATTR06;

            invCountDetail.LOT_ATTR07 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR07) ? scanInfo.lotattr07 : invCountDetail.LOT_ATTR07;

            invCountDetail.LOT_ATTR08 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR08) ? scanInfo.lotattr08 : invCountDetail.LOT_ATTR08;

            invCountDetail.LOT_ATTR09 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR09) ? scanInfo.lotattr09 : invCountDetail.LOT_ATTR09;

            invCountDetail.LOT_ATTR10 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR10) ? scanInfo.lotattr10 : invCountDetail.LOT_ATTR10;

            invCountDetail.LOT_ATTR11 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR11) ? scanInfo.lotattr11 : invCountDetail.LOT_ATTR11;

            invCountDetail.LOT_ATTR12 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR12) ? scanInfo.lotattr12 : invCountDetail.LOT_ATTR12;

            invCountDetail.LOT_ATTR13 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR13) ? scanInfo.lotattr13 : invCountDetail.LOT_ATTR13;

            invCountDetail.LOT_ATTR14 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR14) ? scanInfo.lotattr14 : invCountDetail.LOT_ATTR14;

            invCountDetail.LOT_ATTR15 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR15) ? scanInfo.lotattr15 : invCountDetail.LOT_ATTR15;

            invCountDetail.LOT_ATTR16 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR16) ? scanInfo.lotattr16 : invCountDetail.LOT_ATTR16;

            invCountDetail.LOT_ATTR17 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR17) ? scanInfo.lotattr17 : invCountDetail.LOT_ATTR17;

            invCountDetail.LOT_ATTR18 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR18) ? scanInfo.lotattr18 : invCountDetail.LOT_ATTR18;

            invCountDetail.LOT_ATTR19 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR19) ? scanInfo.lotattr19 : invCountDetail.LOT_ATTR19;

            invCountDetail.LOT_ATTR20 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR20) ? scanInfo.lotattr20 : invCountDetail.LOT_ATTR20;

            invCountDetail.LOT_ATTR21 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR21) ? scanInfo.lotattr21 : invCountDetail.LOT_ATTR21;

            invCountDetail.LOT_ATTR22 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR22) ? scanInfo.lotattr22 : invCountDetail.LOT_ATTR22;

            invCountDetail.LOT_ATTR23 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR23) ? scanInfo.lotattr23 : invCountDetail.LOT_ATTR23;

            invCountDetail.LOT_ATTR24 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR24) ? scanInfo.lotattr24 : invCountDetail.LOT_ATTR24;

            invCountDetail.LOT_ATTR25 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR25) ? scanInfo.lotattr25 : invCountDetail.LOT_ATTR25;

            invCountDetail.LOT_ATTR26 = invCountDetail.LOT_ATTR26 == null ? scanInfo.lotattr26 : invCountDetail.LOT_ATTR26;

            invCountDetail.LOT_ATTR27 = invCountDetail.LOT_ATTR27 == null ? scanInfo.lotattr27 : invCountDetail.LOT_ATTR27;

            invCountDetail.LOT_ATTR28 = invCountDetail.LOT_ATTR28 == null ? scanInfo.lotattr28 : invCountDetail.LOT_ATTR28;

            invCountDetail.LOT_ATTR29 = invCountDetail.LOT_ATTR29 == null ? scanInfo.lotattr29 : invCountDetail.LOT_ATTR29;

            invCountDetail.LOT_ATTR30 = invCountDetail.LOT_ATTR30 == null ? scanInfo.lotattr30 : invCountDetail.LOT_ATTR30;

            invCountDetail.FACTORY_CODE = string.IsNullOrWhiteSpace(invCountDetail.FACTORY_CODE) ? scanInfo.factorycode : invCountDetail.FACTORY_CODE;
            invCountDetail.STORAGE_LOCATION = string.IsNullOrWhiteSpace(invCountDetail.STORAGE_LOCATION) ? scanInfo.storagelocation : invCountDetail.STORAGE_LOCATION;
            invCountDetail.KEY_LOT = string.IsNullOrWhiteSpace(invCountDetail.KEY_LOT) ? scanInfo.keylot : invCountDetail.KEY_LOT;

            // SKU_PROPERTY gets a two-level default: the row's value, else the scan's value, else
            // "OK". A row and scan both blank or whitespace give "OK"; a blank row and a scan
            // value "DMG" give "DMG".
            invCountDetail.SKU_PROPERTY = string.IsNullOrWhiteSpace(invCountDetail.SKU_PROPERTY) ? string.IsNullOrWhiteSpace(scanInfo.skuproperty) ? "OK" : scanInfo.skuproperty : invCountDetail.SKU_PROPERTY;

            invCountDetail.RECEIPT_ID = string.IsNullOrWhiteSpace(invCountDetail.RECEIPT_ID) ? scanInfo.receiptid : invCountDetail.RECEIPT_ID;
        }

        /// <summary>
        /// Maps each stored inv_count_constraint_detail of one count to a ConstraintsDetailEditDTO,
        /// renaming filter columns to the DTO's names (FILTER_TABLE to TABLE_NAME_SC, LOGIC to
        /// CONDITIONS, and so on).
        /// </summary>
        public List<ConstraintsDetailEditDTO> GetInvCountConstraintDetais(string invCountId)
        {
            List<inv_count_constraint_detail> symResult = _repo.GetByQuery<inv_count_constraint_detail>(c => c.INVCOUNT_ID == invCountId);

            // With no rows a new empty list is returned, so callers never get null.
            if (symResult.Count == 0)
            {
                return new List<ConstraintsDetailEditDTO>();
            }
            // LINE_ID is read with .Value, so every row must have a line number; a null one throws
            // InvalidOperationException. Sorting by LINE_ID happens after projection, so rows
            // stored as 3, 1, 2 come back as 1, 2, 3.
            return symResult.Select(c => new ConstraintsDetailEditDTO()
            {
                WH_ID = c.WH_ID,
                LINE_ID = c.LINE_ID.Value,
                TABLE_NAME_SC = c.FILTER_TABLE,
                TABLE_FIELD = c.FILTER_FIELD,
                GROUP = c.FILTER_GROUP,
                OPERATOR = c.OPERATOR,
                VALUE = c.FILTER_VALUE,
                CONDITIONS = c.LOGIC
            }).OrderBy(c => c.LINE_ID).ToList();
        }

        /// <summary>
        /// Works as a one-time snapshot plus restore on the countSql and originalInvSql state.
        /// While originalInvSql is null, empty or whitespace, the current countSql is saved into
        /// it; once it holds text, each call puts that saved text back into countSql, undoing any
        /// later changes to countSql.
        /// </summary>
        public void RestoreInvSql()
        {
            if (!string.IsNullOrWhiteSpace(originalInvSql))
            {
                countSql = originalInvSql;
            }
            else
            {
                // If countSql is itself blank here, the snapshot stays blank and the next call
                // saves again instead of restoring.
                originalInvSql = countSql;
            }
            
        }

        /// <summary>
        /// Logs an event for a confirmed adjustment without making the caller wait for the write.
        /// </summary>
        private void SendInvAdjConfirmMessage(inv_adj invAdj)
        {
            // The user, session id and JSON payload are all taken here, before the task starts,
            // and captured by the lambda, so the logged data matches the call time even if invAdj
            // is changed afterwards.
            DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
            string userssid = UserContext.GetUserSessionID();
            // The entity is mapped to InvAdjEditDTO first, so the logged JSON has the DTO's shape,
            // not the entity's.
            InvAdjEditDTO invAdjDetail = WmsAutoMapper.Mapper.Map<InvAdjEditDTO>(invAdj);
            string data = JsonConvert.JsonSerializer(invAdjDetail, false);
            ScopedTask.Run(taskUnity =>
            {
                // Only the warehouse is resolved inside the task, from the scoped taskUnity it
                // supplies; the four nulls fill optional parameters of SaveEventLog.
                MessageTool.SaveEventLog("WMS", C.R("库存调整确认"), data, user, userssid, null, null, null, null, CommonMethod.GetWh(taskUnity));
            });
        }

    }
}
