/*
 * Runs the cost-check step for one stock transfer order and returns its billing summary. It loads
 * the transfer, requires it to be Allocated and to have a CostCheck status row, and bills it once
 * when it is not yet marked as billed. It then reads the transfer's receivable bill, or the
 * payable bill if there is none, into a CostInfoEditDTO with totals and detail lines. If neither
 * bill exists, the status row and the order are reset to Allocated, IS_BILLING becomes "N", the
 * reset is committed and a BusinessException is thrown. Every repository and service comes from
 * the container chosen for the warehouse config wh, and they are committed through one unit of
 * work.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.BaseClass.Service;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;

using Quantum.Framework.WebController;
using Quantum.Framework.Session;
using Newtonsoft.Json;
using SCM.WMS7.Service.IService;
using Quantum.Framework.Core.StandardLib.Core.Dapper;
using System.Transactions;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Microsoft.Extensions.Configuration;
using SCM.Contract.Common.IDataAccess;
using SCM.WMS7.DataAccess;
using SCM.WMS7.DTO.Base;
using SCM.WMS7.DTO.Query;
using Quantum.Applications.OutputProcessingManager.DataAccess.SQLSever;
using SCM.WMS7.DTO.Commond;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Framework;
using Quantum.Framework.Infrastructure.MultiSqlServerAccess.Interface;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using SCM.WMS7.Service.Mq.CanWMQ;
using WmsAutoMapper;
using Quantum.FrameWorkCore.Utility;
using SCM.Contract.ConvertValue;
using Quantum.Framework.Core.StandardLib.CoreStandardLibBusiness.Controller;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;

using SCM.WMS7.Service.Exchange.Process;
using SCM.WMS7.Service.Tools.OperationLog;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IService.IOutboundInfoService
    {

        #region 转库 成本核算
        /// <summary>
        /// 转库 成本核算
        /// </summary>
        /// <param name="otransferid"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public CostInfoEditDTO OTransferChargeCost(string otransferid, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null)
        {

            List<SyncResult> syncResults = new List<SyncResult>() { };
            string userid = UserContext.GetUserSessionID();
            // The container is picked from the warehouse config passed by reference, and every
            // repository, service and the unit of work below are resolved from this one container.
            var _unityContainer = UnityTool.GetUnityContainer(ref wh);
            //仓储相关
            var oTransferRepository = _unityContainer.Resolve<CrudRepository<SCM.WMS7.Model.Models.inv_otransfer>>();
            var oTransferStatusRepository = _unityContainer.Resolve<CrudRepository<SCM.WMS7.Model.Models.inv_otransfer_status>>();

            var oDetailRepository = _unityContainer.Resolve<CrudRepository<SCM.WMS7.Model.Models.inv_otransfer_opick_detail>>();
            var opackDetailRepository = _unityContainer.Resolve<CrudRepositoryBase>();

            //准实时计费|
            var billingService = _unityContainer.Resolve<BillingService>();
            var invFuntion = _unityContainer.Resolve<InvFunction>();
            //公共方法
            var invInfoCommonMethod = _unityContainer.Resolve<InvCommonMethod>();

            var login_User = UserContext.GetLoginUser();
            // Commit on this unit of work follows each group of repository Update calls in this
            // method.
            var unitOfWork = _unityContainer.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
            //返回结果

            CostInfoEditDTO result = new CostInfoEditDTO();
            result.ORDER_ID = otransferid;

            // With EF Core automatic change detection off, SaveChanges does not scan tracked
            // entities for edits on its own, so entities that must be saved are passed to Update
            // before Commit.
            unitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;

            var oTransferStatusDict = CommonMethod.GetSysCodeDictonary("OTransferStatus", _unityContainer);

            // Only the first matching transfer is used; when none exists the final else branch
            // throws.
            var oTransferModel = oTransferRepository.GetByQuery(s => s.OTRANSFER_ID == otransferid).FirstOrDefault();

            if (oTransferModel != null)
            {
                // Cost checking is allowed only while the transfer header is in the Allocated
                // status.
                if (oTransferModel.OTRANSFER_STATUS_SC != InvOtransferStatus.Allocated)
                {
                    throw new BusinessException(C.R("InboundInfoService_000328"));
                }
                // detailStatus holds all status rows of the order. It must contain a CostCheck
                // row, which is stamped here, and it is also passed to GetOperationFlowStatus when
                // the flow text is rebuilt.
                var detailStatus = oTransferStatusRepository.GetByQuery(s => s.ORDER_ID == otransferid);
                var status = detailStatus.FirstOrDefault(f => f.STATUS == InvOtransferStatus.CostCheck);

                if (status == null)
                {
                    throw new BusinessException(C.R("InvInfoService_000573"));
                }

                // BuildBillCharge fills OutReceivableId on this object, and that value decides
                // below whether billing succeeded.
                var billingChargeParameters = new BillingChargeParameters();
                var detailOPack = oDetailRepository.GetByQuery(q => q.OTRANSFER_ID == otransferid);
                var inboundModel = new InvOtransferEditDTO();
                // The entity is mapped to the edit DTO because the two object-ID builders on
                // BillingService take that DTO.
                WmsAutoMapper.Mapper.Map(oTransferModel, inboundModel);

                //计费开始
                var ownerId = "";
                var billOwnerName = "";


                // The owner name is looked up by primary key only when an owner ID was built.
                // Otherwise billOwnerName stays empty.
                ownerId = billingService.BuiltBillingChargeObjectID(inboundModel);
                if (!string.IsNullOrEmpty(ownerId))
                    billOwnerName = _unityContainer.Resolve<CrudRepository<SCM.WMS7.Model.Models.owner>>().GetByID(new object[] { ownerId }).OWNER_NAME;

                // Any IS_BILLING value other than "Y", including null, triggers billing, so a
                // transfer already marked "Y" is not billed again on a repeat call.
                if (oTransferModel.IS_BILLING != "Y")
                {
                    // The price method is keyed by OTRANSFER_ID with this order's ID and bills the
                    // owner object built above.
                    var priceMethodPara = new SCM.WMS7.DTO.Other.PriceMethodPara()
                    {
                        PrimaryName = "OTRANSFER_ID",
                        PrimaryValue = otransferid,
                        TypeSC = SCM.WMS7.DTO.Enum.BillObjectType.Owner,
                        isSaveKeyValue = true,
                        saveField = "_UDF10",
                        //计费对象ID
                        ObjectId = ownerId,
                        ObjectName = billOwnerName,
                    };
                    //计费对象的费用信息搜索检测 直接记录到计费方法中
                    billingChargeParameters.IsSearchCheck = false;
                    // The rate contract is matched on a separate object ID from
                    // BuiltMarchRantChargeObjectID, not on ownerId.
                    var rateContractType = new SCM.WMS7.DTO.Other.RateContractType()
                    {
                        BusinessType = SCM.WMS7.DTO.Enum.BillBusinessType.Otransfer,
                        TypeSC = SCM.WMS7.DTO.Enum.BillObjectType.Owner,
                        ObjectId = billingService.BuiltMarchRantChargeObjectID(inboundModel)
                    };
                    //准实时费用计算 新版
                    billingService.BuildBillCharge<inv_otransfer>(_unityContainer, rateContractType,
                        priceMethodPara, oTransferModel, oTransferModel.EXTERNAL_OTRANSFER_ID, oTransferModel.SERVICE_TYPE, billingChargeParameters);

                    // A non-empty OutReceivableId counts as success: the order is marked billed,
                    // the CostCheck row is stamped, the flow text is rebuilt and everything is
                    // committed. If it is empty, nothing is saved here, and the bill lookups below
                    // decide the outcome.
                    if (!string.IsNullOrEmpty(billingChargeParameters.OutReceivableId))
                    {
                        oTransferModel.IS_BILLING = "Y";
                        // An existing start time is kept, so a second run does not move it. The
                        // end time is cleared.
                        status.EXECUTE_B_DATE = status.EXECUTE_B_DATE == null ? DateTime.Now : status.EXECUTE_B_DATE;
                        status.EXECUTE_BY = login_User.UserID;
                        status.EXECUTE_E_DATE = null;
                        oTransferStatusRepository.Update(status);
                        oTransferModel.INV_OTRANSFER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(oTransferModel.OTRANSFER_ID, oTransferModel.INV_OTRANSFER_OPERATION_FLOW, detailStatus, "INVOTRANSFER", false);
                        AutoFillModelData(oTransferModel);
                        oTransferRepository.Update(oTransferModel);
                        unitOfWork.Commit();
                    }
                }

                //会计状态字段字典项
                var paymentModeDict = ((Quantum.FrameWorkCore.WebUI.AttributeTool.IConvertValue)Quantum.Framework.Core.StandardLib.WebUI.AttributeTool.ConvertValueRegister.ResolveConvertValue<SCM.Contract.ConvertValue.Configration.IPrivateSysCodeConvert>()).GetConvertDictionary("PayMethod");

                //应付计费
                var billPayableRepository = _unityContainer.Resolve<CrudRepository<billing_payable>>();
                var billPayableDetailRepository = _unityContainer.Resolve<CrudRepository<billing_payable_detail>>();

                //应收计费
                var billReceivableRepository = _unityContainer.Resolve<CrudRepository<billing_receivable>>();
                var billReceivableDetailRepository = _unityContainer.Resolve<CrudRepository<billing_receivable_detail>>();


                //费用信息直接取计费信息

                var receivableModel = billReceivableRepository.GetByQuery(q => q.BILLING_ORDER_ID == otransferid
                && q.BILLING_BUSINESS_TYPE_SC == SCM.WMS7.DTO.Enum.BillBusinessType.Otransfer
                && new decimal[] { 10, 20, 25 }.Contains(q.STATUS)).FirstOrDefault();
                // A receivable bill takes priority over a payable one. Only bills for this order
                // with business type Otransfer and STATUS 10, 20 or 25 qualify, and only the first
                // match is used.
                if (receivableModel != null)
                {
                    if (!string.IsNullOrEmpty(ownerId))
                    {
                        // When an owner ID was built, the loaded bill's charge object is
                        // overwritten with it, and the result fields below are read from those
                        // values.
                        receivableModel.CHARGE_OBJECT_ID = ownerId;
                        receivableModel.CHARGE_OBJECT_NAME = billOwnerName;
                    }

                    result.BILL_ID = receivableModel.RECEIVABLE_ID;
                    result.BILL_TYPE = "Receivable";
                    result.BILL_TYPE_DESCR = C.R("应收");
                    result.PAYMENT_MODE = receivableModel.PAYMENT_MODE;
                    // If the payment mode code is not in the PayMethod dictionary, the raw code is
                    // used as its description.
                    result.PAYMENT_MODE_DESCR = paymentModeDict.ContainsKey(result.PAYMENT_MODE) ? paymentModeDict[result.PAYMENT_MODE] : result.PAYMENT_MODE;
                    // The bill total and payment cost are both set from the same total charge, as
                    // strings.
                    result.BILL_TOTAL = receivableModel.TOTAL_RECEIVABLE_CHARGE.ToString();
                    result.PAYMENT_COST = receivableModel.TOTAL_RECEIVABLE_CHARGE.ToString();
                    result.CHARGE_OBJECT_ID = receivableModel.CHARGE_OBJECT_ID;
                    result.CHARGE_OBJECT_NAME = receivableModel.CHARGE_OBJECT_NAME;
                    result.BILLING_BUSINESS_TYPE_SC = receivableModel.BILLING_BUSINESS_TYPE_SC;
                    var detailReceivable = billReceivableDetailRepository.GetByQuery(q => q.RECEIVABLE_ID == receivableModel.RECEIVABLE_ID);
                    // Detail rows of the chosen receivable become the cost lines of the result.
                    result.COST_INFO_QUERY_LIST = WmsAutoMapper.Mapper.Map<List<SCM.WMS7.Model.Models.billing_receivable_detail>, List<SCM.WMS7.DTO.Query.CostInfoQueryDTO>>(detailReceivable);

                }
                else
                {
                    // The payable lookup runs only when no qualifying receivable exists and uses
                    // the same order, type and status filter.
                    var payableModel = billPayableRepository.GetByQuery(q => q.BILLING_ORDER_ID == otransferid
                            && q.BILLING_BUSINESS_TYPE_SC == SCM.WMS7.DTO.Enum.BillBusinessType.Otransfer
                            && new decimal[] { 10, 20, 25 }.Contains(q.STATUS)).FirstOrDefault();
                    if (payableModel != null)
                    {
                        if (!string.IsNullOrEmpty(ownerId))
                        {
                            payableModel.CHARGE_OBJECT_ID = ownerId;
                            payableModel.CHARGE_OBJECT_NAME = billOwnerName;
                        }
                        result.BILL_ID = payableModel.PAYABLE_ID;
                        result.BILL_TYPE = "Payable";
                        result.BILL_TYPE_DESCR = C.R("应付");
                        result.PAYMENT_MODE = payableModel.PAYMENT_MODE;
                        result.PAYMENT_MODE_DESCR = paymentModeDict.ContainsKey(result.PAYMENT_MODE) ? paymentModeDict[result.PAYMENT_MODE] : result.PAYMENT_MODE;
                        result.BILL_TOTAL = payableModel.TOTAL_RPAYABLE_CHARGE.ToString();
                        result.PAYMENT_COST = payableModel.TOTAL_RPAYABLE_CHARGE.ToString();
                        result.CHARGE_OBJECT_ID = payableModel.CHARGE_OBJECT_ID;
                        result.CHARGE_OBJECT_NAME = payableModel.CHARGE_OBJECT_NAME;
                        result.BILLING_BUSINESS_TYPE_SC = payableModel.BILLING_BUSINESS_TYPE_SC;
                        var detailPayable = billPayableDetailRepository.GetByQuery(q => q.PAYABLE_ID == payableModel.PAYABLE_ID);
                        // Detail rows of the chosen payable become the cost lines of the result.
                        result.COST_INFO_QUERY_LIST = WmsAutoMapper.Mapper.Map<List<SCM.WMS7.Model.Models.billing_payable_detail>, List<SCM.WMS7.DTO.Query.CostInfoQueryDTO>>(detailPayable);

                    }
                }

                // Pending changes are committed before the bill check, whether or not a bill was
                // found.
                unitOfWork.Commit();
                //如果计费失败则应到状态为Allocated且直接抛出异常
                if (string.IsNullOrEmpty(result.BILL_ID))
                {
                    // With no bill, the CostCheck row's execution stamps are cleared, and the
                    // order is set back to Allocated with IS_BILLING "N". This is committed before
                    // the throw, so the reset is saved even though the caller gets an exception.
                    status.EXECUTE_B_DATE = null;
                    status.EXECUTE_E_DATE = null;
                    status.EXECUTE_BY = null;
                    oTransferStatusRepository.Update(status);
                    oTransferModel.OTRANSFER_STATUS_SC = InvOtransferStatus.Allocated;
                    oTransferModel.INV_OTRANSFER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(otransferid, oTransferModel.INV_OTRANSFER_OPERATION_FLOW, detailStatus, "INVOTRANSFER", false);
                    oTransferModel.IS_BILLING = "N";
                    AutoFillModelData(oTransferModel);
                    oTransferRepository.Update(oTransferModel);
                    unitOfWork.Commit();
                    throw new BusinessException(C.R("InboundInfoService_000329"));
                }



                // CHECK_COMPLETE is "Y" only when the CostCheck row has an end date. When billing
                // has just succeeded in this call, the end date was cleared, so the flag stays
                // unset.
                if (status.EXECUTE_E_DATE != null && status.EXECUTE_E_DATE != null)
                {
                    result.CHECK_COMPLETE = "Y";
                }
                result.COST_INFO_QUERY_LIST.ForEach(f => f = f.ToConvertValue<SCM.WMS7.DTO.Query.CostInfoQueryDTO>());
                // OMS_ID carries the transfer's OMS_TRANSFER_ID.
                result.OMS_ID = oTransferModel.OMS_TRANSFER_ID;
                // COST_QTY is the sum of OTRANSFER_QTY over the order's pick detail rows; for
                // example, rows of 5 and 3 give "8", and no rows give "0".
                result.COST_QTY = detailOPack.Sum(s => s.OTRANSFER_QTY).ToString();


                // The CostCheck operation is logged only on the success path. Every throw above
                // exits before this point.
                _operationLogProcessor.Log(new OperationInfo()
                {
                    BussnessId = otransferid,
                    OperationModule = OperationModule.OTRANSFER,
                    Operation = Operation.CostCheck,
                    IsCommit = true
                });

            }
            else
            {
                // An unknown transfer ID ends here with a BusinessException instead of an empty
                // result.
                throw new BusinessException(C.R("InboundInfoService_000331"));
            }

            // On success the result carries the bill header, its detail lines, the OMS ID and the
            // summed quantity.
            return result;
        }
        #endregion
    }
}
