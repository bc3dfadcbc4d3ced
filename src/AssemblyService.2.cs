/*
 * Creates, copies and edits assembly orders, and checks their quantities before assembly.
 * AddAssemblyOrder takes one of two paths. For an existing order, it loads the order through Init,
 * checks it with CheckExist and CheckOrderStatus, and rescales the BOM lines. For a new order, it
 * generates a number, can copy component lines from the active BOM, and adds one status-tracking
 * row per configured status code. CopyAssemblyOrder clones an order, its status rows and its BOM
 * lines inside one explicit database transaction. CheckExist, CheckOrderStatus,
 * IsStandardAssembly, CheckReceiveds and CheckPickedBomEnough all read the shared _assemblyOrder
 * field, so it must be loaded before any of them is called.
 */
#region using

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.Contract.ConvertValue;
using SCM.Contract.ConvertValue.Extensions;
using SCM.Framework.Dao.EntityFramework;
using SCM.RoleManage.DTO;
using SCM.RoleManage.DTO.Enum;
using SCM.RoleManage.IService;
using SCM.WMS7.Constants;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Mobile;
using SCM.WMS7.DTO.Api.WorkFlow;
using SCM.WMS7.DTO.Communication;
using SCM.WMS7.DTO.Criterion;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Edit.WorkFlow;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.DTO.Search.WorkFlow;
using SCM.WMS7.DTO.ViewModel.WorkFlow;
using SCM.WMS7.Factory.CodeDefinition;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Api;
using SCM.WMS7.Service.BarCode;
using SCM.WMS7.Service.BasicData;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.BusinessRule;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Cache.ConvertValue;
using SCM.WMS7.Service.Common.Cache.RoleManage;
using SCM.WMS7.Service.Common.Criterion;
using SCM.WMS7.Service.Common.CrudCustomValidationRule.Impl;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.EFEx.EFPagingWrap;
using SCM.WMS7.Service.Common.EFEx.EFPagingWrap.ExpressionToCondition;
using SCM.WMS7.Service.Common.EFEx.GenericDAO;
using SCM.WMS7.Service.Common.Extensions;
using SCM.WMS7.Service.Common.MultiLanguage;
using SCM.WMS7.Service.Data;
using SCM.WMS7.Service.DataMigration;
using SCM.WMS7.Service.Diagnostics;
using SCM.WMS7.Service.Diagnostics.Impl;
using SCM.WMS7.Service.Diagnostics.Impl.OutBound;
using SCM.WMS7.Service.FileManger;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.StockInfo;
using SCM.WMS7.Service.MasterDataCrud;
using SCM.WMS7.Service.Mobile;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.RedisCache.Interface;
using SCM.WMS7.Service.Report;
using SCM.WMS7.Service.Report.Generator;
using SCM.WMS7.Service.Report.Parameter;
using SCM.WMS7.Service.Validation;
using SCM.WMS7.Service.Validation.FluentValidation.AppointmentOrder;
using SCM.WMS7.Service.VAS;
using SCM.WMS7.Service.WorkFlow;
using SCM.WMS7.Service.Wrapper;
using WmsAutoMapper;
using WmsAutoMapper.DynamicMapping;
using WmsAutoMapper.EntityExtention;
using Quantum;
using static SCM.WMS7.Service.Common.SysCodeSetting;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common;
using static SCM.WMS7.Service.Common.EFEx.PagingParam;
using SCM.WMS7.CodeRule;

#endregion

namespace SCM.WMS7.Service {
    public partial class AssemblyService: BaseVasService, IService.IAssemblyService, IHasGenerateLot {
        
        #region 装配

