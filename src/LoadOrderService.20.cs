/*
 * Seal confirmation and replacement for load orders, seal search, a load's total amount,
 * cancelling shipment of load lines and the entry points into shipping are handled here. Each seal
 * method calls SetIsUseingTmsSeal before it reads _isUseingTmsSeal, and that flag decides whether
 * local seal rows or the TMS seal records in _tmsSeals are changed. Seal changes are saved by one
 * _unitofWork.Commit, and any exception is returned as a SyncResult with IS_OK "N" rather than
 * thrown. Shipping entry points go either to LoadOrderAppService, when the order-queue switch is
 * on, or to the local BatchShippingWholeOrder, which picks whole-order or per-pick shipping.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.TMS;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.Common.Processor.Validation.Standard.LoadOrder;
using SCM.WMS7.Service.Common.Repository;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service
{
    public partial class LoadOrderService : BaseService, ILoadOrderService, IUdfEntity
    {
        #region  杠封
        /// <summary>
        /// 确认
        /// </summary>
        /// <param name="LoadID"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public List<SyncResult> MualOKSeal(string LoadID, string type)
        {
            var syncs = new List<SyncResult>();
            var repo = _unity.Resolve<CrudRepositoryBase>();
            try
            {
                // Must run before _isUseingTmsSeal is read below, because that flag chooses which
                // seal set is stamped.
                SetIsUseingTmsSeal();
                //获取封条
                var loadseals = repo.GetByQuery<load_seal>(d => d.LOAD_ID == LoadID && d.SEAL_TYPE == type);
                // Nothing is committed on this path; the message names the main seal when type is
                // "10" and the side seal for any other type.
                if (loadseals == null || loadseals.Count == 0)
                {
                    syncs.Add(new SyncResult { WH_ID = "", DATA_ID = LoadID, IS_OK = "N", ERROR_MSG = ((type == "10" ? "主封" : "侧封") + "还未分配，请分配后再确认").R() });
                    return syncs;
                }
                // The load_seal rows get the current user and time; no explicit Update call is
                // made for them before the Commit.
                loadseals.ForEach(d =>
                {
                    d.SEAL_PEOPLE = this.User.UserID;
                    d.SEAL_DATE = DateTime.Now;
                });
                // Distinct ids mean a seal shared by several load_seal rows is fetched once.
                List<string> listsealid = loadseals.Select(n => n.SEAL_ID).Distinct().ToList();
                //修改封条
                var seals = GetSealList(listsealid);
                // The local and TMS branches are exclusive, so only one seal store is stamped per
                // call.
                if (!_isUseingTmsSeal)
                {
                    seals.ForEach(d =>
                    {
                        d.SEAL_PEOPLE = this.User.UserID;
                        d.SEAL_DATE = DateTime.Now;
                    });
                }
                if (_isUseingTmsSeal)
                {
                    // In TMS mode the cached _tmsSeals records are stamped and then sent through
                    // UpdateTmsSeal before the commit.
                    _tmsSeals.ForEach(n =>
                    {
                        n.SEAL_PERSON = this.User.UserID;
                        n.SEAL_DATE = DateTime.Now;
                    });
                    UpdateTmsSeal();
                }
                _unitofWork.Commit();
                // Unlike the failure result above, the success result carries no DATA_ID.
                syncs.Add(new SyncResult { WH_ID = "", IS_OK = "Y", ERROR_MSG = "确认成功".R() });
                return syncs;

            }
            catch (Exception e)
            {
                // Any failure, including one from Commit, becomes a single result with the
                // exception message.
                syncs.Add(new SyncResult { WH_ID = "", IS_OK = "N", ERROR_MSG = e.Message });
                return syncs;
            }
        }
        /// <summary>
        /// Confirms the seals of each load and seal type listed (MualOKSeal per pair), giving the
        /// results of all of them.
        /// </summary>
        public List<SyncResult> MualAllSeal(List<LoadSealEditDTO> list)
        {
            var syncs = new List<SyncResult>();
            // Distinct on the anonymous type compares LOAD_ID and SEAL_TYPE by value, so the rows
            // (L1,10), (L1,10), (L1,20) lead to two MualOKSeal calls.
            foreach (var pair in list.Select(s => new { s.LOAD_ID, s.SEAL_TYPE }).Distinct())
            {
                // Each call commits on its own, so pairs confirmed earlier stay confirmed when a
                // later pair fails.
                syncs.AddRange(MualOKSeal(pair.LOAD_ID, pair.SEAL_TYPE));
            }
            return syncs;
        }
        /// <summary>
        /// 替换
        /// </summary>
        /// <param name="loadId"></param>
        /// <param name="strSealIds"></param>
        /// <param name="repSealIds">替换的封条</param>
        /// <returns></returns>
        public List<SyncResult> ReplaceSeal(string loadId, string strSealIds, string reson = null, string repSealIds = null)
        {
            var syncs = new List<SyncResult>();
            var repo = _unity.Resolve<CrudRepositoryBase>();
            try
            {
                SetIsUseingTmsSeal();
                // The ids are split on commas and used exactly as given, with no trimming.
                List<string> sealIds = strSealIds.Split(',').ToList();
                // The load_seal links of the replaced seals are deleted before the allocation
                // check runs.
                repo.BatchDelete<load_seal>(d => d.LOAD_ID == loadId && sealIds.Contains(d.SEAL_ID));
                var allocates = AllocateStatus(loadId, strSealIds);
                // When any allocation result failed, those results are returned unchanged and the
                // Commit below is skipped.
                if (allocates.FirstOrDefault(d => d.IS_OK == "N") != null)
                {
                    return allocates;
                }
                // DATA comes from the first successful allocation result and is null when there is
                // none.
                var data = allocates.FirstOrDefault(d => d.IS_OK == "Y")?.DATA;
                Allocation(loadId, data, sealIds, repSealIds);

                // The list is rebuilt from the input string so the old seals read below are
                // exactly the ones given, whatever Allocation did with the list it received.
                sealIds = strSealIds.Split(',').ToList();
                //修改旧封条
                var seals = GetSealList(sealIds);
                if (!_isUseingTmsSeal)
                {
                    // Each replaced local seal is set to status 30, unlinked from its load and
                    // containers, cleared of seal person and date, and given the reason.
                    seals.ForEach(d =>
                    {
                        d.STATUS = 30;
                        d.SEAL_PEOPLE = "";
                        d.SEAL_DATE = null;
                        d.LOAD_ID = "";
                        d.FAILURE_REASON = reson;
                        d.CAR_CONTAINER_NUMBER = "";
                        d.LD_CONTAINER = "";
                    });
                }
                if (_isUseingTmsSeal)
                {
                    SetTmsSeal(sealIds);

                    // UpdateTmsSeal is only called when there are TMS records to change.
                    if (_tmsSeals.Any())
                    {
                        foreach (var _tmsSeal in _tmsSeals)
                        {
                            // TMS counterpart of the reset: status "-1", person, date, load and
                            // container fields cleared, and the reason stored in REMARK.
                            _tmsSeal.SEAL_STATUES = "-1";
                            _tmsSeal.SEAL_PERSON = "";
                            _tmsSeal.SEAL_DATE = null;
                            _tmsSeal.LOAD_ID = "";
                            _tmsSeal.REMARK = reson;
                            _tmsSeal.TRC_NUMBER = "";
                            _tmsSeal.CABINETCAR = "";
                        }
                        UpdateTmsSeal();
                    }
                }

                _unitofWork.Commit();
                syncs.Add(new SyncResult { WH_ID = "", IS_OK = "Y", ERROR_MSG = "替换成功".R() });
                return syncs;

            }
            catch (Exception e)
            {
                syncs.Add(new SyncResult { WH_ID = "", IS_OK = "N", ERROR_MSG = e.Message });
                return syncs;
            }
        }
        #endregion
        #region 封条函数
        /// <summary>
        /// 查询数据
        /// </summary>
        /// <returns></returns>
        public List<SealQueryDTO> SearchSeals(SearchParameters seachParameters)
        {
            SetIsUseingTmsSeal();
            if (_isUseingTmsSeal)
            {
                // In TMS mode the WMS query items are translated into TMS field names and values
                // before the remote search; fields missing from the mapping pass unchanged.
                var fieldMapping = TWSealFieldMapping();
                foreach (var _item in seachParameters.QueryModel.Items)
                {
                    if (fieldMapping.ContainsKey(_item.Field))
                    {
                        if (_item.Field == "STATUS")
                        {
                            // Values are converted while the field still has its WMS name, because
                            // the name is only swapped at the end of this block.
                            _item.Value = ConvertStatusW2T(_item.Value?.ToString());
                        }
                        if (_item.Field == "VIRTUAL_SEALS")
                        {
                            _item.Value = _item.Value?.ToString() == "Y" ? "1" : "0";
                        }
                        if (_item.Field == "SEAL_TYPE")
                        {
                            // SEAL_TYPE "10" becomes "1" and any other value, for example "20",
                            // becomes "0"; VIRTUAL_SEALS maps "Y" the same way.
                            _item.Value = _item.Value?.ToString() == "10" ? "1" : "0";
                        }
                        _item.Field = fieldMapping[_item.Field];
                    }
                }
                // The DOMAIN condition limits the TMS search to the current warehouse name.
                seachParameters.QueryModel.Items.Add(new ConditionItem("DOMAIN", QueryMethod.Equal, whModel.WH_NAME));
                var response = _tmsClient.JalvaviaSealSearch(seachParameters);
                // The returned records are kept in _tmsSeals, which ConvertSealT2W reads when
                // building the result below.
                _tmsSeals = response?.ListValue;
                // The page info of the TMS response is copied back into the caller's parameters.
                seachParameters.PageInfo = response.Page;
                return WmsAutoMapper.Mapper.Map<List<seal>, List<SealQueryDTO>>(ConvertSealT2W(), new List<SealQueryDTO>());
            }
            // Without TMS the search goes to ISealService with the parameters unchanged.
            return _unity.Resolve<ISealService>().GetSealQueryDTOByParam(seachParameters);
        }


        #endregion


        #region  获取总和

        /// <summary>
        /// Adds LOAD_QTY times SOD_UDF1 over every row of the load's pick-detail query; rows (2,
        /// 3.5) and (4, 1) give 2*3.5 + 4*1 = 11, and no rows give 0.
        /// </summary>
        public decimal GetTotalLoanAmount(string loadId)
        {
            decimal totalLoadAmount = 0;
            // Backslashes and single quotes in loadId are doubled before it is formatted into the
            // SQL text.
            var dt = CommonMethod.GetDataDt2(_unitofWork.DataContext,
                string.Format(VALVATRASql.VALVATRA_LOAD_PICK_DETAIL, loadId?.Replace("\\", "\\\\").Replace("'", "''")));
            if (dt != null && dt.Rows.Count > 0)
            {
                for (var i = 0; i < dt.Rows.Count; i++)
                {
                    if (dt.Rows[i]["LOAD_QTY"] != null && dt.Rows[i]["SOD_UDF1"] != null)
                    {
                        totalLoadAmount += CommonMethod.ConvertString2Decimal(dt.Rows[i]["LOAD_QTY"].ToString()) *
                                           CommonMethod.ConvertString2Decimal(dt.Rows[i]["SOD_UDF1"].ToString());
                    }
                }
            }

            return totalLoadAmount;
        }

        #endregion


        #region 出库新
        /// <summary>
        /// Sets the given lines back to Load, recomputes the header status and resets the Shipped
        /// status record; only _repo.Update is called and no commit happens here.
        /// </summary>
        public void CancelShipping(string orderId, List<load_order_detail> details)
        {
            #region 数据获取

            var uses = UserContext.GetLoginUser();
            var LoadData = GetLoadOrder(orderId);
            var load_order_details = GetDetails(orderId);
            // Only the first status record with status Shipped is reset.
            var status = GetLoadStatus(orderId).FirstOrDefault(a => a.STATUS == LoadOrderStatus.Shipped);
            #endregion

            #region 出库操作

            load_order_details.ForEach(a =>
            {
                // Lines are matched by LINE_ID; every detail is passed to Update, changed or not.
                if (details.Select(n => n.LINE_ID).Contains(a.LINE_ID))
                {
                    a.LOAD_STATUS = LoadOrderStatus.Load.ToString();
                }

                _repo.Update(a);
            });
            // If any line is still Shipped the header becomes PartShipped, otherwise Load;
            // cancelling one of three shipped lines gives PartShipped.
            LoadData.LOAD_STATUS =
                load_order_details.Where(a => a.LOAD_STATUS == LoadOrderStatus.Shipped.ToString()).Count() > 0
                    ? LoadOrderStatus.PartShipped.ToString()
                    : LoadOrderStatus.Load.ToString();
            _repo.Update(LoadData);
            // Without a Shipped status record only the lines and header are updated.
            if (status == null)
            {
                return;
            }
            status.EXECUTE_BY = uses.UserID;
            status.UPDATED_DATE = DateTime.Now;
            status.UPDATED_BY = uses.UserID;
            if (LoadData.LOAD_STATUS == LoadOrderStatus.PartShipped.ToString())
            {
                // PartShipped keeps the start date and clears only the end date.
                status.EXECUTE_E_DATE = null;
            }

            if (LoadData.LOAD_STATUS == LoadOrderStatus.Load.ToString())
            {
                // Back to Load, both execution dates are cleared.
                status.EXECUTE_B_DATE = null;
                status.EXECUTE_E_DATE = null;
            }

            _repo.Update(status);

            #endregion
        }
        #endregion

        public List<load_order_detail> GetLoadDetailsByContainerId(string containerId)
        {
            // Returns the load lines whose SHIPPING_CONTAINER_ID equals containerId, from any
            // load.
            return _repo.GetByQuery<load_order_detail>(n => containerId == n.SHIPPING_CONTAINER_ID);
        }

        /// <summary>
        /// 新出库功能入口
        /// </summary>
        /// <param name="orderIds"></param>
        /// <returns></returns>
        public List<SyncResult> ShippingNew(List<string> orderIds)
        {
            var loadOrderAppService = _unity.Resolve<LoadOrderAppService>();
            // The app service is used only when the switch is on and it reports the orders as
            // whole-order shipped; every other case ships locally.
            if (CommonMethod.IsOrderQueueProcessingSwitchOn(OrderQueueProcessingFunction.IsMonthCardAutoShipping, _unity))
            {
                //开启订单队列处理发布就走自动出库
                if (loadOrderAppService.IsLoadedShippedWholeOrder(orderIds))
                {
                    return loadOrderAppService.BatchShippingWholeOrder(orderIds);
                }
            }

            return BatchShippingWholeOrder(orderIds);
        }

        public List<SyncResult> WholeOrderShippedNew(List<string> orderIds)
        {
            var validation = _unity.Resolve<WholeOrderShippingValidation>();
            var loadOrderAppService = _unity.Resolve<LoadOrderAppService>();
            // With the switch on, the whole-order validation is given to the app service as its
            // pre-process, with no whole-order check first; otherwise it is passed to the local
            // batch as a validation.
            if (CommonMethod.IsOrderQueueProcessingSwitchOn(OrderQueueProcessingFunction.IsMonthCardAutoShipping, _unity))
            {
                //开启订单队列处理发布就走自动出库
                loadOrderAppService.SetPreProcess(validation);

                return loadOrderAppService.BatchShippingWholeOrder(orderIds);
            }

            return BatchShippingWholeOrder(orderIds, new List<IValidation>() { validation });
        }

        private List<SyncResult> BatchShippingWholeOrder(List<string> orderIds, List<IValidation> validations = null)
        {
            // IsLoadShippedWholeOrder chooses between shipping by whole order and shipping by pick
            // ids.
            if (this.IsLoadShippedWholeOrder)
            {
                return ShipedByWholeOrder(orderIds, validations);
            }

            return ShippingByPickIds(orderIds, validations);
        }

        /// <summary>
        /// Ships the whole load loadId: every pick on its load lines.
        /// </summary>
        public Action Shiped(string loadId, List<IValidation> customzedValidations = null)
        {
            // Collects the distinct pick ids of the load's lines and ships them all through the
            // overload below.
            var pickIds = _repo.GetByQuery<load_order_detail>(n => n.LOAD_ID == loadId).Select(n => n.PICK_ID).Distinct().ToList();
            return Shiped(loadId, pickIds, customzedValidations);
        }

        public Action Shiped(string loadId,
            List<string> pickIds,
            List<IValidation> customzedValidations = null,
            bool IsUpdateLoadOrderStatus = true)
        {
            // Resolves the shipping collaborators and reads the load header, its lines limited to
            // pickIds, and the pick details of those picks, then passes all of them to the full
            // overload.
            var shippingProcess = _unity.Resolve<ShippingProcessor>();
            var sessionId = UserContext.GetUserSessionID();
            var nextNumGenService = _unity.Resolve<NextNumGenService>();
            var shippingSerialService = _unity.Resolve<ShippingSerialService>();
            var outboundCommonMethod = _unity.Resolve<OutboundCommonMethod>();

            var loadOrders = _repo.GetByQuery<load_order>(n => n.LOAD_ID == loadId);
            var loadDetails = _repo.GetByQuery<load_order_detail>(n => n.LOAD_ID == loadId && pickIds.Contains(n.PICK_ID));
            var pickDetails = _repo.GetByQuery<shipping_pick_detail>(n => pickIds.Contains(n.PICK_ID));
            return Shiped(loadId, sessionId, shippingProcess, outboundCommonMethod, shippingSerialService,
                nextNumGenService, loadOrders,
                loadDetails, pickDetails, customzedValidations, IsUpdateLoadOrderStatus);
        }

        /// <summary>
        /// Stores the processor in preProcess.
        /// </summary>
        public void SetPreProcess(ICommandProcessor preProcess)
        {
            this.preProcess = preProcess;
        }

        /// <summary>
        /// Stores the processor in additionalProcess.
        /// </summary>
        public void SetAdditionalProcess(IDataProcessor<load_order_detail> additionalProcess)
        {
            this.additionalProcess = additionalProcess;
        }

        public LoadOrderOption Option
        {
            get
            {
                // The default option is created on first read; after SetOption(null) the next read
                // creates a fresh default.
                if (option == null)
                {
                    option = new LoadOrderOption();
                }

                return option;
            }
        }

        public void SetOption(LoadOrderOption option)
        {
            this.option = option;
        }

        public void SetUdf(UDFSettingDTO udf)
        {
            this.udf = udf;
        }

        public void DeleteLoadDetailByShippingContainerId(string loadId, string shippingContainerId)
        {
            // Collects the LINE_IDs of the load lines in this shipping container, then deletes
            // them through DeleteLoadDetail.
            var loadDetailIds = _repo.GetQueryableByQuery<load_order_detail>(o => o.LOAD_ID == loadId && o.SHIPPING_CONTAINER_ID == shippingContainerId, false).Select(s => s.LINE_ID).ToList();
            DeleteLoadDetail(loadId, loadDetailIds);
        }

        /// <summary>
        /// 修改装载单基础信息表
        /// </summary>
        public void UpdateLoadOrder(SearchParameters search, LoadOrderEdit dto)
        {
            // Only load orders in New status among the search results are edited; the rest are
            // skipped without notice.
            var resultList = _repo.GetQueryableByQuery<load_order>(search).Where(x => x.LOAD_STATUS == LoadOrderStatus.New.ToString()).ToList();
            // With no editable orders the method returns before any commit.
            if (StringHelper.IsEmpty(resultList))
            {
                return;
            }
            resultList.ForEach(item =>
            {
                // Each order takes the dto values through Extend and is auto-filled, then all are
                // saved by one Commit(true).
                item.Extend(dto);
                AutoFillModelData(item);
            });

            _unitofWork.Commit(true);
        }

        /// <summary>
        /// Defaults: IsCheckContainerReview and IsCheckCustomerExistLoadPlan start true, while
        /// IsBackLastStatus and IsUseProcessData start false.
        /// </summary>
        public class LoadOrderOption : ShippingOrderOptions
        {
            private bool isCheckContainerReview;
            public bool IsCheckContainerReview
            {
                get { return isCheckContainerReview; }
                set { isCheckContainerReview = value; }
            }

            public bool IsCheckCustomerExistLoadPlan { get; set; }

            public LoadOrderOption()
            {
                this.isCheckContainerReview = true;
                this.IsCheckCustomerExistLoadPlan = true;
            }
            /// <summary>
            /// 完成复核后是否回退上一状态
            /// </summary>
            public bool IsBackLastStatus { get; set; }

            public bool IsUseProcessData { get; set; }
        }
    }
}
