/*
 * Saves a warehouse owner's order-operation flow and inventory flow: the header setting, its
 * ordered list of execute steps, and its filter rows. Each save method upserts the header, then
 * rebuilds the step list from the incoming rows. Custom steps that are already stored but missing
 * from the request are kept in their old place. The filter rows are replaced outright. After a
 * first commit, a fresh container re-reads the stored steps in SEQ_NO order and writes their
 * descriptions, joined by "-->", into a summary column on the header. A second commit and cache
 * clears follow.
 */
using SCM.WMS7.Service.Tools;
using Microsoft.Extensions.Configuration;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Configuration;
using Quantum.FrameWorkCore.Constants;
using Quantum.FrameWorkCore.Web;
using SCM.Common.Extensions.Converter;
using SCM.Contract.Common.DTO;
using SCM.Contract.Common.DTO.ExtentionModel;
using SCM.Contract.Common.DTO.SecurityData;
using SCM.Contract.Common.Enum;
using SCM.Contract.RoleManage.DTO.Role;
using SCM.Framework.EFEx;
using SCM.Framework.EFEx.Context;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.BaseData;
using SCM.WMS7.DTO.DataInterface.SO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Request;
using SCM.WMS7.DTO.Response;
using SCM.WMS7.Model.JobModels;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using Quantum.Applications.WebApp.WorkContext;
using Quantum.DataContext;
using SCM.WMS7.WebApi.Picking;
using SCM.WMS7.Service.Common;
using Quantum.Framework;
using Quantum.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.Framework.Model;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Enum;
namespace SCM.WMS7.Service
{
    public partial class BaseInfoService: BaseService, IBaseInfoService, IInternalBaseInfoService
    {