        /// <summary>
        ///  增加组装单
        /// </summary>
        public string AddAssemblyOrder(AssemblyOrderEditDTO adto, AssemblyOrderParameter param) {
            // A null param falls back to defaults, so param.IsSaveBomDetail can be read later
            // without a null check.
            if(param == null) {
                param = new AssemblyOrderParameter();
            }
            
            if(adto == null) {
                throw new BusinessException("传入组装单参数有误!");
            }

            // This fresh entity is replaced by the loaded row when editing, and filled from the
            // DTO when creating.
            assembly_order assemblyorder = new assembly_order();
            // The owner cache is used only when creating, to look up the SKU name.
            CacheOwnerInfo cacheOwnerManager = _unity.Resolve<CacheOwnerInfo>();
            // A non-empty ASSEMBLY_ID means edit; an empty one means create under a newly
            // generated number.
            if(!string.IsNullOrEmpty(adto.ASSEMBLY_ID)) {
                //修改组装单
                assemblyorder = _repo.GetByID<assembly_order>(adto.ASSEMBLY_ID);
                // Init must run before the checks below, because CheckExist throws when
                // _assemblyOrder is null and CheckOrderStatus and IsStandardAssembly dereference
                // it.
                Init(adto.ASSEMBLY_ID);
                CheckExist();
                // A standard order (mode "10") can be edited only while New. Other modes stay
                // editable through allocation, picking, moving and partial assembly.
                if(IsStandardAssembly) {
                    CheckOrderStatus(AssemblyOrderStatus.New);
                }
                else {
                    CheckOrderStatus(AssemblyOrderStatus.New, AssemblyOrderStatus.PartAllocated, AssemblyOrderStatus.Allocated, AssemblyOrderStatus.PartPicked, AssemblyOrderStatus.Picked, AssemblyOrderStatus.Moved, AssemblyOrderStatus.PartAssemlby);
                }

                // Only a change from dynamic to standard mode is refused here; the reverse change
                // and unchanged modes pass.
                if(AssemblyOrderMode.Dynamic.Equals(assemblyorder.ASSEMBLY_MODE) && AssemblyOrderMode.Standard.Equals(adto.ASSEMBLY_MODE)) {
                    throw new BusinessException(string.Format(C.R("VAS_000001"), assemblyorder.ASSEMBLY_ID));
                }
                // The SKU owner is derived from the owner only when the caller left it empty.
                if (string.IsNullOrEmpty(adto.SKU_OWNER_ID)) {
                    adto.SKU_OWNER_ID = CommonMethod.ConvertSkuOwner(adto.OWNER_ID, _unity);
                }
                // The DTO values overwrite the loaded row. A status of zero or below is then reset
                // to New, so an edit cannot leave the order without a status.
                adto.ToModel(assemblyorder);
                if(assemblyorder.ASSEMBLY_STATUS <= 0) {
                    assemblyorder.ASSEMBLY_STATUS = AssemblyOrderStatus.New;
                }

                assemblyorder.AutoFillModelData(_unity, true);
                _repo.Update(assemblyorder);
                // Existing BOM lines are rescaled only in standard mode, where ASSEMBLY_BOM_QTY is
                // recalculated as the order quantity times the per-unit BOM_QTY. For example,
                // ASSEMBLY_QTY 4 with BOM_QTY 2.5 gives 10. Dynamic-mode lines keep their stored
                // quantities.
                List<assembly_bom_detail> boms = _repo.GetByQuery<assembly_bom_detail>(s => s.ASSEMBLY_ID == adto.ASSEMBLY_ID, true, false);
                if(boms != null && boms.Count > 0 && IsStandardAssembly) {
                    boms.ForEach(bom => {
                        bom.ASSEMBLY_BOM_QTY = assemblyorder.ASSEMBLY_QTY * bom.BOM_QTY;
                        this.AutoFillModelData(bom);
                        _repo.Update(bom);
                    });
                }

                // The edit is logged before the single commit, so the order, its BOM lines and the
                // log entry are saved together.
                _operationLogProcessor.Log(new OperationInfo()
                {
                    BussnessId = adto.ASSEMBLY_ID,
                    OperationModule = OperationModule.ASSEMBLY,
                    Operation = Operation.Edit,
                });

                _unitofWork.Commit();
            }
            else {
                // The new number is written back to the DTO, which makes it the method's return
                // value and the ORDER_ID of the status rows.
                adto.ASSEMBLY_ID = _genService.GenNextNumStr("ASSEMBLY_ORDER");
                if(string.IsNullOrEmpty(adto.SKU_OWNER_ID)) {
                    adto.SKU_OWNER_ID = CommonMethod.ConvertSkuOwner(adto.OWNER_ID, _unity);
                }
                // The SKU name comes from the owner cache rather than from the caller's DTO.
                adto.SKU_NAME = cacheOwnerManager.GetSku(adto.OWNER_ID, adto.SKU_ID).SKU_NAME;
                adto.ToModel(assemblyorder);
                this.AutoFillModelData(assemblyorder);
                List<assembly_status> rules;
                // Component lines are copied only when the caller sets IsSaveBomDetail. The active
                // BOM (IS_ACTIVE "Y") for the order's owner and SKU supplies the components, and
                // each component's sku_rule supplies its consumable flag.
                if(assemblyorder != null && param.IsSaveBomDetail) {
                    string bomId = _repo.Get<bom>(x => x.OWNER_ID == assemblyorder.OWNER_ID && x.SKU_ID == assemblyorder.SKU_ID && x.IS_ACTIVE == "Y")?.BOM_ID;
                    List<bom_detail> bomDetails = _repo.GetByQuery<bom_detail>(s => s.BOM_ID == bomId, true, false);
                    string[] bomDetailSkuIDs = bomDetails.Select(b => b.COMPONENT_SKU_ID).ToArray();
                    List<sku_rule> skuRules = _repo.GetByQuery<sku_rule>(s => s.OWNER_ID == assemblyorder.OWNER_ID && bomDetailSkuIDs.Contains(s.SKU_ID), true, false);
                    if(bomDetails != null && bomDetails.Count > 0) {
                        // Line numbers start at 1 and follow the order in which the BOM detail
                        // query returns its rows.
                        int i = 1;
                        foreach(bom_detail item in bomDetails) {
                            assembly_bom_detail bomDetail = new assembly_bom_detail();
                            bomDetail.ASSEMBLY_ID = assemblyorder.ASSEMBLY_ID;
                            bomDetail.LINE_ID = i;
                            bomDetail.OWNER_ID = assemblyorder.OWNER_ID;
                            bomDetail.SKU_ID = item.COMPONENT_SKU_ID;
                            bomDetail.SKU_NAME = item.COMPONENT_SKU_NAME;
                            bomDetail.BOM_QTY = item.BOM_QTY;
                            bomDetail.SCRAP_RATE = item.SCRAP_RATE;
                            bomDetail.DIFF_RATE = item.DIFF_RATE;
                            // The required component quantity is the order quantity times the
                            // per-unit quantity; for example, ASSEMBLY_QTY 3 and BOM_QTY 2 give 6.
                            // Nothing is picked yet, so PICKED_QTY starts at 0.
                            bomDetail.ASSEMBLY_BOM_QTY = assemblyorder.ASSEMBLY_QTY * item.BOM_QTY;
                            bomDetail.PICKED_QTY = 0;
                            bomDetail.IS_MAIN_CONPONENT = item.IS_MAIN_CONPONENT;
                            bomDetail.IS_INHERIT_LOT = item.IS_INHERIT_LOT;
                            // A component without a sku_rule row gets a null IS_CONSUMABLES.
                            bomDetail.IS_CONSUMABLES = skuRules.FirstOrDefault(s => s.SKU_ID == item.COMPONENT_SKU_ID)?.IS_CONSUMABLES;
                            this.AutoFillModelData(bomDetail);
                            _repo.Insert(bomDetail);
                            i++;
                        }
                    }
                    else {
                        // An active BOM with no lines is an error only in standard mode; a dynamic
                        // order may be saved without component lines.
                        if(AssemblyOrderMode.Standard.Equals(assemblyorder.ASSEMBLY_MODE)) {
                            throw new Exception(C.R("VAS_000005 "));
                        }
                    }
                }
                // The order row is inserted after its BOM lines are queued. _assemblyOrder is then
                // set, so later members of this instance work on the new order.
                _repo.Insert(assemblyorder);
                _assemblyOrder = assemblyorder;
                // Status rows are built only if none exist yet for this order number. The status
                // rows, the operation log and the commit all sit inside this check.
                rules = _repo.GetByQuery<assembly_status>(s => s.ORDER_ID == adto.ASSEMBLY_ID, true, false);
                if(rules == null || rules.Count == 0) {
                    SysCodeSetting sys = new SysCodeSetting(SysCodeSetting.ASSEMBLY_STATUS, _unity);
                    foreach(var syscode in sys.Details) {
                        // Codes 20, 40, 51, 60 and 80 get no tracking row. Every other
                        // ASSEMBLY_STATUS code gets one, carrying its SEQ_NO and Chinese
                        // description.
                        List<string> code_25_30 = new List<string>() { "20", "40", "51", "60", "80" };
                        if(!code_25_30.Contains(syscode.SYS_CODE)) {
                            assembly_status assemblystatus = new assembly_status();
                            assemblystatus.GUID = Guid.NewGuid().ToString("N");
                            assemblystatus.SEQ_NO = Convert.ToDecimal(syscode.SEQ_NO);
                            assemblystatus.STATUS = int.Parse(syscode.SYS_CODE);
                            assemblystatus.STATUS_NAME = syscode.SYS_CODE_DESCR_CH;
                            assemblystatus.ORDER_ID = adto.ASSEMBLY_ID;
                            assemblystatus.WH_ID = adto.WH_ID;
                            // Only the status "10" row is stamped as executed by the current user,
                            // with begin and end times both set to now, so the creation step shows
                            // as done.
                            if(syscode.SYS_CODE == "10") {
                                assemblystatus.EXECUTE_BY = User.UserID;
                                assemblystatus.EXECUTE_B_DATE = DateTime.Now;
                                assemblystatus.EXECUTE_E_DATE = DateTime.Now;
                            }
                            this.AutoFillModelData(assemblystatus);
                            _repo.Insert(assemblystatus);
                        }
                    }

                    _operationLogProcessor.Log(new OperationInfo()
                    {
                        BussnessId = adto.ASSEMBLY_ID,
                        OperationModule = OperationModule.ASSEMBLY,
                        Operation = Operation.New,
                    });

                    // The create path commits through _unitofWorkWrap, while the edit path commits
                    // through _unitofWork.
                    _unitofWorkWrap.Commit();
                }
            }

            return adto.ASSEMBLY_ID;
        }

