/*
 * Saves a user-defined return-parameter setting for an owner's outbound operation setting
 * (SaveOpSettingUdf) or inbound one (SaveRpSettingUdf), and both methods follow the same path.
 * Each rejects a button-name clash, then either updates the record found by the DTO's GUID or
 * creates one, deriving its step code and inserting a matching step-list row at sequence 10. It
 * commits, re-resolves its crud objects from a new container, rebuilds the parent setting's
 * operation-flow text from the ordered step list, and commits again. The class's unity field is
 * shared and is replaced partway through each call.
 */
using AutoMapper;
using Dapper;
using Microsoft.AspNetCore.Http;
using Quantum.EASYPOST.API;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.ChineseSpell;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CommonModels.ViewLog;
using Quantum.FrameWorkCore.CommonModels.WhiteList;
using Quantum.FrameWorkCore.DataConstraint;
using Quantum.FrameWorkCore.DataConstraintEnum;
using Quantum.FrameWorkCore.Domain;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.LogMonitor;
using Quantum.FrameWorkCore.ORM;
using Quantum.FrameWorkCore.SqlBuild;
using Quantum.FrameWorkCore.SqlBuild.NorModels;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WorkFlow;
using Quantum.Framework.Common.Log;
using Quantum.Framework.ConverterDataTable;
using Quantum.Framework.Exceptions;
using Quantum.Framework.Infrastructure;
using Quantum.Framework.WebApp.Filter;
using SCM.Contract.Common;
using SCM.MAUI.DTO;
using SCM.WMS7.BLL;
using SCM.WMS7.DAL;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.API;
using SCM.WMS7.DTO.CodeFirst;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.General;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
	public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
	{
        /// <summary>
        /// 保存出库操作项上的返回参数设置数据
        /// </summary>
        public string SaveOpSettingUdf(string oopsguid, OwnerOPSettingUdfEditDTO opudfDto)
        {
            // step serves twice: as the sequence number where a new step is inserted, and as the
            // amount every row at or after that sequence is shifted by.
            int step =10;
            var udfcrud = unity.CR(_ownerOpSettingudfCrud);
            var oplistcrud = unity.CR(_ownerOpSettingListCrud);
            var LOGINUSER = UserContext.GetLoginUser();
            var cache = CacheManager.GetCache();
            // When no warehouse is in the session, WH_ID is written as an empty string below.
            var wh = CommonHelper.GetWarehouseFromSession();
            //确保gui name不重复
            List<owner_op_setting_udf> setlist = udfcrud
                .GetByQuery(q =>q.OOPS_GUID == oopsguid , true);
            owner_op_setting_udf udfItem=null;
            // A name clash on either the button name or the reverse button name rejects the save;
            // empty names are not checked. On updates the record itself is not counted as a
            // clash.
            if (!string.IsNullOrEmpty(opudfDto.BUTTON_NAME)) 
            { 
                udfItem = setlist.Where(p => (p.BUTTON_NAME == opudfDto.BUTTON_NAME) && p.GUID != opudfDto.GUID).FirstOrDefault();
            }
            if (udfItem == null&&!string.IsNullOrEmpty(opudfDto.REV_BUTTON_NAME)) 
            { 
                udfItem= setlist.Where(p => (p.REV_BUTTON_NAME == opudfDto.REV_BUTTON_NAME) && p.GUID != opudfDto.GUID).FirstOrDefault();
            }
            if (udfItem != null)
            {
                // Both kinds of name clash return this same message, and nothing has been written
                // yet.
                return C.R("TradePartner_000007");
            }

            // The lookup by the DTO's GUID decides between update and create. The clash check
            // above skipped the record with this same GUID.
            var udfsettingModel = udfcrud.GetByID(opudfDto.GUID);
            if (udfsettingModel != null)
            {
                // The update path maps the DTO over the loaded entity and leaves the step list and
                // sequence numbers alone. The flow text is still rebuilt after the commit.
                WmsAutoMapper.Mapper.Map(opudfDto, udfsettingModel);
                AutoFillModelData(udfsettingModel);
                udfcrud.Update(udfsettingModel);
            }
            else
            {
                List<owner_op_setting_list> opList = oplistcrud.GetByQuery(q => q.OOPS_GUID == oopsguid, true).ToList();
                // The code is one step past the highest existing code: if the maximum
                // EXECUTE_STEP_SC is 200, the new code is 210. It is set on the DTO before mapping
                // so the new entity carries it.
                opudfDto.EXECUTE_STEP_CODE = (decimal)(opList.Max(p => p.EXECUTE_STEP_SC)+ 10 );
                // Floor of 170: a maximum of 150 would give 160, which is raised to 170.
                if (opudfDto.EXECUTE_STEP_CODE < 170) { opudfDto.EXECUTE_STEP_CODE = 170; }
                // A step description that already exists in the list is rejected only on create,
                // and before anything is written.
                var udfop = opList.FirstOrDefault(p => p.EXECUTE_STEP_DESCR == opudfDto.EXECUTE_STEP_DESCR);
                if (udfop != null)
                    return C.R("TradePartner_000008");
                udfsettingModel = new owner_op_setting_udf();
                WmsAutoMapper.Mapper.Map(opudfDto, udfsettingModel);
                // The "N" format gives 32 hex digits with no hyphens.
                udfsettingModel.GUID = Guid.NewGuid().ToString("N");
                udfsettingModel.OOPS_GUID = oopsguid;
                udfsettingModel.WH_ID = wh != null ? wh.WH_GID : string.Empty;
                AutoFillModelData(udfsettingModel);

                // The row at sequence 10 marks where the new step goes. If no row has that
                // sequence, TradePartner_000010 is returned and nothing is saved.
                var udfop1 = opList.FirstOrDefault(p => p.SEQ_NO == step);
                if (udfop1 != null)
                {
                    decimal? seqno = udfop1.SEQ_NO;
                    // Example: rows at 10, 20 and 30 become 20, 30 and 40, which frees 10 for the
                    // new row. Each shifted row is updated one by one.
                    var oplist = opList.Where(q => q.SEQ_NO >= seqno).ToList();
                    foreach (var item in oplist)
                    {
                        item.SEQ_NO = item.SEQ_NO + step;
                        oplistcrud.Update(item);
                    }
                    owner_op_setting_list ordSetting = new owner_op_setting_list();
                    // Reads back as an int the code derived above; int.Parse shows the entity
                    // holds it as a string.
                    ordSetting.EXECUTE_STEP_SC =int.Parse(udfsettingModel.EXECUTE_STEP_CODE);
                    ordSetting.EXECUTE_STEP_DESCR = udfsettingModel.EXECUTE_STEP_DESCR;
                    ordSetting.GUID = Guid.NewGuid().ToString("N");
                    ordSetting.OOPS_GUID = oopsguid;
                    // The new row takes the sequence number that the shift above vacated.
                    ordSetting.SEQ_NO = seqno;
                    ordSetting.WH_ID = wh != null ? wh.WH_GID : string.Empty;


                    AutoFillModelData(ordSetting);
                    oplistcrud.Insert(ordSetting);

                    // The udf record and the list changes share the unit of work committed below,
                    // so they are saved together.
                    udfcrud.Insert(udfsettingModel);
                }
                else
                {
                    return C.R("TradePartner_000010");
                }
               
            }
            // This first commit saves the udf and list changes. The container is then replaced and
            // the crud objects re-resolved, so the flow is built from a fresh query rather than
            // from the rows changed in memory above.
            unity.CR(_unitofWork).Commit(true);
            unity = UnityTool.GetUnityContainer();
            var oopslistcrud = unity.CR(_ownerOpSettingListCrud);
            var oopscrud = unity.CR(_ownerOpSettingCrud);
            var oops = oopscrud.GetByID(oopsguid);
            //生成新操作流程
            if (oops != null)
            {
                // Steps New, Cancelled and Closed are left out of the flow text.
                List<owner_op_setting_list> list = oopslistcrud
                   .GetByQuery(q => q.OOPS_GUID == oopsguid
                   && q.EXECUTE_STEP_SC != OrderOptionStep.New
                   && q.EXECUTE_STEP_SC != OrderOptionStep.Cancelled
                   && q.EXECUTE_STEP_SC != OrderOptionStep.Closed, true).OrderBy(p => p.SEQ_NO).ToList();                
                // Example: descriptions A, B and C in SEQ_NO order give "A-->B-->C".
                oops.ORDER_OPERATION_FLOW = string.Join("-->", list.Select(p => p.EXECUTE_STEP_DESCR).ToArray());
                oopscrud.Update(oops);
            }
            // The second commit saves the flow text. If the parent setting was not found it still
            // runs, but nothing new is pending. An empty string signals success.
            unity.CR(_unitofWork).Commit(true);
            return string.Empty;
        }

        /// <summary>
        /// 保存入库操作项上的返回参数设置数据
        /// </summary>
        public string SaveRpSettingUdf(string orpsguid, OwnerRPSettingUdfEditDTO rpudfDto)
        {
            // Same role as in SaveOpSettingUdf: the insert position for a new step and the shift
            // amount.
            int step = 10;
            var udfcrud = unity.CR(_ownerRpSettingudfCrud);
            var rplistcrud = unity.CR(_ownerRpSettingListCrud);
            var LOGINUSER = UserContext.GetLoginUser();
            var cache = CacheManager.GetCache();
            var wh = CommonHelper.GetWarehouseFromSession();
            //确保gui name不重复
            List<owner_rp_setting_udf> setlist = udfcrud
                .GetByQuery(q => q.ORPS_GUID == orpsguid, true);
            owner_rp_setting_udf udfItem = null;
            // As in the outbound method, empty names are not checked and the record itself,
            // matched by GUID, is not counted as a clash.
            if (!string.IsNullOrEmpty(rpudfDto.BUTTON_NAME)) 
            { 
                udfItem = setlist.Where(p => (p.BUTTON_NAME == rpudfDto.BUTTON_NAME ) && p.GUID != rpudfDto.GUID).FirstOrDefault();
            }
            if (udfItem == null && !string.IsNullOrEmpty(rpudfDto.REV_BUTTON_NAME)) 
            { 
                udfItem= setlist.Where(p => (p.REV_BUTTON_NAME == rpudfDto.REV_BUTTON_NAME) && p.GUID != rpudfDto.GUID).FirstOrDefault();
            }
            if (udfItem != null)
            {
                return C.R("TradePartner_000007");
            }

            // The GUID lookup picks update or create, as on the outbound side.
            var udfsettingModel = udfcrud.GetByID(rpudfDto.GUID);
            if (udfsettingModel != null)
            {
                WmsAutoMapper.Mapper.Map(rpudfDto, udfsettingModel);
                AutoFillModelData(udfsettingModel);
                udfcrud.Update(udfsettingModel);
            }
            else
            {
                List<owner_rp_setting_list> rpList = rplistcrud.GetByQuery(q => q.ORPS_GUID == orpsguid, true).ToList();
                // Same derivation as outbound: the highest existing code plus 10, raised to at
                // least 170.
                rpudfDto.EXECUTE_STEP_CODE = (decimal)(rpList.Max(p => p.EXECUTE_STEP_SC) + 10);
                if (rpudfDto.EXECUTE_STEP_CODE < 170) { rpudfDto.EXECUTE_STEP_CODE = 170; }
                var udfop = rpList.FirstOrDefault(p => p.EXECUTE_STEP_DESCR == rpudfDto.EXECUTE_STEP_DESCR);
                // A duplicate description on create returns before any write.
                if (udfop != null)
                    return C.R("TradePartner_000008");
                udfsettingModel = new owner_rp_setting_udf();
                WmsAutoMapper.Mapper.Map(rpudfDto, udfsettingModel);
                udfsettingModel.GUID = Guid.NewGuid().ToString("N");
                udfsettingModel.ORPS_GUID = orpsguid;
                udfsettingModel.WH_ID = wh != null ? wh.WH_GID : string.Empty;
                AutoFillModelData(udfsettingModel);

                // The inbound list must also have a row at sequence 10, otherwise
                // TradePartner_000010 is returned with nothing saved.
                var udfrp = rpList.FirstOrDefault(p => p.SEQ_NO == step);
                if (udfrp != null)
                {
                    decimal? seqno = udfrp.SEQ_NO;
                    // Every row at or after that sequence moves down by 10 to make room.
                    var rplist = rpList.Where(q => q.SEQ_NO >= seqno).ToList();
                    foreach (var item in rplist)
                    {
                        item.SEQ_NO = item.SEQ_NO + step;
                        rplistcrud.Update(item);
                    }
                    owner_rp_setting_list ordSetting = new owner_rp_setting_list();
                    // The code reaches the list row as an int parsed from the entity's string
                    // value.
                    ordSetting.EXECUTE_STEP_SC = int.Parse(udfsettingModel.EXECUTE_STEP_CODE);
                    ordSetting.EXECUTE_STEP_DESCR = udfsettingModel.EXECUTE_STEP_DESCR;
                    ordSetting.GUID = Guid.NewGuid().ToString("N");
                    ordSetting.ORPS_GUID = orpsguid;
                    ordSetting.SEQ_NO = seqno;
                    ordSetting.WH_ID = wh != null ? wh.WH_GID : string.Empty;


                    AutoFillModelData(ordSetting);
                    rplistcrud.Insert(ordSetting);

                    udfcrud.Insert(udfsettingModel);
                }
                else
                {
                    return C.R("TradePartner_000010");
                }
            }
            // The first commit, then the container swap, make the flow rebuild below read the list
            // again from storage.
            unity.CR(_unitofWork).Commit(true);
            unity = UnityTool.GetUnityContainer();
            var rpOpListcrud = unity.CR(_ownerRpSettingListCrud);
            var rpOpcrud = unity.CR(_ownerRpSettingCrud);
            var opSet = rpOpcrud.GetByID(orpsguid);
            //生成新操作流程
            if (opSet != null)
            {
                // The inbound flow leaves out ReceiptStep.New plus CommonStatus.Closed and
                // Cancelled. These are different constants from the OrderOptionStep values the
                // outbound flow filters on.
                List<owner_rp_setting_list> rpoplist = rpOpListcrud
                   .GetByQuery(q => q.ORPS_GUID == orpsguid
                   && q.EXECUTE_STEP_SC != ReceiptStep.New
                   && q.EXECUTE_STEP_SC != CommonStatus.Closed
                   && q.EXECUTE_STEP_SC != CommonStatus.Cancelled, true).OrderBy(p => p.SEQ_NO).ToList();
                // Descriptions are joined with "-->" in SEQ_NO order, as for the outbound flow.
                opSet.RECEIPT_OPERATION_FLOW = string.Join("-->", rpoplist.Select(p => p.EXECUTE_STEP_DESCR).ToArray());
                rpOpcrud.Update(opSet);
            }
            unity.CR(_unitofWork).Commit(true);
            // The second commit saves RECEIPT_OPERATION_FLOW, and an empty return means the save
            // succeeded.
            return string.Empty;
        }
    }
}
