/*
 * Copies one owner's configuration onto other owners. For each (target, source) pair, it first
 * deletes the target's type, receiving, operation, inventory and scheduled-work settings, then
 * rebuilds them from the source owner's rows. Each receiving, operation and inventory header is
 * cloned under a fresh key. Its list, filter and udf detail rows are read by the source header's
 * old key and inserted again under the new key. All repositories and one unit of work are resolved
 * once and shared by every pair, with a commit at the end of each pair. Each pair that reaches its
 * try block yields one SyncResult: Y on success, or N with the exception text, so one failing pair
 * does not stop the rest.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// Each element of obj must be a List&lt;object&gt; whose entry 0 is the target owner id
        /// and entry 1 is the source owner id. For input [["A","B"]], owner A's settings are
        /// replaced by copies of owner B's. Results come back in input order. An empty obj returns
        /// an empty list.
        /// </summary>
        public List<SyncResult> SaveCopyData(List<object> obj, WHConfigQueryDTO WhConfigDto, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // Runs first so the login user and session id are set before any row below is deleted
            // or written.
            Common.CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            // Every repository and the unit of work come from this one container and are resolved
            // once, outside the loop, so all pairs share the same instances.
            var unity = UnityTool.GetUnityContainer();
            var ownerTypeSettingRepository = unity.Resolve<CrudRepository<owner_type_setting>>();
            var ownerRPSettingRepository = unity.Resolve<CrudRepository<owner_rp_setting>>();
            var ownerRPSettingListRepository = unity.Resolve<CrudRepository<owner_rp_setting_list>>();
            var ownerRPSettingFilterRepository = unity.Resolve<CrudRepository<owner_rp_setting_filter>>();
            var ownerRPSettingUdfRepository = unity.Resolve<CrudRepository<owner_rp_setting_udf>>();
            var ownerOPSettingRepository = unity.Resolve<CrudRepository<owner_op_setting>>();
            var ownerOPSettingListRepository = unity.Resolve<CrudRepository<owner_op_setting_list>>();
            var ownerOPSettingFilterRepository = unity.Resolve<CrudRepository<owner_op_setting_filter>>();
            var ownerOPSettingUdfRepository = unity.Resolve<CrudRepository<owner_op_setting_udf>>();
            var ownerInvSettingRepository = unity.Resolve<CrudRepository<owner_inv_setting>>();
            var ownerInvSettingListRepository = unity.Resolve<CrudRepository<owner_inv_setting_list>>();
            var ownerInvSettingFilterRepository = unity.Resolve<CrudRepository<owner_inv_setting_filter>>();
            var ownerInvSettingUdfRepository = unity.Resolve<CrudRepository<owner_inv_setting_udf>>();
            var ownerWorkSettingRepository = unity.Resolve<CrudRepository<owner_work_setting>>();
            // This unit of work is passed to every raw delete below and committed once at the end
            // of each successful pair.
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // Collects one SyncResult per pair, whether the pair succeeded or failed.
            List<SyncResult> orlist = new List<SyncResult>();
            foreach (var item in obj)
            {
                // These casts and index reads sit before the try. An item that is not a
                // List<object> with two non-null entries throws out of the whole call instead of
                // producing an N result for that pair.
                var dlist = item as List<object>;
                string ownerid = dlist[0].ToString();
                string copyid = dlist[1].ToString();
                // Everything from here through the commit is handled per pair. An exception in the
                // deletes, the copies or the commit becomes an N result, and the loop moves on to
                // the next pair.
                try
                {
                    #region 删除原货主数据
                    // Only the header keys are fetched. Each key then drives deletes of its udf,
                    // filter and list rows before the header itself, so no detail row is left
                    // pointing at a header that is already gone. The operation and inventory
                    // groups below use the same child-first order.
                    var ownerrplist = ownerRPSettingRepository.GetByQuery(q => q.OWNER_ID == ownerid).Select(S => S.ORPS_GUID).ToList();
                    foreach (var orl in ownerrplist)
                    {
                        CommonMethod.ExecuteDeleteSqlCommand(unitOfWork, "OWNER_RP_SETTING_UDF", "ORPS_GUID", orl);
                        CommonMethod.ExecuteDeleteSqlCommand(unitOfWork, "OWNER_RP_SETTING_FILTER", "ORPS_GUID", orl);
                        CommonMethod.ExecuteDeleteSqlCommand(unitOfWork, "OWNER_RP_SETTING_LIST", "ORPS_GUID", orl); 
                        CommonMethod.ExecuteDeleteSqlCommand(unitOfWork, "OWNER_RP_SETTING", "ORPS_GUID", orl);
                    }
                    var ownerstlist = ownerOPSettingRepository.GetByQuery(q => q.OWNER_ID == ownerid).Select(S => S.OOPS_GUID).ToList();
                    foreach (var osl in ownerstlist)
                    {
                        CommonMethod.ExecuteDeleteSqlCommand(unitOfWork, "OWNER_OP_SETTING_UDF", "OOPS_GUID", osl);
                        CommonMethod.ExecuteDeleteSqlCommand(unitOfWork, "OWNER_OP_SETTING_FILTER", "OOPS_GUID", osl);
                        CommonMethod.ExecuteDeleteSqlCommand(unitOfWork, "OWNER_OP_SETTING_LIST", "OOPS_GUID", osl);
                        CommonMethod.ExecuteDeleteSqlCommand(unitOfWork, "OWNER_OP_SETTING", "OOPS_GUID", osl);
                    }
                    // Inventory headers are found by owner, and their detail rows are cleared by
                    // INV_PS_GUID before each header, as above.
                    var ownerinvlist = ownerInvSettingRepository.GetByQuery(q => q.OWNER_ID == ownerid).Select(S => S.INV_PS_GUID).ToList();
                    foreach (var oil in ownerinvlist)
                    {
                        CommonMethod.ExecuteDeleteSqlCommand(unitOfWork, "OWNER_INV_SETTING_UDF", "INV_PS_GUID", oil);
                        CommonMethod.ExecuteDeleteSqlCommand(unitOfWork, "OWNER_INV_SETTING_FILTER", "INV_PS_GUID", oil);
                        CommonMethod.ExecuteDeleteSqlCommand(unitOfWork, "OWNER_INV_SETTING_LIST", "INV_PS_GUID", oil);
                        CommonMethod.ExecuteDeleteSqlCommand(unitOfWork, "OWNER_INV_SETTING", "INV_PS_GUID", oil);
                    }
                    // Work and type settings are removed by owner id alone, with no per-key child
                    // deletes.
                    CommonMethod.ExecuteDeleteSqlCommand(unitOfWork, "OWNER_WORK_SETTING", "OWNER_ID", ownerid);
                    CommonMethod.ExecuteDeleteSqlCommand(unitOfWork, "OWNER_TYPE_SETTING", "OWNER_ID", ownerid);
                    #endregion
                    #region 复制作业类型设置
                    // Source rows are read by the source owner id. An empty result skips the
                    // group, which leaves the target with no rows of that kind, since they were
                    // deleted above.
                    List<owner_type_setting> ListOWNER_TYPE_SETTING = ownerTypeSettingRepository.GetByQuery(q => q.OWNER_ID == copyid).ToList();
                    if (ListOWNER_TYPE_SETTING != null && ListOWNER_TYPE_SETTING.Count > 0)
                    {
                        // Rows are mapped to new edit DTOs so the key and owner can be rewritten
                        // without touching the source entities. The DTOs are then mapped back to
                        // new entities for insert.
                        foreach (var OWNER_TYPE_SETTING in WmsAutoMapper.Mapper.Map<List<owner_type_setting>, List<OwnerTypeSettingEditDTO>>(ListOWNER_TYPE_SETTING))
                        {
                            // Guid format N gives 32 hex digits without hyphens, so the copy never
                            // reuses the source row's key.
                            OWNER_TYPE_SETTING.GUID = Guid.NewGuid().ToString("N");
                            // Rebinding OWNER_ID to the target is what makes the clone belong to
                            // the new owner.
                            OWNER_TYPE_SETTING.OWNER_ID = ownerid;
                            var ownerttmodel = WmsAutoMapper.Mapper.Map<OwnerTypeSettingEditDTO, owner_type_setting>(OWNER_TYPE_SETTING);
                            AutoFillModelData(ownerttmodel);
                            ownerTypeSettingRepository.Insert(ownerttmodel);
                        }
                    }
                    #endregion
                    #region 复制收货设置
                    // Receiving headers are copied one at a time, and each header is immediately
                    // followed by its list, filter and udf groups.
                    List<owner_rp_setting> ListOWNER_RP_SETTING = ownerRPSettingRepository.GetByQuery(q => q.OWNER_ID == copyid).ToList();
                    if (ListOWNER_RP_SETTING != null && ListOWNER_RP_SETTING.Count > 0)
                    {
                        foreach (var OWNER_RP_SETTING in WmsAutoMapper.Mapper.Map<List<owner_rp_setting>, List<OwnerRPSettingEditDTO>>(ListOWNER_RP_SETTING))
                        {
                            // The source header key is saved before it is overwritten, because the
                            // detail queries below must find the source's rows by that old key.
                            // Example: a source header with key x and two list rows becomes a new
                            // header with key g, and both list rows are inserted with fresh GUIDs
                            // and ORPS_GUID g.
                            var ORPS_GUID = OWNER_RP_SETTING.ORPS_GUID;
                            OWNER_RP_SETTING.ORPS_GUID = Guid.NewGuid().ToString("N");
                            OWNER_RP_SETTING.OWNER_ID = ownerid;
                            var ownerrsmodel = WmsAutoMapper.Mapper.Map<OwnerRPSettingEditDTO, owner_rp_setting>(OWNER_RP_SETTING);
                            AutoFillModelData(ownerrsmodel);
                            // The header is inserted before its details are read and copied, so
                            // within a pair each header's detail inserts follow it.
                            ownerRPSettingRepository.Insert(ownerrsmodel);

                            #region 复制收货设置LIST
                            // The read uses the saved old key, while the inserted rows take
                            // OWNER_RP_SETTING.ORPS_GUID, which by this point holds the new key.
                            List<owner_rp_setting_list> ListOWNER_RP_SETTING_LIST = ownerRPSettingListRepository.GetByQuery(q => q.ORPS_GUID == ORPS_GUID).ToList();
                            if (ListOWNER_RP_SETTING_LIST != null && ListOWNER_RP_SETTING_LIST.Count > 0)
                            {
                                foreach (var OWNER_RP_SETTING_LIST in WmsAutoMapper.Mapper.Map<List<owner_rp_setting_list>, List<OwnerRPSettingListEditDTO>>(ListOWNER_RP_SETTING_LIST))
                                {
                                    OWNER_RP_SETTING_LIST.GUID = Guid.NewGuid().ToString("N");
                                    OWNER_RP_SETTING_LIST.ORPS_GUID = OWNER_RP_SETTING.ORPS_GUID;
                                    var ownerrslmodel = WmsAutoMapper.Mapper.Map<OwnerRPSettingListEditDTO, owner_rp_setting_list>(OWNER_RP_SETTING_LIST);
                                    AutoFillModelData(ownerrslmodel);
                                    ownerRPSettingListRepository.Insert(ownerrslmodel);
                                }
                            }
                            #endregion

                            #region 复制收货设置filter
                            // Filter rows for the same source header are read by the saved old
                            // key.
                            List<owner_rp_setting_filter> ListOWNER_RP_SETTING_FILTER = ownerRPSettingFilterRepository.GetByQuery(q => q.ORPS_GUID == ORPS_GUID).ToList();
                            if (ListOWNER_RP_SETTING_FILTER != null && ListOWNER_RP_SETTING_FILTER.Count > 0)
                            {
                                foreach (var OWNER_RP_SETTING_FILTER in WmsAutoMapper.Mapper.Map<List<owner_rp_setting_filter>, List<OwnerRPSettingFilterEditDTO>>(ListOWNER_RP_SETTING_FILTER))
                                {
                                    // Filter rows are re-pointed to the new header but get no
                                    // fresh GUID here, unlike list and udf rows.
                                    OWNER_RP_SETTING_FILTER.ORPS_GUID = OWNER_RP_SETTING.ORPS_GUID;
                                    var orpsfmodel = WmsAutoMapper.Mapper.Map<OwnerRPSettingFilterEditDTO, owner_rp_setting_filter>(OWNER_RP_SETTING_FILTER);
                                    AutoFillModelData(orpsfmodel);
                                    ownerRPSettingFilterRepository.Insert(orpsfmodel);
                                }
                            }
                            #endregion

                            #region 复制收货设置udf
                            // Udf rows, like list rows, get a fresh GUID plus the new header key.
                            List<owner_rp_setting_udf> ListOWNER_RP_SETTING_UDF = ownerRPSettingUdfRepository.GetByQuery(q => q.ORPS_GUID == ORPS_GUID).ToList();
                            if (ListOWNER_RP_SETTING_UDF != null && ListOWNER_RP_SETTING_UDF.Count > 0)
                            {
                                foreach (var OWNER_RP_SETTING_UDF in WmsAutoMapper.Mapper.Map<List<owner_rp_setting_udf>, List<OwnerRPSettingUdfEditDTO>>(ListOWNER_RP_SETTING_UDF))
                                {
                                    OWNER_RP_SETTING_UDF.GUID = Guid.NewGuid().ToString("N");
                                    OWNER_RP_SETTING_UDF.ORPS_GUID = OWNER_RP_SETTING.ORPS_GUID;
                                    var orpsumodel = WmsAutoMapper.Mapper.Map<OwnerRPSettingUdfEditDTO, owner_rp_setting_udf>(OWNER_RP_SETTING_UDF);
                                    AutoFillModelData(orpsumodel);
                                    ownerRPSettingUdfRepository.Insert(orpsumodel);
                                }
                            }
                            #endregion
                        }
                    }
                    #endregion
                    #region 复制库存设置
                    // Operation settings repeat the receiving pattern, with OOPS_GUID as the
                    // header key.
                    List<owner_op_setting> ListOWNER_OP_SETTING = ownerOPSettingRepository.GetByQuery(q => q.OWNER_ID == copyid).ToList();
                    if (ListOWNER_OP_SETTING != null && ListOWNER_OP_SETTING.Count > 0)
                    {
                        foreach (var OWNER_OP_SETTING in WmsAutoMapper.Mapper.Map<List<owner_op_setting>, List<OwnerOPSettingEditDTO>>(ListOWNER_OP_SETTING))
                        {
                            // Kept for the three detail queries below, because the DTO field is
                            // overwritten on the next line.
                            var OOPS_GUID = OWNER_OP_SETTING.OOPS_GUID;
                            OWNER_OP_SETTING.OOPS_GUID = Guid.NewGuid().ToString("N");
                            OWNER_OP_SETTING.OWNER_ID = ownerid;
                            var ownersmodel = WmsAutoMapper.Mapper.Map<OwnerOPSettingEditDTO, owner_op_setting>(OWNER_OP_SETTING);
                            AutoFillModelData(ownersmodel);
                            ownerOPSettingRepository.Insert(ownersmodel);

                            #region 复制库存设置LIST
                            // Details are read by the old OOPS_GUID and inserted with the new one
                            // taken from OWNER_OP_SETTING.
                            List<owner_op_setting_list> ListOWNER_OP_SETTING_LIST = ownerOPSettingListRepository.GetByQuery(q => q.OOPS_GUID == OOPS_GUID).ToList();
                            if (ListOWNER_OP_SETTING_LIST != null && ListOWNER_OP_SETTING_LIST.Count > 0)
                            {
                                foreach (var OWNER_OP_SETTING_LIST in WmsAutoMapper.Mapper.Map<List<owner_op_setting_list>, List<OwnerOPSettingListEditDTO>>(ListOWNER_OP_SETTING_LIST))
                                {
                                    OWNER_OP_SETTING_LIST.GUID = Guid.NewGuid().ToString("N");
                                    OWNER_OP_SETTING_LIST.OOPS_GUID = OWNER_OP_SETTING.OOPS_GUID;
                                    var ownerslmodel = WmsAutoMapper.Mapper.Map<OwnerOPSettingListEditDTO, owner_op_setting_list>(OWNER_OP_SETTING_LIST);
                                    AutoFillModelData(ownerslmodel);
                                    ownerOPSettingListRepository.Insert(ownerslmodel);
                                    
                                }
                            }
                            #endregion

                            #region 复制库存设置filter
                            List<owner_op_setting_filter> ListOWNER_OP_SETTING_FILTER = ownerOPSettingFilterRepository.GetByQuery(q => q.OOPS_GUID == OOPS_GUID).ToList();
                            if (ListOWNER_OP_SETTING_FILTER != null && ListOWNER_OP_SETTING_FILTER.Count > 0)
                            {
                                foreach (var OWNER_OP_SETTING_FILTER in WmsAutoMapper.Mapper.Map<List<owner_op_setting_filter>, List<OwnerOPSettingFilterEditDTO>>(ListOWNER_OP_SETTING_FILTER))
                                {
                                    // As with receiving filters, only the header key is rewritten
                                    // on these rows.
                                    OWNER_OP_SETTING_FILTER.OOPS_GUID = OWNER_OP_SETTING.OOPS_GUID;
                                    var oopsfmodel = WmsAutoMapper.Mapper.Map<OwnerOPSettingFilterEditDTO, owner_op_setting_filter>(OWNER_OP_SETTING_FILTER);
                                    AutoFillModelData(oopsfmodel);
                                    ownerOPSettingFilterRepository.Insert(oopsfmodel);

                                }
                            }
                            #endregion

                            #region 复制库存设置udf
                            // Udf rows get a fresh GUID and the new operation header key.
                            List<owner_op_setting_udf> ListOWNER_OP_SETTING_UDF = ownerOPSettingUdfRepository.GetByQuery(q => q.OOPS_GUID == OOPS_GUID).ToList();
                            if (ListOWNER_OP_SETTING_UDF != null && ListOWNER_OP_SETTING_UDF.Count > 0)
                            {
                                foreach (var OWNER_OP_SETTING_UDF in WmsAutoMapper.Mapper.Map<List<owner_op_setting_udf>, List<OwnerOPSettingUdfEditDTO>>(ListOWNER_OP_SETTING_UDF))
                                {
                                    OWNER_OP_SETTING_UDF.GUID = Guid.NewGuid().ToString("N");
                                    OWNER_OP_SETTING_UDF.OOPS_GUID = OWNER_OP_SETTING.OOPS_GUID;
                                    var oopsumodel = WmsAutoMapper.Mapper.Map<OwnerOPSettingUdfEditDTO, owner_op_setting_udf>(OWNER_OP_SETTING_UDF);
                                    AutoFillModelData(oopsumodel);
                                    ownerOPSettingUdfRepository.Insert(oopsumodel);
                                }
                            }
                            #endregion
                        }
                    }
                    #endregion
                    #region 复制盘点设置
                    // Inventory settings follow the same pattern, keyed by INV_PS_GUID.
                    List<owner_inv_setting> ListOWNER_INV_SETTING = ownerInvSettingRepository.GetByQuery(q => q.OWNER_ID == copyid).ToList();
                    if (ListOWNER_INV_SETTING != null && ListOWNER_INV_SETTING.Count > 0)
                    {
                        foreach (var OWNER_INV_SETTING in WmsAutoMapper.Mapper.Map<List<owner_inv_setting>, List<OwnerInvSettingEditDTO>>(ListOWNER_INV_SETTING))
                        {
                            // The old key is captured before the overwrite so the list, filter and
                            // udf reads still find the source's rows.
                            var INV_PS_GUID = OWNER_INV_SETTING.INV_PS_GUID;
                            OWNER_INV_SETTING.INV_PS_GUID = Guid.NewGuid().ToString("N");
                            OWNER_INV_SETTING.OWNER_ID = ownerid;
                            var ownerismodel = WmsAutoMapper.Mapper.Map<OwnerInvSettingEditDTO, owner_inv_setting>(OWNER_INV_SETTING);
                            AutoFillModelData(ownerismodel);
                            ownerInvSettingRepository.Insert(ownerismodel);

                            #region 复制盘点设置LIST
                            // Read by the old inventory key. Each copy gets a new GUID and the new
                            // INV_PS_GUID.
                            List<owner_inv_setting_list> ListOWNER_INV_SETTING_LIST = ownerInvSettingListRepository.GetByQuery(q => q.INV_PS_GUID == INV_PS_GUID).ToList();
                            if (ListOWNER_INV_SETTING_LIST != null && ListOWNER_INV_SETTING_LIST.Count > 0)
                            {
                                foreach (var OWNER_INV_SETTING_LIST in WmsAutoMapper.Mapper.Map<List<owner_inv_setting_list>, List<OwnerInvSettingListEditDTO>>(ListOWNER_INV_SETTING_LIST))
                                {
                                    OWNER_INV_SETTING_LIST.GUID = Guid.NewGuid().ToString("N");
                                    OWNER_INV_SETTING_LIST.INV_PS_GUID = OWNER_INV_SETTING.INV_PS_GUID;
                                    var ownerisemodel = WmsAutoMapper.Mapper.Map<OwnerInvSettingListEditDTO, owner_inv_setting_list>(OWNER_INV_SETTING_LIST);
                                    AutoFillModelData(ownerisemodel);
                                    ownerInvSettingListRepository.Insert(ownerisemodel);

                                }
                            }
                            #endregion

                            #region 复制盘点设置filter
                            List<owner_inv_setting_filter> ListOWNER_INV_SETTING_FILTER = ownerInvSettingFilterRepository.GetByQuery(q => q.INV_PS_GUID == INV_PS_GUID).ToList();
                            if (ListOWNER_INV_SETTING_FILTER != null && ListOWNER_INV_SETTING_FILTER.Count > 0)
                            {
                                foreach (var OWNER_INV_SETTING_FILTER in WmsAutoMapper.Mapper.Map<List<owner_inv_setting_filter>, List<OwnerInvSettingFilterEditDTO>>(ListOWNER_INV_SETTING_FILTER))
                                {
                                    // Inventory filters, like the other filter groups, keep their
                                    // mapped fields apart from the rewritten header key.
                                    OWNER_INV_SETTING_FILTER.INV_PS_GUID = OWNER_INV_SETTING.INV_PS_GUID;
                                    var isfmodel = WmsAutoMapper.Mapper.Map<OwnerInvSettingFilterEditDTO, owner_inv_setting_filter>(OWNER_INV_SETTING_FILTER);
                                    AutoFillModelData(isfmodel);
                                    ownerInvSettingFilterRepository.Insert(isfmodel);

                                }
                            }
                            #endregion

                            #region 复制盘点设置udf
                            // Udf rows are read by the old key and inserted with a fresh GUID and
                            // the new header key.
                            List<owner_inv_setting_udf> ListOWNER_INV_SETTING_UDF = ownerInvSettingUdfRepository.GetByQuery(q => q.INV_PS_GUID == INV_PS_GUID).ToList();
                            if (ListOWNER_INV_SETTING_UDF != null && ListOWNER_INV_SETTING_UDF.Count > 0)
                            {
                                foreach (var OWNER_INV_SETTING_UDF in WmsAutoMapper.Mapper.Map<List<owner_inv_setting_udf>, List<OwnerInvSettingUdfEditDTO>>(ListOWNER_INV_SETTING_UDF))
                                {
                                    OWNER_INV_SETTING_UDF.GUID = Guid.NewGuid().ToString("N");
                                    OWNER_INV_SETTING_UDF.INV_PS_GUID = OWNER_INV_SETTING.INV_PS_GUID;
                                    var isumodel = WmsAutoMapper.Mapper.Map<OwnerInvSettingUdfEditDTO, owner_inv_setting_udf>(OWNER_INV_SETTING_UDF);
                                    AutoFillModelData(isumodel);
                                    ownerInvSettingUdfRepository.Insert(isumodel);
                                }
                            }
                            #endregion
                        }
                    }
                    #endregion
                    #region 复制定时任务 
                    // Scheduled-work rows only have OWNER_ID replaced. Unlike every other copied
                    // group, they get no new GUID and no AutoFillModelData call before insert.
                    List<owner_work_setting> ListOWNER_WORK_SETTING = ownerWorkSettingRepository.GetByQuery(q => q.OWNER_ID == copyid).ToList();
                    if (ListOWNER_WORK_SETTING != null && ListOWNER_WORK_SETTING.Count > 0)
                    {
                        foreach (var OWNER_WORK_SETTING in WmsAutoMapper.Mapper.Map<List<owner_work_setting>, List<OwnerWorkSettingEditDTO>>(ListOWNER_WORK_SETTING))
                        {
                            OWNER_WORK_SETTING.OWNER_ID = ownerid;
                            var ownerimodel = WmsAutoMapper.Mapper.Map<OwnerWorkSettingEditDTO, owner_work_setting>(OWNER_WORK_SETTING);
                            ownerWorkSettingRepository.Insert(ownerimodel);
                        }
                    }
                    #endregion
                    // The success result is added only after this commit returns, so a failing
                    // commit is reported as N for this pair.
                    unitOfWork.Commit(true);
                    // WH_ID is left empty. DATA_ID names the source owner and DATA_LINE_ID the
                    // target owner, the same as in the failure branch.
                    orlist.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = copyid,
                        DATA_LINE_ID = ownerid,
                        IS_OK = "Y",
                        ERROR_MSG = ""
                    });
                }
                catch (Exception e)
                {
                    // A failed pair is recorded with the same ids and N, and the loop continues
                    // with the next pair. ERROR_MSG places e.Message into the string.Format
                    // template.
                    orlist.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = copyid,
                        DATA_LINE_ID = ownerid,
                        IS_OK = "N",
                        ERROR_MSG = string.Format(C.R("BaseInfoService_000126"), e.Message)
                    });
                }
            }
            // Holds one entry per pair that reached its try block, in the order of obj.
            return orlist;
        }
    }
}