        /// <summary>
        /// 复制组装单
        /// </summary>
        public string CopyAssemblyOrder(string id) {
            // The explicit transaction spans several _unitofWork.Commit calls. The order, its
            // status rows and its BOM lines are therefore kept together or rolled back together in
            // the catch block.
            var dbT = _unitofWork.DataContext.Database.BeginTransaction();
            try {
                var model = _repo.GetByID<assembly_order>(id);
                if(model == null) {
                    throw new Exception(C.R("组装单" + id + "不存在或已删除"));
                }
                assembly_order assemblyOrderNewModel = new assembly_order();

                // The source's BOM lines and status rows are read before the new order is
                // inserted, so the copy sees only the source's rows.
                var boms = _repo.GetByQuery<assembly_bom_detail>(a => a.ASSEMBLY_ID == id);

                var status = _repo.GetByQuery<assembly_status>(a => a.ORDER_ID == id);

                AssemblyOrderEditDTO edto = new AssemblyOrderEditDTO();
                // The source order is copied through a DTO. It then gets a new number, the current
                // user as creator, cleared update stamps and status "10".
                model.ToDTO(edto);

                edto.ASSEMBLY_ID = _genService.GenNextNumStr("ASSEMBLY_ORDER");
                edto.CREATED_BY = this.User.UserID;
                edto.CREATED_DATE = DateTime.Now;
                edto.UPDATED_BY = null;
                edto.UPDATED_DATE = null;
                edto.ASSEMBLY_STATUS = "10"; // 初始状态
                edto.ToModel(assemblyOrderNewModel);
                this.AutoFillModelData(assemblyOrderNewModel);
                _repo.Insert(assemblyOrderNewModel);

                // Each source status row is cloned under a new GUID. Only status 10 is stamped as
                // executed now by the current user; all other rows have their execution data
                // cleared, so the copy starts fresh however far the source had progressed.
                foreach(var ss in status) {
                    assembly_status newStatus = new assembly_status();
                    newStatus.GUID = Guid.NewGuid().ToString();
                    newStatus.ORDER_ID = assemblyOrderNewModel.ASSEMBLY_ID;
                    newStatus.WH_ID = ss.WH_ID;
                    newStatus.STATUS = ss.STATUS;
                    newStatus.STATUS_NAME = ss.STATUS_NAME;
                    newStatus.SEQ_NO = ss.SEQ_NO;
                    newStatus.CREATED_BY = this.User.UserID;
                    newStatus.CREATED_DATE = DateTime.Now;
                    newStatus.UPDATED_BY = null;
                    newStatus.UPDATED_DATE = null;

                    if(newStatus.STATUS == 10) {
                        newStatus.EXECUTE_B_DATE = DateTime.Now;
                        newStatus.EXECUTE_E_DATE = DateTime.Now;
                        newStatus.EXECUTE_BY = this.User.UserID;
                    }
                    else {
                        newStatus.EXECUTE_B_DATE = null;
                        newStatus.EXECUTE_E_DATE = null;
                        newStatus.EXECUTE_BY = null;
                    }
                    this.AutoFillModelData(newStatus);
                    _repo.Insert(newStatus);
                }

                _operationLogProcessor.Log(new OperationInfo()
                {
                    BussnessId = assemblyOrderNewModel.ASSEMBLY_ID,
                    OperationModule = OperationModule.ASSEMBLY,
                    Operation = Operation.New,
                });

                // The order and its status rows are committed first. BOM lines are then inserted
                // and committed one at a time, all still inside dbT.
                this._unitofWork.Commit();

                foreach(var boom in boms) {
                    AssemblyBomDetailEditDTO bomDTO = new AssemblyBomDetailEditDTO();
                    boom.ToDTO(bomDTO);
                    assembly_bom_detail newB = new assembly_bom_detail();
                    bomDTO.ASSEMBLY_ID = assemblyOrderNewModel.ASSEMBLY_ID;
                    // Picked quantities are reset so the copy starts with nothing picked. Per-unit
                    // and required quantities carry over from the source line.
                    bomDTO.PICKED_QTY = 0; // 初始化成0
                    bomDTO.UPDATED_BY = null;
                    bomDTO.UPDATED_DATE = null;
                    bomDTO.CREATED_BY = this.User.UserID;
                    bomDTO.CREATED_DATE = DateTime.Now;
                    bomDTO.ToModel(newB);
                    this.AutoFillModelData(newB);
                    _repo.Insert(newB);
                    this._unitofWork.Commit();
                }

                dbT.Commit();
                return assemblyOrderNewModel.ASSEMBLY_ID;

            }
            catch(Exception ex) {
                // Any failure rolls back everything written in the transaction. A new Exception is
                // then thrown, whose message includes the original message but which does not wrap
                // the original exception.
                dbT.Rollback();
                throw new Exception(C.R("复制失败，失败信息" + ex.Message));
            }
        }

