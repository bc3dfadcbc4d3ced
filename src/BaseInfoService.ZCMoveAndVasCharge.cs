/*
 * Handles three warehouse tasks. It moves the stock on an LPN to another pallet through a move
 * order in two calls, first create and then confirm. It rewrites one lot attribute using a
 * value-to-value mapping, only for lots that still hold inventory. It also lists and updates
 * value-added-service charge details. ZCMoveByLPN builds a move from the LPN's available inventory
 * when moveid is empty, and confirms a given move otherwise; after either step succeeds it inserts
 * or updates the target LPN record. Charge listing is limited to owners linked to the logged-in
 * user, and SaveVasChargeDetail adds to a done quantity kept in VAS_CHARGE_UDF10, then resets the
 * charge header status and its history row.
 */
using AutoMapper;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.RoleManage.IService;
using SCM.Contract.RoleManage.IService.Proxy;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IService.IBaseInfoService, IService.IInternalBaseInfoService
    {
        /// <summary>
        /// 整托欲销毁REF Pallet移库ZCMoveByLPN(带暂存库位)
        /// 1.根据被移LPN查询其上库存
        /// 2.将库存对应到移库单明细上
        /// 3.在确认之前更新【移动单UDF1】 为暂存人员验证人员(UDF1)，并获取移动单号
        /// 4.确认移库单
        /// </summary>
        /// <param name="moveid">移库单号</param>
        /// <param name="lpn">被移Lpn</param>
        /// <param name="tolpn">接受Pallet</param>
        /// <returns></returns>
        public string ZCMoveByLPN(string moveid, LpnEditDTO lpn, LpnEditDTO tolpn, string detailguids, WHConfigQueryDTO wh)
        {
            // An empty string means success; any other value is an error message for the caller,
            // and it also decides whether the target-LPN upsert at the end runs.
            var rtnResult = string.Empty;
            var unity = UnityTool.GetUnityContainer(ref wh);
            var invService = unity.Resolve<InvInfoService>();
            var torbezaService = unity.Resolve<ITorbezaService>();
            var user = UserContext.GetLoginUser();
            string tanguan = string.Empty;

            // The user's personnel IDs (flag "Y") are joined with commas after removing
            // duplicates, so IDs A, B, A give "A,B"; this value is written to MOVE_UDF1 in both
            // the create and the confirm step.
            var personList = torbezaService.GetPersonnelManageDatas(user.UserID, "Y");
            if (personList != null && personList.Any())
            {
                //记录暂存人
                tanguan = string.Join(",", personList.Select(s => s.PERSONNEL_ID).Distinct().ToArray());
                // Keeps the stored value within 100 characters; the cut can fall inside an ID.
                if (tanguan.Length > 100) { tanguan = tanguan.Substring(0, 100); }
            }

            // An empty moveid selects the create step; a given moveid selects the confirm step.
            if (string.IsNullOrEmpty(moveid))
            {
                //1.根据被移LPN查询其上库存
                var invrepo = unity.Resolve<CrudRepository<vinventory>>();
                var invsearchpara = new SearchParameters();
                // A page size of 9999 lets a single page hold every inventory row for this LPN at
                // its location.
                invsearchpara.PageInfo.PageSize = 9999;
                invsearchpara.QueryModel.Items.Add(new ConditionItem() { Field = "LPN_ID", Method = QueryMethod.EqualTo, Value = lpn.LPN_ID });
                invsearchpara.QueryModel.Items.Add(new ConditionItem() { Field = "LOC", Method = QueryMethod.EqualTo, Value = lpn.LOC });
                //可用量必须大于0才可以移
                invsearchpara.QueryModel.Items.Add(new ConditionItem() { Field = "AVAILABLE_QTY", Method = QueryMethod.GreaterThan, Value = 0 });
                // Adds the warehouse's authorized area or location conditions, so inventory
                // outside the user's permitted areas is not picked up.
                CommonMethod.SearchAddAuthAreaOrLoc<vinventory>(invsearchpara, wh);
                var invs = invrepo.GetByPage(invsearchpara, "", false);
                // With no matching inventory the localized message is returned at once and the LPN
                // upsert below is skipped.
                if (invs != null && invs.ToList().Count > 0)
                {
                    //2.将库存对应到移库单明细上
                    var invdtos = WmsAutoMapper.Mapper.Map<List<vinventory>, List<InvQueryDTO>>(invs.ToList());
                    // The move quantity is the sum of USABLE_QTY over all rows, e.g. rows of 5 and
                    // 3 move 8 units to tolpn's location and LPN.
                    var moveqty = invdtos.Sum(q => q.USABLE_QTY);
                    //3.新建移库单及单明细数据，pending
                    var rltMoveRtn = new SyncResult();
                    // System setting SYS-10196 chooses NewMoveForRF instead of MoveForRF; both
                    // receive the same arguments.
                    if (CacheSysSetting.IsSettingSwitchOn(unity, "SYS-10196"))
                    {
                        rltMoveRtn = invService.NewMoveForRF(invdtos, wh.WH_GID, moveqty, tolpn.LOC, null, tolpn.LPN_ID, wh, new InvMoveUDfEditDTO { MOVE_UDF1 = tanguan });
                    }
                    else
                    {
                        rltMoveRtn = invService.MoveForRF(invdtos, wh.WH_GID, moveqty, tolpn.LOC, null, tolpn.LPN_ID, wh, new InvMoveUDfEditDTO { MOVE_UDF1 = tanguan });
                    }
                    // Only ERROR_MSG is kept from the sync result, so no move id is returned from
                    // the create step.
                    rtnResult = rltMoveRtn.ERROR_MSG;
                }
                else { return C.R("CustomizationWebApiService_000057"); }
            }
            else
            {
                //4.确认移库单
                rtnResult = invService.MoveConfirmForRF(moveid, detailguids, wh);

                if (string.IsNullOrEmpty(rtnResult))
                {
                    //更新【移动单UDF1】为暂存人员验证人员(UDF1)
                    var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
                    var moverepo = unity.Resolve<CrudRepositoryBase>();
                    // If the move row is not found the UDF1 update is skipped and the result still
                    // counts as success.
                    var moveent = moverepo.GetByID<inv_move>(moveid);
                    if (moveent != null)
                    {
                        moveent.MOVE_UDF1 = tanguan;
                        moverepo.Update(moveent);
                        // This commit is separate from whatever the confirmation call saved.
                        uow.Commit();
                    }
                }
            }
            if (string.IsNullOrEmpty(rtnResult))
            {
                //创建接受Lpn ,主要利用临时Pallet解绑
                unity = UnityTool.GetUnityContainer(ref wh);

                var rp = unity.Resolve<CrudRepository<lpn>>();
                var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
                // Automatic change detection is off on this context, so the entity is saved
                // through the explicit Insert or Update calls below.
                uow.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
                var existLpn = rp.GetByID(tolpn.LPN_ID);
                // A new LPN copies tolpn's fields, converts nulls, and is set to status OK and
                // active Y before insert.
                if (existLpn == null)
                {
                    existLpn = new lpn();
                    AutoMapperTool.Map(tolpn, existLpn);
                    CommonMethod.ConvertNULL(existLpn, true);
                    existLpn.STATUS = "OK";
                    existLpn.IS_ACTIVE = "Y";
                    this.AutoFillModelData(existLpn);
                    rp.Insert(existLpn);
                }
                else
                {
                    // Copying the stored PRINT_RECORD onto tolpn first keeps MapData from
                    // replacing it with the incoming value.
                    tolpn.PRINT_RECORD = existLpn.PRINT_RECORD;
                    existLpn = CommonMethod.MapData(tolpn, existLpn);
                    this.AutoFillModelData(existLpn);
                    rp.Update(existLpn);
                }
                uow.Commit();
            }
            return rtnResult;
        }

        /// <summary>
        /// 对于 TORBEZA 可更新 指定的二级属性
        /// </summary>
        /// <param name="lotField">原来的值对应的属性</param>
        /// <param name="updateLotField">修改为目标值的属性</param>
        /// <param name="fieldValues">匹配原始值</param>
        /// <param name="updateFieldValues">替换后的值</param>
        public void TorbezaUpdateLotAttribute(string lotField, string updateLotField, List<string> fieldValues, List<string> updateFieldValues)
        {
            // The two lists pair by index: fieldValues[i] is replaced with updateFieldValues[i].
            // Null lists or different lengths only log a message and change nothing.
            if (fieldValues == null || updateFieldValues == null || fieldValues.Count != updateFieldValues.Count)
            {
                LogEx.LogInfo(C.R("CustomizationWebApiService_000058"));
                return;
            }

            var lotProps = typeof(lot_attribute);
            // Both property names are looked up on lot_attribute by reflection; an unknown name
            // throws a BusinessException with that name.
            var fromProp = ReflectionTool.GetPropertyInfoFromCache(lotProps, lotField);
            if (fromProp == null)
            {
                throw new BusinessException(string.Format(C.R("CustomizationWebApiService_000059"), lotField));
            }
            var toProp = ReflectionTool.GetPropertyInfoFromCache(lotProps, updateLotField);
            if (toProp == null)
            {
                throw new BusinessException(string.Format(C.R("CustomizationWebApiService_000060"), updateLotField));
            }

            var repo = unity.Resolve<CrudRepositoryBase>();
            var expression = new DefaultLambdaExpression<lot_attribute>();
            // Loads every lot attribute whose source property equals any of the listed values.
            expression.Contains(fromProp, fieldValues);
            var lotAttribute = repo.GetByQuery<lot_attribute>(expression.GetExpression(), true, false);
            if (lotAttribute.Count > 0)
            {
                var lotIds = lotAttribute.Select(n => n.LOT).ToArray();
                // Keeps only lots with an inv_lot row whose INV_QTY is above 0; lots without stock
                // are left as they are.
                var invlot = repo.GetByQuery<inv_lot>(n => lotIds.Contains(n.LOT) && n.INV_QTY > 0, true, false);
                if (invlot.Count > 0)
                {
                    lotIds = invlot.Select(n => n.LOT).ToArray();
                    lotAttribute = lotAttribute.Where(v => lotIds.Contains(v.LOT)).ToList();
                    foreach (var model in lotAttribute)
                    {
                        var fromValue = Convert.ToString(fromProp.GetValue(model));
                        // Maps each value by position, e.g. fieldValues ["A","B"] and
                        // updateFieldValues ["X","Y"] turn a lot holding "B" into "Y"; if a value
                        // repeats, IndexOf takes its first position.
                        var toValueIndex = fieldValues.IndexOf(fromValue);
                        if (toValueIndex >= 0)
                        {
                            toProp.SetValue(model, updateFieldValues[toValueIndex]);
                            CommonMethod.AutoFillModelData(model, unity);
                        }
                    }
                    // Saves through the class-level unit of work, with no explicit Update call on
                    // the changed entities.
                    _unitofWork.Commit();
                }
            }
        }

        /// <summary>
        /// 根据查询条件查询费用列表，并根据账户做匹配
        /// </summary>
        /// <param name="queryparameters"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public List<VVasChargeDetailListQueryDTO> GetVVasChargDetailListeByQuery(SearchParameters queryparameters, WHConfigQueryDTO wh)
        {
            List<VVasChargeDetailListQueryDTO> dto = new List<VVasChargeDetailListQueryDTO>();
            
            var unity = UnityTool.GetUnityContainer(ref wh);
            var vregionRop = unity.Resolve<CrudRepository<v_vas_charge_detail_list>>();
            var user = UserContext.GetLoginUser();

            // Adds an In condition on CHARGE_OBJECT_ID for the user's owner IDs to the caller's
            // own queryparameters object, so the caller's object is changed too.
            var userowner = UserInfoServiceProxy.GetInstance().GetUserOwnerByUserInfoID(user.UserInfoId.ToString());
            queryparameters.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "CHARGE_OBJECT_ID",
                Method = QueryMethod.In,
                Value = userowner.Select(s => s.OWNER_ID).ToArray()
            });

            // Paging and other conditions come from the caller; each row is mapped and converted
            // before it is added.
            foreach (var item in vregionRop.GetByPage(queryparameters, "", false).ToList())
            {
                var model = new VVasChargeDetailListQueryDTO();
                WmsAutoMapper.Mapper.Map(item, model);
                model = model.ToConvertValue<VVasChargeDetailListQueryDTO>(true, 5);
                dto.Add(model);
            }

            return dto;
        }

        #region 费用明细修改
        /// <summary>
        /// 特定业务操作-计价设置-费用修改界面
        /// </summary>
        /// <param name="VasChargeDetailDto"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public WebApiResult SaveVasChargeDetail(VasChargeDetailEditDTO VasChargeDetailDto, WHConfigQueryDTO wh)
        {
            #region  定义状态值


            //定义原始费用单状态值
            int originWaitStatus = 30;
            //定义原始费用单状态值
            int originCheckStatus = 35;
            //定义原始费用单状态值
            int originConfirmStatus = 40;

            #endregion
            #region  实例化
            var unity = UnityTool.GetUnityContainer(ref wh);
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var ChargeDetailRep = unity.Resolve<CrudRepository<vas_charge_detail>>();
            var ChargeRep = unity.Resolve<CrudRepository<vas_charge>>();
            var ChargeStatusRep = unity.Resolve<CrudRepository<vas_charge_status>>();
            var user = UserContext.GetLoginUser();
            uow.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            #endregion
            // Needs both a charge id and a nonzero line id; otherwise the method falls through to
            // the final failure result.
            if (!string.IsNullOrEmpty(VasChargeDetailDto.VAS_CHARGE_ID) && (CommonMethod.GetDecValue(VasChargeDetailDto.LINE_ID) != 0))
            {
                //根据费用单ID+行号修改该笔费用的数量
                var ChargeDetailModelList = ChargeDetailRep.GetByQuery(q => q.VAS_CHARGE_ID == VasChargeDetailDto.VAS_CHARGE_ID);
                // All details of the charge are loaded once, and the same list later feeds the
                // status sums.
                var ChargeDetailModel = ChargeDetailModelList.FirstOrDefault(q => q.LINE_ID == VasChargeDetailDto.LINE_ID);
                if (ChargeDetailModel != null)
                {
                    #region 修改
                    decimal modifyNumber;
                    // The incoming VAS_CHARGE_UDF10 is the quantity to add; a non-numeric, zero or
                    // negative value falls through to the final failure result.
                    if (Decimal.TryParse(VasChargeDetailDto.VAS_CHARGE_UDF10, out modifyNumber) && modifyNumber > 0)
                    {
                        ChargeDetailModel.VAS_CHARGE_UDF10 = string.IsNullOrEmpty(ChargeDetailModel.VAS_CHARGE_UDF10) ? "0" : ChargeDetailModel.VAS_CHARGE_UDF10;
                        // The new done quantity is the stored UDF10 (empty counts as 0) plus the
                        // added amount, e.g. 3 stored plus 4 added gives 7, which is rejected
                        // against a CHARGE_QTY of 6 and saved against 10.
                        decimal buildNumber = Decimal.Parse(ChargeDetailModel.VAS_CHARGE_UDF10) + modifyNumber;
                        //如果修改之后的数量和大于，原数量，则不生成操作单据 且进行提示
                        if (buildNumber > ChargeDetailModel.CHARGE_QTY)
                        {
                            return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("CustomizationWebApiService_000061") };
                        }
                        else
                        {
                            ChargeDetailModel.VAS_CHARGE_UDF10 = (Decimal.Parse(ChargeDetailModel.VAS_CHARGE_UDF10) + modifyNumber).ToString();
                            //实体自动类型转换并做默认值和空处理
                            this.AutoFillModelData(ChargeDetailModel);
                            ChargeDetailRep.Update(ChargeDetailModel);
                            //跟修改费用单的状态
                            var vaschargeModel = ChargeRep.GetByID(VasChargeDetailDto.VAS_CHARGE_ID);
                            // The sums run over the loaded list, which holds the detail object
                            // just changed, so the new done quantity counts. All done gives status
                            // 40, partly done gives 35, and otherwise 30.
                            var chargeSumNumber = ChargeDetailModelList.Sum(s => s.CHARGE_QTY);
                            var chargeDoneSumNumber = ChargeDetailModelList.Sum(s => decimal.Parse(string.IsNullOrEmpty(s.VAS_CHARGE_UDF10) ? "0" : s.VAS_CHARGE_UDF10));
                            if (chargeDoneSumNumber > 0 && chargeDoneSumNumber == chargeSumNumber)
                            {
                                vaschargeModel.VAS_CHARGE_STATUS = originConfirmStatus;
                            }
                            else if (chargeDoneSumNumber > 0 && chargeDoneSumNumber < chargeSumNumber)
                            {
                                vaschargeModel.VAS_CHARGE_STATUS = originCheckStatus;
                            }
                            else
                            {
                                vaschargeModel.VAS_CHARGE_STATUS = originWaitStatus;
                            }
                            //实体自动类型转换并做默认值和空处理
                            this.AutoFillModelData(vaschargeModel);
                            ChargeRep.Update(vaschargeModel);

                            //生成费用单操作历史
                            var ChargeStatusModel = ChargeStatusRep.GetByQuery(q => q.VAS_CHARGE_ID == VasChargeDetailDto.VAS_CHARGE_ID && q.STATUS == vaschargeModel.VAS_CHARGE_STATUS).FirstOrDefault();
                            if (ChargeStatusModel != null)
                            {
                                ChargeStatusModel.EXECUTE_BY = UserContext.GetLoginUser().UserID;
                                if (vaschargeModel.VAS_CHARGE_STATUS == originCheckStatus)
                                {
                                    // The begin date is set only the first time the charge reaches
                                    // status 35, while the end date is reset on every save that
                                    // reaches 40.
                                    ChargeStatusModel.EXECUTE_B_DATE = ChargeStatusModel.EXECUTE_B_DATE == null ? DateTime.Now : ChargeStatusModel.EXECUTE_B_DATE;
                                }
                                if (vaschargeModel.VAS_CHARGE_STATUS == originConfirmStatus)
                                {
                                    ChargeStatusModel.EXECUTE_E_DATE = DateTime.Now;
                                }
                                ChargeStatusRep.Update(ChargeStatusModel);
                            }

                            // One commit saves the detail, the header and the history row
                            // together.
                            uow.Commit();

                            return new WebApiResult { EXEC_RESULT = "Y", ERROR_MSG = C.R("CustomizationWebApiService_000062") };
                        }
                    }
                    #endregion
                }
                else
                {
                    return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("CustomizationWebApiService_000063") };
                }

            }
            return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("CustomizationWebApiService_000064") };
        }
        #endregion
    }
}
