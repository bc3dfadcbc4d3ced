/*
 * Merges the goods of one Pick-status shipping container (the source, found by its LPN number)
 * into another container of the same shipping order, or suggests target LPNs for such a merge.
 * Both entry points first check three things about the source: it exists, its details belong to a
 * single order, and each detail matches a pick of that order flagged small. MergeContainer then
 * takes one of two paths. It either validates an existing Pick-status target or creates a new
 * target on the asset container named by the target id. The source details are then copied to the
 * target and deleted from the source, and the source header is zeroed and closed. Everything
 * written through the shared unit of work is committed once at the end. Lookups are lazy and
 * cached in fields, and some of them read fields that earlier lookups fill, so the checks must run
 * in the order given.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.Framework.ExTension;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;

namespace SCM.WMS7.Service.CustomsDeclaration.QUARETOR {
  public partial class ShippingContainerMergeProcess {
    private CrudRepositoryBase _repo;
    private IWmsWorkContext _unity;
    private UnitOfWorkWrap<scmwmsContext> _unitOfWork;
    private string _fromContainerId;
    private string _toContainerId;
    /// <summary>
    /// Caches behind the properties below: each is filled on first read and reused, while a null
    /// result is looked up again on the next read.
    /// </summary>
    private shipping_container? _fromContainer;
    private List<shipping_container_detail>? _fromContainerDetails;
    private shipping_container? _toContainer;
    private List<shipping_container_detail>? _toContainerDetails;
    private List<shipping_pick_detail>? _orderSmallSkuPickDetials;
    private container? _assetContainer;
    private container? _fromAssetContainer;
    public shipping_container? FromContainer
    {
      get
      {
        if (_fromContainer is null) {
          _fromContainer = _repo.Get<shipping_container>(x => x.LPN_NO == _fromContainerId && x.STATUS == ShippingContainerStatus.Pick);
        }
        return _fromContainer;
      }
    }
    public List<shipping_container_detail> FromContainerDetails
    {
      get
      {
        if (_fromContainerDetails is null) {
          // Reads the _fromContainer field rather than FromContainer, so FromContainer must have
          // been read first; both entry points ensure this by running CheckFromContainerExist
          // before anything else.
          _fromContainerDetails = _repo.GetByQuery<shipping_container_detail>(x => x.SHIPPING_CONTAINER_ID == _fromContainer.SHIPPING_CONTAINER_ID);
        }
        return _fromContainerDetails;
      }
    }
    public shipping_container? ToContainer
    {
      get
      {
        if (_toContainer is null) {
          _toContainer = _repo.Get<shipping_container>(x => x.LPN_NO == _toContainerId && x.STATUS == ShippingContainerStatus.Pick);
        }
        return _toContainer;
      }
    }
    public List<shipping_container_detail> ToContainerDetails
    {
      get
      {
        if (_toContainerDetails is null) {
          // Uses the _toContainer field: MergeContainer reads ToContainer before any check that
          // reaches here, and CreateToContainer fills this cache with an empty list itself.
          _toContainerDetails = _repo.GetByQuery<shipping_container_detail>(x => x.SHIPPING_CONTAINER_ID == _toContainer.SHIPPING_CONTAINER_ID);
        }
        return _toContainerDetails;
      }
    }
    /// <summary>
    /// 获取订单下小件商品拣货明细
    /// </summary>
    public List<shipping_pick_detail> OrderSmallSkuPickDetials
    {
      get
      {
        if (_orderSmallSkuPickDetials is null) {
          // Takes the order from the first cached source detail, so FromContainerDetails must be
          // loaded and non-empty; CheckFromContainerDetailExist runs earlier in both entry points.
          _orderSmallSkuPickDetials = _repo.GetByQuery<shipping_pick_detail>(x => x.SHIPPING_ORDER_ID == _fromContainerDetails.First<shipping_container_detail>().SHIPPING_ORDER_ID && x.PICK_UDF1 == "小件");
        }
        return _orderSmallSkuPickDetials;
      }
    }
    public container? AssetContainer
    {
      get
      {
        if (_assetContainer is null) {
          // The asset container is looked up by the same id that serves as the target shipping
          // container's LPN_NO.
          _assetContainer = _repo.Get<container>(x => x.CONTAINER_ID == _toContainerId);
        }
        return _assetContainer;
      }
    }
    public container? FromAssetContainer
    {
      get
      {
        if (_fromAssetContainer is null) {
          _fromAssetContainer = _repo.Get<container>(x => x.CONTAINER_ID == _fromContainerId);
        }
        return _fromAssetContainer;
      }
    }

    public ShippingContainerMergeProcess(IWmsWorkContext unity, CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork)
    {
      _unity = unity;
      _repo = repo;
      _unitOfWork = unitOfWork;
    }

    /// <summary>
    /// Only stores the ids and does not reset the cached lookups, so one instance handles one
    /// source and target pair.
    /// </summary>
    public void Init(string fromContainerId, string toContainerId)
    {
      _fromContainerId = fromContainerId;
      _toContainerId = toContainerId;
    }

    public List<string> GetSuggestContainerIds()
    {
      CheckFromContainerExist();
      CheckFromContainerDetailExist();
      CheckFromContainerOrderCount();
      CheckFromContainerDetailIsSmallSize();
      return CalcSuggestContainerId();
    }

    public void MergeContainer()
    {
      CheckFromContainerExist();
      CheckFromContainerDetailExist();
      CheckFromContainerOrderCount();
      CheckFromContainerDetailIsSmallSize();
      // An existing Pick-status target is reused after checking that it holds only small picks of
      // the same order; otherwise a new target is built on the asset container, which must exist
      // and be in the required load and use status.
      if (ToContainer is not null) {
        CheckToContainerOrderCount();
        CheckContainerOrderIdMatch();
        CheckToContainerDetailIsSmallSize();
        UpdateToContainer();
      } else {
        CheckAssetContainerExist();
        CheckAssetContainerStatus();
        CreateToContainer();
        UpdateAssetContainerToPick();
      }
      // Order matters: the copy adds the source header totals before UpdateFromContainer zeroes
      // them, and the batch delete matches the source id, which the copies no longer carry.
      MoveFromContainerDetail();
      DeleteFromContainerDetails();
      UpdateFromContainer();
      // All inserts, updates and the batch delete registered on the unit of work are saved here;
      // an exception thrown before this line skips the commit.
      _unitOfWork.Commit();
    }

    /// <summary>The containers (LPN_NO) of the source's order, other than the source, that are still in Pick status: where its goods can merge.</summary>
    private List<string> CalcSuggestContainerId()
    {
      var orderId = FromContainerDetails.First().SHIPPING_ORDER_ID;
      // The checks have already proven that the source holds one order. Example: order O is in
      // source S and in containers T1 and T2, so this query yields T1 and T2.
      var containerIds = _repo.GetQueryableByQuery<shipping_container_detail>(x => x.SHIPPING_ORDER_ID == orderId && x.SHIPPING_CONTAINER_ID != FromContainer.SHIPPING_CONTAINER_ID)
        .Select(x => x.SHIPPING_CONTAINER_ID).Distinct().ToList();
      // Of those containers, only the ones still in Pick status are kept, and their LPN numbers
      // are returned.
      return _repo.GetQueryableByQuery<shipping_container>(x => containerIds.Contains(x.SHIPPING_CONTAINER_ID) && x.STATUS == ShippingContainerStatus.Pick)
        .Select(x => x.LPN_NO).Distinct().ToList();
    }

    /// <summary>The target shipping container on asset container _toContainerId: the source's header (IShippingContainerServiceNew.Create) without its weights and totals, in Pick status like the source.</summary>
    private void CreateToContainer()
    {
      var dto = WmsAutoMapper.Mapper.Map<shipping_container, SCM.WMS7.DTO.Edit.ShippingContainerEditDTO>(FromContainer);
      dto.SHIPPING_CONTAINER_ID = null;
      dto.LPN_NO = _toContainerId;
      dto.TOTAL_GROSS_WGT = null;
      dto.TOTAL_NET_WGT = null;
      dto.CONTAINER_WGT = null;
      dto.TOTAL_QTY = null;
      dto.TOTAL_VOLUME = null;
      dto.TOTAL_CASE_QTY = null;
      var service = _unity.Resolve<SCM.WMS7.Service.IService.IShippingContainerServiceNew>();
      service.Create(dto);
      // Reloads the created header by the id that service.Order exposes, so later steps change
      // this entity; a new container has no lines, so the detail cache starts as an empty list.
      _toContainer = _repo.GetByID<shipping_container>(service.Order.SHIPPING_CONTAINER_ID);
      _toContainer.STATUS = ShippingContainerStatus.Pick;
      _toContainerDetails = new List<shipping_container_detail>();
      _unitOfWork.Update(_toContainer);
    }

    /// <summary>Copies the source's details onto the target (lines numbered after the target's, SHIPPING_FROM_CONTAINER_ID = source) and adds the source's totals to the target's.</summary>
    private void MoveFromContainerDetail()
    {
      var lineId = ToContainerDetails.Select(x => x.LINE_ID ?? 0).DefaultIfEmpty(0).Max();
      var newDetails = new List<shipping_container_detail>();
      foreach (var detail in FromContainerDetails) {
        var newDetail = WmsAutoMapper.Mapper.Map<shipping_container_detail, shipping_container_detail>(detail);
        newDetail.SHIPPING_CONTAINER_ID = ToContainer.SHIPPING_CONTAINER_ID;
        newDetail.LINE_ID = ++lineId;
        newDetail.SHIPPING_FROM_CONTAINER_ID = FromContainer.SHIPPING_CONTAINER_ID;
        CommonMethod.AutoFillModelData(newDetail, _unity, true, true);
        newDetails.Add(newDetail);
      }
      _unitOfWork.Insert(newDetails);
      // Null totals count as 0: a target total of 3 with a null source total stays 3. The source
      // values are zeroed later in UpdateFromContainer.
      ToContainer.TOTAL_QTY = ToContainer.TOTAL_QTY.GetValueOrDefault() + FromContainer.TOTAL_QTY.GetValueOrDefault();
      ToContainer.TOTAL_GROSS_WGT = ToContainer.TOTAL_GROSS_WGT.GetValueOrDefault() + FromContainer.TOTAL_GROSS_WGT.GetValueOrDefault();
      ToContainer.TOTAL_NET_WGT = ToContainer.TOTAL_NET_WGT.GetValueOrDefault() + FromContainer.TOTAL_NET_WGT.GetValueOrDefault();
      ToContainer.TOTAL_VOLUME = ToContainer.TOTAL_VOLUME.GetValueOrDefault() + FromContainer.TOTAL_VOLUME.GetValueOrDefault();
      ToContainer.TOTAL_CASE_QTY = ToContainer.TOTAL_CASE_QTY.GetValueOrDefault() + FromContainer.TOTAL_CASE_QTY.GetValueOrDefault();
      _unitOfWork.Update(ToContainer);
    }

    private void DeleteFromContainerDetails()
    {
      // Deletes every detail whose SHIPPING_CONTAINER_ID is the source id; the copies inserted
      // just before carry the target id, so they are not matched.
      var condition = new QueryModel {
        Items = new List<ConditionItem> {
          new ConditionItem { Field = nameof(shipping_container_detail.SHIPPING_CONTAINER_ID), Value = FromContainer.SHIPPING_CONTAINER_ID }
        }
      };
      _unitOfWork.BatchDelete<shipping_container_detail>(condition);
    }

    /// <summary>
    /// 更新来源容器：作业类型：拆合，记录目标容器及目标容器号，数量、重量、体积清零，状态：关闭
    /// </summary>
    private void UpdateFromContainer()
    {
      FromContainer.SCONTAINER_UDF1 = "拆合";
      FromContainer.SCONTAINER_UDF2 = ToContainer.SHIPPING_CONTAINER_ID;
      FromContainer.SCONTAINER_UDF8 = _toContainerId;
      FromContainer.TOTAL_QTY = default(decimal);
      FromContainer.TOTAL_GROSS_WGT = default(decimal);
      FromContainer.TOTAL_NET_WGT = default(decimal);
      FromContainer.TOTAL_VOLUME = default(decimal);
      FromContainer.CONTAINER_WGT = default(decimal);
      FromContainer.TOTAL_CASE_QTY = default(decimal);
      FromContainer.STATUS = ShippingContainerStatus.Closed;
      // A missing asset container record for the source LPN is not an error; the load-status
      // change is then skipped.
      if (FromAssetContainer is not null) {
        FromAssetContainer.CONTAINER_LOAD_STATUS_SC = ContainerLoadStatus.Rectackling.OrdinalCode();
      }
    }

    private void UpdateToContainer()
    {
      // Appends the source's id and LPN with "/" so the target keeps every container merged into
      // it. For example, an empty UDF6 with source 101 gives "101", and merging 102 next gives
      // "101/102".
      ToContainer.SCONTAINER_UDF6 = string.IsNullOrEmpty(ToContainer.SCONTAINER_UDF6) ? FromContainer.SHIPPING_CONTAINER_ID : ToContainer.SCONTAINER_UDF6 + "/" + FromContainer.SHIPPING_CONTAINER_ID;
      ToContainer.SCONTAINER_UDF7 = string.IsNullOrEmpty(ToContainer.SCONTAINER_UDF7) ? _fromContainerId : ToContainer.SCONTAINER_UDF7 + "/" + _fromContainerId;
      CommonMethod.AutoFillModelData(ToContainer, _unity, true, true);
    }

    private void UpdateAssetContainerToPick()
    {
      AssetContainer.CONTAINER_LOAD_STATUS_SC = "1040";
      CommonMethod.AutoFillModelData(AssetContainer, _unity, true, true);
    }

    private void CheckFromContainerExist()
    {
      if (FromContainer is null) {
        throw new BusinessException("此来源容器号不需要合流作业");
      }
    }

    private void CheckFromContainerDetailExist()
    {
      if (!FromContainerDetails.Any()) {
        throw new BusinessException("来源容器明细不存在");
      }
    }

    private void CheckFromContainerOrderCount()
    {
      // Details with a null SHIPPING_ORDER_ID form a group of their own, so a mix of null and one
      // order counts as two orders.
      if (FromContainerDetails.GroupBy(x => x.SHIPPING_ORDER_ID).Count() > 1) {
        throw new BusinessException("来源容器内包含多个出库订单货品，不允许合流");
      }
    }

    private void CheckFromContainerDetailIsSmallSize()
    {
      // Each source line's PICK_ID must appear among the order's small pick lines; a detail with
      // no matching pick fails the check.
      if (FromContainerDetails.Any(x => !OrderSmallSkuPickDetials.Any(n => n.PICK_ID == x.PICK_ID))) {
        throw new BusinessException("来源容器内存在不是小件的货品，不允许合流");
      }
    }

    private void CheckToContainerOrderCount()
    {
      if (ToContainerDetails.GroupBy(x => x.SHIPPING_ORDER_ID).Count() > 1) {
        throw new BusinessException("目标容器内包含多个出库订单货品，不允许合流");
      }
    }

    private void CheckContainerOrderIdMatch()
    {
      // An empty target passes. Otherwise, CheckToContainerOrderCount has shown that all target
      // lines share one order, so comparing the first line's order with the source's order is
      // enough.
      if (ToContainerDetails.Any() && ToContainerDetails.First().SHIPPING_ORDER_ID != FromContainerDetails.First().SHIPPING_ORDER_ID) {
        throw new BusinessException("目标容器出库单和来源容器出库单不一致");
      }
    }

    private void CheckToContainerDetailIsSmallSize()
    {
      // Target lines are matched against the source order's small picks, which holds because
      // CheckContainerOrderIdMatch has already required the same order.
      if (ToContainerDetails.Any(x => !OrderSmallSkuPickDetials.Any(n => n.PICK_ID == x.PICK_ID))) {
        throw new BusinessException("来源容器内存在不是小件的货品，不允许合流");
      }
    }

    private void CheckAssetContainerExist()
    {
      if (AssetContainer is null) {
        throw new BusinessException("目标容器在容器管理中不存在");
      }
    }

    private void CheckAssetContainerStatus()
    {
      // Both the load status and the use status must match before a new target may be created on
      // this container.
      if (AssetContainer.CONTAINER_LOAD_STATUS_SC != "10" || AssetContainer.CONTAINER_USE_STATUS_SC != ContainerUseStatus.Normal.OrdinalCode()) {
        throw new BusinessException("目标容器不是正常、在库空载状态");
      }
    }
  }
}