        /// <summary>
        /// 修改组装单
        /// </summary>
        public string UpdateAssemblyOrder(AssemblyOrderEditDTO adto) {
            // Unlike AddAssemblyOrder, this method checks neither status nor mode. A null DTO or
            // an empty ASSEMBLY_ID changes nothing, and the method returns the DTO's ASSEMBLY_ID,
            // which is null for a null DTO.
            if (adto!=null)
            {
                assembly_order assemblyorder = new assembly_order();
                if (!string.IsNullOrEmpty(adto.ASSEMBLY_ID)) {
                    //修改组装单
                    assemblyorder = _repo.GetByID<assembly_order>(adto.ASSEMBLY_ID);
                    if (assemblyorder == null) {
                        throw new BusinessException(C.R("VAS_000007"));
                    }
                    if (string.IsNullOrEmpty(adto.SKU_OWNER_ID)) {
                        adto.SKU_OWNER_ID = CommonMethod.ConvertSkuOwner(adto.OWNER_ID , _unity);
                    }
                  
                    adto.ToModel(assemblyorder);
                    assemblyorder.AutoFillModelData(_unity, true);
                    _repo.Update(assemblyorder);

                    _operationLogProcessor.Log(new OperationInfo()
                    {
                        BussnessId = adto.ASSEMBLY_ID,
                        OperationModule = OperationModule.ASSEMBLY,
                        Operation = Operation.Edit,
                    });

                    _unitofWork.Commit();
                }
            }

            return adto?.ASSEMBLY_ID;
        }