        #region 事务流程设置
        /// <summary>
        /// Rebuilds the operation steps for the header keyed by OOPS_GUID. It commits twice,
        /// because the flow text is built from the rows as stored by the first commit.
        /// </summary>
        public void SaveOwnerOpFlow(OwnerOPSettingEditDTO ownerOPSettingDTO, List<OwnerOPSettingListEditDTO> ownerOpList)
        {
            // The filter repository is resolved here; the header, list and user-defined step
            // repositories are fields used below.
            var opSettingFilterCrud = unity.Resolve<CrudRepository<owner_op_setting_filter>>();
            if (ownerOPSettingDTO != null)
            {
                // An existing header is updated in place by mapping the DTO onto it; otherwise a
                // new entity is inserted.
                var owner_op_setting = _ownerOpSettingCrud.GetByID(ownerOPSettingDTO.OOPS_GUID) ;
                if (owner_op_setting != null)
                {
                    Mapper.Map<OwnerOPSettingEditDTO, owner_op_setting>(ownerOPSettingDTO, owner_op_setting);
                    AutoFillModelData(owner_op_setting);
                    owner_op_setting.ConvertNULL();
                }
                else
                {
                    var model = Mapper.Map<OwnerOPSettingEditDTO, owner_op_setting>(ownerOPSettingDTO);
                    AutoFillModelData(model);
                    model.ConvertNULL();
                    _ownerOpSettingCrud.Insert(model);
                }

                // Stored steps come back in SEQ_NO order, so custom steps found below are placed
                // between their stored neighbours.
                var list = _ownerOpSettingListCrud.GetByQuery(q => q.OOPS_GUID == ownerOPSettingDTO.OOPS_GUID).OrderBy(o => o.SEQ_NO).ToList();
                var udf = _ownerOpSettingudfCrud.GetByQuery(q => q.OOPS_GUID == ownerOPSettingDTO.OOPS_GUID).ToList();

                // Holds stored custom steps that are absent from the request until the next stored
                // step that the request does contain is reached.
                var opExistList = new List<owner_op_setting_list>();

                var opAddedList = Mapper.Map<List<OwnerOPSettingListEditDTO>, List<owner_op_setting_list>>(ownerOpList);

                // The merge runs only when steps are already stored. A first save inserts the
                // request rows as given and does not renumber them.
                if (list.Count > 0)
                {
                    foreach (var item in list)
                    {
                        // New, Cancelled and Closed are skipped here and also kept out of the flow
                        // text below.
                        if (item.EXECUTE_STEP_SC == OrderOptionStep.New || item.EXECUTE_STEP_SC == OrderOptionStep.Cancelled || item.EXECUTE_STEP_SC == OrderOptionStep.Closed)
                        {
                            continue;
                        }

                        // A stored step that is also in the request keeps the request's position.
                        // When several request rows share a step, the first one is matched.
                        var settingModel = opAddedList.FirstOrDefault(f => f.EXECUTE_STEP_SC == item.EXECUTE_STEP_SC);

                        if (settingModel != null)
                        {
                            if (opExistList.Count > 0)
                            {
                                // Pending custom steps go just before the matched request row.
                                // Example: stored A(10), U1(20), B(30) with request [A, B]. U1 is
                                // pending when B is reached, so the list becomes [A, U1, B].
                                // Custom steps pending after the last matched step are not added.
                                opAddedList.InsertRange(opAddedList.FindIndex(f => f.EXECUTE_STEP_SC == settingModel.EXECUTE_STEP_SC), opExistList);
                                //插入后,情况list,防止重复
                                opExistList = new List<owner_op_setting_list>();
                            }
                        }
                        else
                        {
                            //用户自定义节点
                            var udfModel = udf.FirstOrDefault(f => f.EXECUTE_STEP_CODE == item.EXECUTE_STEP_SC.ToString());
                            // Only steps whose code appears in the user-defined step table are
                            // carried over. Any other stored step missing from the request is
                            // dropped.
                            if (udfModel != null)
                            {
                                opExistList.Add(item.MapData(new owner_op_setting_list()));
                            }
                        }
                    }

                    // All stored steps for the header are removed, then the merged list is
                    // inserted with new GUIDs.
                    _ownerOpSettingListCrud.Delete(d => d.OOPS_GUID == ownerOPSettingDTO.OOPS_GUID);

                    // Steps are renumbered 10, 20, 30… in list order, so the example above stores
                    // A=10, U1=20, B=30.
                    int seq = 10;
                    foreach (var item in opAddedList)
                    {
                        item.WH_ID = ownerOPSettingDTO.WH_ID;
                        item.GUID = Guid.NewGuid().ToString("N");
                        item.SEQ_NO = seq;
                        AutoFillModelData(item);
                        item.ConvertNULL();
                        _ownerOpSettingListCrud.Insert(item);
                        seq += 10;
                    }
                }
                else
                {
                    // With no stored steps, a null or empty request list leaves the header with no
                    // steps.
                    if (ownerOpList != null && ownerOpList.Count > 0)
                    {
                        foreach (var item in ownerOpList)
                        {
                            var entity = Mapper.Map<OwnerOPSettingListEditDTO, owner_op_setting_list>(item);
                            entity.WH_ID = ownerOPSettingDTO.WH_ID;
                            entity.GUID = Guid.NewGuid().ToString("N");
                            AutoFillModelData(entity);
                            entity.ConvertNULL();
                            _ownerOpSettingListCrud.Insert(entity);
                        }
                    }
                }

                // Filters are replaced rather than merged. A null or empty OpSettingFilter leaves
                // none stored.
                opSettingFilterCrud.Delete(d => d.OOPS_GUID == ownerOPSettingDTO.OOPS_GUID);

                if (ownerOPSettingDTO.OpSettingFilter != null && ownerOPSettingDTO.OpSettingFilter.Count > 0)
                {
                    foreach (var item in ownerOPSettingDTO.OpSettingFilter)
                    {
                        var entity = Mapper.Map<OwnerOPSettingFilterEditDTO, owner_op_setting_filter>(item);
                        AutoFillModelData(entity);
                        entity.ConvertNULL();
                        opSettingFilterCrud.Insert(entity);
                    }
                }
            }
            // This commit must come first; the flow text below queries the rows it persists.
            _unitofWork.Commit();

            // The container is fetched again, and the repositories used below are obtained through
            // it rather than the earlier ones.
            unity = UnityTool.GetUnityContainer();

            //更新operation flow字段
            var retCrud = unity.CR(_ownerOpSettingListCrud);
            var retParaCrud = unity.CR(_ownerOpSettingCrud);

            var result = retParaCrud.GetByID(ownerOPSettingDTO.OOPS_GUID);
            if (result != null)
            {
                // Reads the stored steps again, without New, Cancelled and Closed, in SEQ_NO
                // order. Example: A, U1, B gives "A-->U1-->B" from their descriptions.
                var opList = retCrud.GetByQuery(q => q.OOPS_GUID == ownerOPSettingDTO.OOPS_GUID
                && q.EXECUTE_STEP_SC != OrderOptionStep.New && q.EXECUTE_STEP_SC != OrderOptionStep.Cancelled && q.EXECUTE_STEP_SC != OrderOptionStep.Closed).OrderBy(o => o.SEQ_NO).ToList();

                result.ORDER_OPERATION_FLOW = string.Join("-->", opList.Select(s => s.EXECUTE_STEP_DESCR).ToArray());
                retParaCrud.Update(result);
            }
            // Persists the flow text. The caches for all three tables are then cleared so later
            // reads see the new rows.
            unity.CR(_unitofWork).Commit();
            this.ClearCache<owner_op_setting>(true);
            this.ClearCache<owner_op_setting_list>(true);
            this.ClearCache<owner_op_setting_filter>(true);
        }


