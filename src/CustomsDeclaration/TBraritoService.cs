/*
 * Merges one or more source shipping containers into a target container inside a single database
 * transaction, and holds per-call settings that callers inject through setter methods. The merge
 * is either logical, which moves detail rows into the target (creating it if missing) and closes
 * each emptied source, or physical, which leaves the sources intact and only tags them with the
 * target ID. Both paths then copy the sources' container-type rows to the target. Options must be
 * set with SetTBraritoOptions before ShippingContainerMerge runs. All validation failures surface
 * as BusinessException.
 */
using Autofac.Core;
using Quantum.Framework;
using Quantum.Framework.Caching;
using Quantum.Framework.Mapping;
using Quantum.Framework.WebApi;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Model;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.Service.MC;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.MultilingualResource;
using Quantum.FrameWorkCore.QueryExtended;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.LocalWMSInterface.Service.WMSInf;
using SCM.RoleManage.Contract.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.Contract.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Base;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.CommonQuery;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.ConstField;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Events;
using SCM.WMS7.Service.Common.Topic;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.WebApi;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// TBrarito 流程服务
    /// </summary>
    public partial class TBraritoService : BaseService, ITBraritoService, IAppService
    {
        /// <summary>
        /// Work context from the constructor, used to resolve dependencies and to build the two
        /// ShippingContainerService instances in the merge.
        /// </summary>
        private IWmsWorkContext _unity;

        private CrudRepositoryBase _repo;
        private UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;

        private DTO_LOGIN_USER_INFO _user;
        private string _ssid;

        private WHConfigQueryDTO _whModel;
        private NextNumGenService _nextNumberGenService;
        private OutboundCommonMethod _outboundCommonMethod;
        private CacheOwnerInfo _cacheOwnerInfo;
        private BaseInfoService _baseInfoService;
        private InboundFunction _inboundFunction;
        private InboundCommonMethod _inboundCommonMethod;
        private OutboundFunction _outboundFunction;



        /// <summary>
        /// Caller-supplied merge request; ShippingContainerMerge dereferences it without a null
        /// check, so it must be set first.
        /// </summary>
        private TBraritoOptions _tbraritoOptions;
        private ShippingContainerEditDTO _containerInfo;
        private string _locRight;
        private string _locLeft;
        private sampling_container _samplingContainer;

        /// <summary>
        /// Only the repository, unit-of-work objects and the outbound, owner-cache and inbound
        /// helpers are resolved here; the other service fields stay null.
        /// </summary>
        public TBraritoService(IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            _unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            _outboundCommonMethod = unity.Resolve<OutboundCommonMethod>();
            _cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            _inboundCommonMethod = unity.Resolve<InboundCommonMethod>();
        }

        /// <summary>
        /// 通用数据仓储
        /// </summary>
        public UnitOfWork<scmwmsContext> UnitOfWork => _unitOfWork;

        /// <summary>
        /// 通用数据仓储wrap
        /// </summary>
        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap => _unitOfWorkWrap;

        /// <summary>
        /// Reads the login user once and caches it for the life of this instance; a null result is
        /// not cached, so the lookup is retried on the next access.
        /// </summary>
        private DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                if (_user == null)
                {
                    _user = UserContext.GetLoginUser();
                }

                return _user;
            }
        }

        /// <summary>
        /// Same lazy caching as LoginUser, applied to the session ID.
        /// </summary>
        private string UserSSID
        {
            get
            {
                if (_ssid == null)
                {
                    _ssid = UserContext.GetUserSessionID();
                }

                return _ssid;
            }
        }

        public void SetTBraritoOptions(TBraritoOptions tbraritoOptions)
        {
            _tbraritoOptions = tbraritoOptions;
        }

        public void SetContainerInfo(ShippingContainerEditDTO containerInfo)
        {
            _containerInfo = containerInfo;
        }

        private List<LpnReceivingWeightDTO> _weightList { get; set; }
        /// <summary>
        /// When exactly one weight is given for a quantity above one, that weight is repeated once
        /// per unit; otherwise the list is stored as given, including null.
        /// </summary>
        public void SetWeightList(List<LpnReceivingWeightDTO> weightList, decimal receivedQty)
        {
            // Example: one entry of weight 2.5 with receivedQty 3 yields three entries with Ids 1,
            // 2 and 3, each 2.5; a receivedQty of 2.5 also yields three, since the loop runs while
            // i < 2.5.
            if (weightList?.Any() == true && weightList.Count == 1 && receivedQty > 1)
            {
                var weightListExtends = new List<LpnReceivingWeightDTO>();
                var weightInfo = weightList.First();
                for (int i = 0; i < receivedQty; i++)
                {
                    weightListExtends.Add(new LpnReceivingWeightDTO { Id = i + 1, Weight = weightInfo.Weight });
                }
                _weightList = weightListExtends;
                return;
            }
            _weightList = weightList;
        }

        private string _uomId { get; set; }
        public void SetUomId(string uomId)
        {
            _uomId = uomId;
        }

        /// <summary>
        /// True when at least one sampled-detail row for the LPN has IS_SAMPLED set to "Y".
        /// </summary>
        public bool IsSampled(string toLpnId)
        {
            return _repo.GetQueryableByQuery<wave_stockup_lpn_sampled_dtl>(n => n.LPN_ID == toLpnId && n.IS_SAMPLED == "Y").Any();
        }
        public void ShippingContainerMerge()
        {
            // Two separate instances are used: containerService is bound to the target container,
            // while containerDetailService is re-bound to each source in turn, so the target
            // binding is never overwritten.
            var containerDetailService = new ShippingContainerService(_unity);
            var containerService = new ShippingContainerService(_unity);
            // Source IDs come from the requested detail list, de-duplicated, so a container named
            // on several details is loaded and checked once.
            List<string> containerFromIds = _tbraritoOptions.ShippingContainerDetailList.Select(s => s.SHIPPING_FROM_CONTAINER_ID).Distinct().ToList();
            List<shipping_container> containerFromList = _repo.GetByQuery<shipping_container>(q => containerFromIds.Contains(q.SHIPPING_CONTAINER_ID), true, false);
            // Source status is validated before the transaction opens, so a bad source fails
            // without starting any database work.
            CheckContainerFromStatus(containerFromList);
            using (var transation = _unitOfWork.DataContext.Database.BeginTransaction())
            {
                try
                {

                    // The target may legitimately be missing here; the logical branch creates it,
                    // whereas the physical branch rejects it.
                    shipping_container containerModel = _repo.Get<shipping_container>(n => n.SHIPPING_CONTAINER_ID == _tbraritoOptions.SHIPPING_CONTAINER_ID, false);

                    // Logical merge: details are moved into the target and the sources are emptied
                    // and closed.
                    if (!_tbraritoOptions.IS_PHYSICAL_MERGE)
                    {
                        customer customersModel = _repo.Get<customer>(p => p.CUSTOMER_ID == _tbraritoOptions.CUSTOMER_ID, false);
                        CheckCustomerExists(customersModel);
                        // The new container's ID is taken from Create's return value, not from the
                        // requested ID, so later steps use whatever ID Create assigned.
                        if (containerModel == null)
                        {
                            containerModel = new shipping_container();
                            containerModel.SHIPPING_CONTAINER_ID = _tbraritoOptions.SHIPPING_CONTAINER_ID;
                            containerModel.CUSTOMER_ID = _tbraritoOptions.CUSTOMER_ID;
                            containerModel.CUSTOMER_NAME = customersModel.CUSTOMER_NAME;
                            containerModel.CONTAINER_CREATION_MODE = "10";
                            containerModel.SHIPPING_CONTAINER_TYPE = _tbraritoOptions.CONTAINER_BINDING_TYPE;
                            containerModel.IS_EDI_SYNC = "N";
                            containerModel.STATUS = ShippingContainerStatus.New;
                            containerModel.LOC_CONVERGE_STATUS = 10m;
                            AutoFillModelData(containerModel);
                            var containerEditDTO = WmsAutoMapper.Mapper.Map<shipping_container, ShippingContainerEditDTO>(containerModel);
                            containerModel.SHIPPING_CONTAINER_ID = containerService.Create(containerEditDTO);
                            // Commit runs while the outer transaction is still open, so the new
                            // target row exists for the steps below.
                            _unitOfWork.Commit();
                        }
                        // A container that was just created passes this check, since it was given
                        // the New status.
                        CheckShippingContainerStatus(containerModel, ShippingContainerStatus.New, ShippingContainerStatus.PartPick, ShippingContainerStatus.Pick);

                        // Binding the target before UpdateDetails makes the copied details attach
                        // to it.
                        containerService.SetShippingContainer(containerModel);
                        //如果是清空容器,查询 需要删除的
                        var shippingContainerDetailFromList = _repo.GetByQuery<shipping_container_detail>(s => containerFromIds.Contains(s.SHIPPING_CONTAINER_ID), true, false);
                        // Both IDs are trimmed before an exact, case-sensitive comparison, so
                        // trailing spaces alone never cause a mismatch.
                        CheckCustomerSame(_tbraritoOptions.CUSTOMER_ID.Trim(), containerModel.CUSTOMER_ID.Trim());
                        CheckShippingContainerDetailList(shippingContainerDetailFromList);
                        // Every detail of every source container is copied, not only those listed
                        // in the options, because the query above filters by source container ID
                        // alone; each copy records its source ID and type.
                        List<ShippingContainerDetailEditDTO> shippingContainerDetailList = new List<ShippingContainerDetailEditDTO>();
                        foreach (var detailItem in shippingContainerDetailFromList)
                        {
                            var shippingContainerDetailModel = WmsAutoMapper.Mapper.Map<shipping_container_detail, ShippingContainerDetailEditDTO>(detailItem);
                            var containerItem = containerFromList.FirstOrDefault(p => p.SHIPPING_CONTAINER_ID == detailItem.SHIPPING_CONTAINER_ID);
                            shippingContainerDetailModel.SHIPPING_FROM_CONTAINER_TYPE = containerItem?.SHIPPING_CONTAINER_TYPE;
                            shippingContainerDetailModel.SHIPPING_FROM_CONTAINER_ID = detailItem.SHIPPING_CONTAINER_ID;
                            shippingContainerDetailModel.SHIPPING_CONTAINER_ID = containerModel.SHIPPING_CONTAINER_ID;

                            shippingContainerDetailList.Add(shippingContainerDetailModel);
                        }

                        containerService.UpdateDetails(shippingContainerDetailList);

                        // Grouping by source container gives one delete-and-close pass per source;
                        // for example, five details spread over two sources produce two passes.
                        var shippingContainerFromDict = shippingContainerDetailFromList.GroupBy(p => p.SHIPPING_CONTAINER_ID).ToDictionary(k => k.Key, v => v.ToList());
                        foreach (var shippingContainerFromItem in shippingContainerFromDict)
                        {
                            containerDetailService.SetShippingContainer(shippingContainerFromItem.Key);
                            // Both flags are set on the source-bound service before DeleteDetails
                            // and Close are called on it.
                            containerDetailService.IsCheckStatus = false;
                            containerDetailService.IsAutoRemoveWhenEmptyDetail = false;
                            containerDetailService.DeleteDetails(WmsAutoMapper.Mapper.Map<List<shipping_container_detail>, List<ShippingContainerDetailQueryDTO>>(shippingContainerFromItem.Value));
                            // The source is tagged with a C.R value and the target ID in its UDF
                            // fields before it is closed.
                            containerDetailService.Order.SCONTAINER_UDF1 = C.R("CustomizationWebApiService_000084");
                            containerDetailService.Order.SCONTAINER_UDF2 = containerModel.SHIPPING_CONTAINER_ID;

                            // Totals are zeroed because every detail of this source has just been
                            // moved to the target.
                            containerDetailService.Order.TOTAL_QTY = 0;
                            containerDetailService.Order.TOTAL_NET_WGT = 0;
                            containerDetailService.Order.TOTAL_GROSS_WGT = 0;
                            containerDetailService.Order.TOTAL_VOLUME = 0;
                            containerDetailService.Close();



                        }
                    }
                    else
                    {
                        // Physical merge: the target must already exist, and no details move.
                        CheckShippingContainerExist(containerModel);
                        CheckShippingContainerStatus(containerModel, ShippingContainerStatus.New, ShippingContainerStatus.PartPick, ShippingContainerStatus.Pick);
                        // Each source stays open but is marked with binding type "X" and the same
                        // UDF1/UDF2 tagging as the logical branch.
                        foreach (var item in containerFromList)
                        {
                            item.CONTAINER_BINDING_TYPE = "X";
                            item.SCONTAINER_UDF1 = C.R("CustomizationWebApiService_000084");
                            item.SCONTAINER_UDF2 = containerModel.SHIPPING_CONTAINER_ID;

                            _repo.Update(item);
                        }

                    }

                    // Container-type rows whose system code belongs to the "ContainersType" codes
                    // with SCD_UDF4 "ZJ" are excluded from the copy below.
                    List<string> zjCodes = _repo.GetQueryableByQuery<sys_code_detail>(x => x.SYS_CODE_TYPE == "ContainersType" && x.SCD_UDF4 == "ZJ").Select(x => x.SYS_CODE).ToList();
                    var shippingContainerTypeList = _repo.GetByQuery<shipping_container_type>(p => containerFromIds.Contains(p.SHIPPING_CONTAINER_ID) && !zjCodes.Contains(p.CONTAINER_SYS_CODE));

                    // Rows are re-pointed to the target and their audit fields cleared, so
                    // AutoFillModelData refills them before they are inserted as new rows.
                    foreach (var item in shippingContainerTypeList)
                    {
                        item.SHIPPING_CONTAINER_ID = containerModel.SHIPPING_CONTAINER_ID;
                        item.CREATED_BY = null; item.CREATED_DATE = null;
                        item.UPDATED_BY = null; item.UPDATED_DATE = null;
                        AutoFillModelData(item);
                    }
                    // This runs in both branches, so the target receives the sources' type rows
                    // whether the merge is logical or physical.
                    _repo.BatchInsert(shippingContainerTypeList.ToArray()); 


                    // The unit of work is committed before the transaction, so its pending changes
                    // are written inside the transaction and are kept only when the transaction
                    // commits.
                    _unitOfWork.Commit();
                    transation.Commit();

                }
                catch (Exception e)
                {
                    // The whole exception is serialized into the log before any rollback is
                    // attempted.
                    LogEx.LogInfo(C.R("RF组托异常:异常信息" + Newtonsoft.Json.JsonConvert.SerializeObject(e)));
                    try
                    {
                        // Reset discards the unit of work's pending changes, then Rollback undoes
                        // what was already written in the transaction; a failure in either step is
                        // only logged.
                        _unitOfWork.Reset();
                        transation.Rollback();
                    }
                    catch (Exception ex)
                    {
                        LogEx.LogDebug(ex.Message);
                    }

                    // The original exception is rethrown with its stack intact, even when the
                    // cleanup itself failed.
                    throw;
                }
            }
        }

        /// <summary>
        /// An empty detail list means the sources hold nothing to merge, so the logical merge stops
        /// here.
        /// </summary>
        private void CheckShippingContainerDetailList(List<shipping_container_detail> shippingContainerDetailFromList)
        {
            if (shippingContainerDetailFromList == null || !shippingContainerDetailFromList.Any())
            {
                throw new BusinessException(C.R("未查询到容器明细,请检查"));
            }
        }
        /// <summary>
        /// Rejects an empty source list, then lists every source whose status is outside New, Pick
        /// and PartPick in a single message.
        /// </summary>
        private void CheckContainerFromStatus(List<shipping_container> containerFromList)
        {
            if (containerFromList == null || !containerFromList.Any())
            {
                throw new BusinessException(C.R("来源容器不存在或已删除!"));
            }

            var containerStatusList = new List<int>
            {
                ShippingContainerStatus.New,
                ShippingContainerStatus.Pick,
                ShippingContainerStatus.PartPick,
            };
            // Example: sources A (New) and B (Closed) give ["B"], so the message names B.
            var containerFromIds = containerFromList.Where(p => (!containerStatusList.Contains(p.STATUS.Value))).Select(p=>p.SHIPPING_CONTAINER_ID).Distinct().ToList();
            if (containerFromIds != null && containerFromIds.Any())
            {
                throw new BusinessException(C.R("来源容器里有非开放/拣货状态的容器:" + string.Join(",", containerFromIds) + ", 不允许组托!"));
            }
        }

        private void CheckShippingContainerExist(shipping_container containerModel)
        {
            if (containerModel == null)
            {
                throw new BusinessException(C.R("容器不存在或已删除!"));
            }
        }

        /// <summary>
        /// Plain string equality, so any difference in case or inner spacing fails the check.
        /// </summary>
        private void CheckCustomerSame(string customerFrom, string customerTo)
        {
            if (customerFrom != customerTo)
            {
                throw new BusinessException(C.R("来源客户" + customerFrom + "和目标客户" + customerTo + "不相同"));
            }
        }

        /// <summary>
        /// Closed is always rejected first; the allowed-status list is only checked when at least
        /// one status is passed.
        /// </summary>
        private void CheckShippingContainerStatus(shipping_container shippingContainerModel, params int[] status)
        {
            if (shippingContainerModel.STATUS.Equals(CommonStatus.Closed))
            {
                throw new BusinessException(C.R("容器[" + shippingContainerModel.SHIPPING_CONTAINER_ID + "]为[关闭]状态,不能操作"));
            }
            if (status.Length > 0)
            {
                if (!status.Contains(shippingContainerModel.STATUS.Value))
                {
                    var sys = new SysCodeSetting(SysCodeSetting.SHIPPING_CONTAINER_STATUS);
                    // The allowed statuses are shown by their display names from the
                    // shipping-container status code setting, joined with commas.
                    throw new BusinessException(C.R("容器不是[" + string.Join(",", status.Select(n => sys.GetDetailName(n.ToString()))) + "]状态"));
                }
            }
        }

        /// <summary>
        /// 检查客户是否存在
        /// </summary>
        /// <param name="customerModel"></param>
        private void CheckCustomerExists(customer customerModel)
        {
            // The message uses the customer ID from the options, which is the ID that was looked
            // up.
            if (customerModel == null)
            {
                throw new BusinessException(C.R("客户" + _tbraritoOptions.CUSTOMER_ID + "数据不存在"));
            }
        }



        /// <summary>
        /// Returns a callback that copies the SKU's FENCE_PSC into an LPN's LPN_TYPE_SC; a null SKU
        /// sets it to null.
        /// </summary>
        private Action<lpn> SetLpnType(sku skuItemModel)
        {
            return (lpn lpn) =>
            {
                lpn.LPN_TYPE_SC = skuItemModel?.FENCE_PSC;
            };
        }


    }
}