        /// <summary>
        /// BOM明细数量校验
        /// </summary>
        public void CheckBomDetailQty(AssemblyBomDetailEditDTO adto, assembly_order orderModel) {
            // A line's quantity must equal its per-unit quantity times the order quantity; BOM_QTY
            // 2 and ASSEMBLY_QTY 5 require 10. A mismatch is allowed only when the owner's setting
            // SYS-10104 is on and the order is not in standard mode.
            if(adto.BOM_QTY * orderModel.ASSEMBLY_QTY != adto.ASSEMBLY_BOM_QTY) {
                if(!CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-10104", orderModel.OWNER_ID) || AssemblyOrderMode.Standard.Equals(orderModel.ASSEMBLY_MODE)) {
                    throw new Exception(C.R("VAS_000009"));
                }
            }
        }

        /// <summary>
        /// 确认订单存在
        /// </summary>
        private void CheckExist() {
            // Guards every step that dereferences _assemblyOrder, so it must run after Init.
            if(_assemblyOrder == null) {
                throw new BusinessException(C.R("VAS_000007"));
            }
        }

        /// <summary>
        /// 确认订单状态是否合规
        /// </summary>
        /// <param name="status">订单状态</param>
        private void CheckOrderStatus(params int[] status) {
            // A cancelled or closed order is rejected here only when _isCheckStatusLegal is set;
            // otherwise it falls through to the list check below.
            if(_assemblyOrder.ASSEMBLY_STATUS.Equals(CommonStatus.Cancelled) || _assemblyOrder.ASSEMBLY_STATUS.Equals(AssemblyOrderStatus.Closed)) {
                if(_isCheckStatusLegal) {
                    throw new BusinessException(string.Format("{0}," + C.R("VAS_000012"), _assemblyOrder.ASSEMBLY_ID));
                }
            }
            // An empty status list skips the allowed-status check. Otherwise the error message
            // names every allowed status through the ASSEMBLY_ORDER_STATUS code table.
            if(status.Length > 0 && !status.Contains(_assemblyOrder.ASSEMBLY_STATUS)) {
                SysCodeSetting sys = new SysCodeSetting(SysCodeSetting.ASSEMBLY_ORDER_STATUS);
                throw new BusinessException(string.Format(C.R("VAS_000013"), string.Join(",", status.Select(n => sys.GetDetailName(n.ToString())))));
            }
        }