        /// <summary>
        /// Does the same for the inventory flow, keyed by INV_PS_GUID. Here every repository,
        /// including the user-defined step repository, is resolved locally.
        /// </summary>
        public void SaveOwnerInvFlow(OwnerInvSettingEditDTO ownerInvSettingDTO, List<OwnerInvSettingListEditDTO> ownerInvList)
        {
            var crud = unity.Resolve<CrudRepository<owner_inv_setting>>();
            var _ownerInventoryopCrud = unity.Resolve<CrudRepository<owner_inv_setting_list>>();
            var _ownerInventoryudfCrud = unity.Resolve<CrudRepository<owner_inv_setting_udf>>();
            var opSettingFilterCrud = unity.Resolve<CrudRepository<owner_inv_setting_filter>>();

            if (ownerInvSettingDTO != null)
            {
                // Upsert of the header: map onto the stored row if found, otherwise insert a new
                // one.
                var owner_op_setting = crud.GetByID(ownerInvSettingDTO.INV_PS_GUID);
                if (owner_op_setting != null)
                {
                    Mapper.Map<OwnerInvSettingEditDTO, owner_inv_setting>(ownerInvSettingDTO, owner_op_setting);
                    AutoFillModelData(owner_op_setting);
                    owner_op_setting.ConvertNULL();
                }
                else
                {
                    var model = Mapper.Map<OwnerInvSettingEditDTO, owner_inv_setting>(ownerInvSettingDTO);
                    AutoFillModelData(model);
                    model.ConvertNULL();
                    crud.Insert(model);
                }

                var list = _ownerInventoryopCrud.GetByQuery(q => q.INV_PS_GUID == ownerInvSettingDTO.INV_PS_GUID).OrderBy(o => o.SEQ_NO).ToList();
                var udf = _ownerInventoryudfCrud.GetByQuery(q => q.INV_PS_GUID == ownerInvSettingDTO.INV_PS_GUID).ToList();

                var opExistList = new List<owner_inv_setting_list>();

                // The request rows are mapped up front; stored custom steps are spliced into this
                // list before it is saved.
                var opAddedList = Mapper.Map<List<OwnerInvSettingListEditDTO>, List<owner_inv_setting_list>>(ownerInvList);

                if (list.Count > 0)
                {
                    foreach (var item in list)
                    {
                        if (item.EXECUTE_STEP_SC == OrderOptionStep.New || item.EXECUTE_STEP_SC == OrderOptionStep.Cancelled || item.EXECUTE_STEP_SC == OrderOptionStep.Closed)
                        {
                            continue;
                        }

                        // A stored step present in the request marks where any pending custom
                        // steps are inserted.
                        var settingModel = opAddedList.FirstOrDefault(f => f.EXECUTE_STEP_SC == item.EXECUTE_STEP_SC);

                        if (settingModel != null)
                        {
                            if (opExistList.Count > 0)
                            {
                                // Same splice as the operation flow: pending custom steps go
                                // before the first request row with this step. Those still pending
                                // after the loop are not added.
                                opAddedList.InsertRange(opAddedList.FindIndex(f => f.EXECUTE_STEP_SC == settingModel.EXECUTE_STEP_SC), opExistList);
                                //插入后,情况list,防止重复
                                opExistList = new List<owner_inv_setting_list>();
                            }
                        }
                        else
                        {
                            //用户自定义节点
                            var udfModel = udf.FirstOrDefault(f => f.EXECUTE_STEP_CODE == item.EXECUTE_STEP_SC.ToString());
                            if (udfModel != null)
                            {
                                // Only steps listed in the user-defined step table are kept when
                                // the request omits them.
                                opExistList.Add(item.MapData(new owner_inv_setting_list()));
                            }
                        }
                    }

                    // Delete-and-reinsert: every stored step for this header is replaced by the
                    // merged list.
                    _ownerInventoryopCrud.Delete(d => d.INV_PS_GUID == ownerInvSettingDTO.INV_PS_GUID);

                    // Steps are numbered from 10 in steps of 10 following the merged order.
                    int seq = 10;
                    foreach (var item in opAddedList)
                    {
                        item.WH_ID = ownerInvSettingDTO.WH_ID;
                        item.GUID = Guid.NewGuid().ToString("N");
                        item.SEQ_NO = seq;
                        AutoFillModelData(item);
                        item.ConvertNULL();
                        _ownerInventoryopCrud.Insert(item);
                        seq += 10;
                    }
                }
                else
                {
                    // First save: request rows are inserted with their mapped SEQ_NO, without
                    // renumbering.
                    if (ownerInvList != null && ownerInvList.Count > 0)
                    {
                        foreach (var item in ownerInvList)
                        {
                            var entity = Mapper.Map<OwnerInvSettingListEditDTO, owner_inv_setting_list>(item);
                            entity.WH_ID = ownerInvSettingDTO.WH_ID;
                            entity.GUID = Guid.NewGuid().ToString("N");
                            AutoFillModelData(entity);
                            entity.ConvertNULL();
                            _ownerInventoryopCrud.Insert(entity);
                        }
                    }
                }

                // Inventory filters are fully replaced by the DTO's InvSettingFilter rows.
                opSettingFilterCrud.Delete(d => d.INV_PS_GUID == ownerInvSettingDTO.INV_PS_GUID);

                if (ownerInvSettingDTO.InvSettingFilter != null && ownerInvSettingDTO.InvSettingFilter.Count > 0)
                {
                    foreach (var item in ownerInvSettingDTO.InvSettingFilter)
                    {
                        var entity = Mapper.Map<OwnerInvSettingFilterEditDTO, owner_inv_setting_filter>(item);
                        AutoFillModelData(entity);
                        entity.ConvertNULL();
                        opSettingFilterCrud.Insert(entity);
                    }
                }
            }

            // Commits the steps before the flow text is computed from the stored rows.
            _unitofWork.Commit();

            unity = UnityTool.GetUnityContainer();

            //更新运营流程字段
            var retCrud = unity.CR(_ownerInventoryopCrud);
            var retParaCrud = unity.CR(crud);

            // The header is read through the repository resolved at the top, while the steps and
            // the update use the repositories obtained after the container refresh.
            var result = crud.GetByID(ownerInvSettingDTO.INV_PS_GUID);
            if (result != null)
            {
                var opList = retCrud.GetByQuery(q => q.INV_PS_GUID == ownerInvSettingDTO.INV_PS_GUID
                && q.EXECUTE_STEP_SC != OrderOptionStep.New && q.EXECUTE_STEP_SC != OrderOptionStep.Cancelled && q.EXECUTE_STEP_SC != OrderOptionStep.Closed).OrderBy(o => o.SEQ_NO).ToList();

                // Descriptions of the non-New, non-Cancelled, non-Closed steps, in SEQ_NO order,
                // are joined with "-->" into INV_OPERATION_FLOW.
                result.INV_OPERATION_FLOW = string.Join("-->", opList.Select(s => s.EXECUTE_STEP_DESCR).ToArray());
                retParaCrud.Update(result);
            }
            // Persists the flow text. The cache clears then drop the stale inventory header, step
            // and filter data.
            unity.CR(_unitofWork).Commit();
            this.ClearCache<owner_inv_setting>(true);
            this.ClearCache<owner_inv_setting_list>(true);
            this.ClearCache<owner_inv_setting_filter>(true);
        }

        #endregion
    }
}