        /// <summary>
        /// 是否标准组装
        /// </summary>
        public bool IsStandardAssembly {
            // Mode "10" is standard assembly. The property reads _assemblyOrder, so the order must
            // be loaded first.
            get { return _assemblyOrder.ASSEMBLY_MODE.Equals("10"); }
        }

        /// <summary>
        /// 确认装配数量合理
        /// </summary>
        private void CheckReceiveds(List<AssemblyOrderReceivedReqeustDTO> receiveds) {
            // A null or empty request passes without any check.
            if(receiveds == null || receiveds.Count == 0) {
                return;
            }
            // Every requested line must have a positive quantity before any totals are compared.
            if(receiveds.Any(n => n.ASSEMBLY_QTY <= 0)) {
                throw new BusinessException(C.R("VAS_000014"));
            }

            decimal sumAssembly = receiveds.Sum(n => n.ASSEMBLY_QTY);
            decimal sumAssembled;
            // With partial assembly, the requested total must fit into what is left of the order.
            // For example, an order of 10 with 4 already assembled accepts at most 6; a null
            // assembled total counts as 0.
            if(CanPartAssembly) {
                sumAssembled = Details.Sum(n => n.ASSEMBLY_QTY) ?? 0;
                if(sumAssembly > _assemblyOrder.ASSEMBLY_QTY - sumAssembled) {
                    throw new BusinessException(string.Format(C.R("VAS_000015"), sumAssembly, (_assemblyOrder.ASSEMBLY_QTY - sumAssembled), _assemblyOrder.ASSEMBLY_QTY, sumAssembled));
                }
                // Picked stock is checked against the total of all received lines, so two lines of 5
                // each need the picked quantity for 10.
                foreach(var item in receiveds) {

                    // Standard orders take components from BomDetailInfo using COMPONENT_SKU_ID,
                    // while other modes use the order's own BOM lines using SKU_ID.
                    if(IsStandardAssembly) {
                        foreach(var bom in BomDetailInfo) {
                            CheckPickedBomEnough(bom.BOM_QTY, sumAssembly, bom.OWNER_ID, bom.COMPONENT_SKU_ID);
                        }
                    }
                    else {
                        foreach(var bom in BomDetails) {
                            CheckPickedBomEnough(bom.BOM_QTY.Value, sumAssembly, bom.OWNER_ID, bom.SKU_ID);
                        }
                    }
                }
            }
            else {
                // Without partial assembly, the picked total in the pick details must match the
                // total recorded on the BOM lines, and the request must cover the whole order
                // quantity at once.
                var sumPickDetails = PickDetails.Sum(p => p.PICKED_QTY);
                var sumPicked = BomDetails.Sum(p => p.PICKED_QTY);
                if(sumPickDetails != sumPicked) {
                    throw new BusinessException(C.R(string.Format(C.R("VAS_000016"), _assemblyOrder.ASSEMBLY_ID)));
                }
                if(sumAssembly != _assemblyOrder.ASSEMBLY_QTY) {
                    throw new BusinessException(C.R(string.Format(C.R("VAS_000017"), _assemblyOrder.ASSEMBLY_ID)));
                }
            }
        }

        private void CheckPickedBomEnough(decimal bomQty, decimal assemblyQty, string ownerId, string skuId) {
            // The needed quantity is the per-unit quantity times the assembly quantity; for
            // example, 2 × 10 = 20. Only pick rows for the same owner and SKU whose
            // IS_CONSUMABLES_OVER_ALLOCATE is "N" count toward the picked total.
            decimal needQty = bomQty * assemblyQty;
            var pickedQty = PickDetails.Where(p => p.OWNER_ID == ownerId && p.SKU_ID == skuId && p.IS_CONSUMABLES_OVER_ALLOCATE.Equals("N")).Sum(p => p.PICKED_QTY);
            if(pickedQty < needQty) {
                throw new BusinessException(string.Format(C.R("VAS_000018"), _assemblyOrder.SKU_ID, skuId, needQty, pickedQty));
            }
        }
        #endregion 装配
    }
}
