/*
 * Declares a second outbound container service that holds one container after Init, by id or by
 * entity. It exposes that container's id, entity and four read-only state flags. Detail changes
 * come in list and dictionary forms, where each dictionary pairs a pick or container detail with a
 * decimal quantity. PartPick, Pick, CancelReview, CancelPick, CancelShipping, DeleteAll and
 * HasDetail take no arguments, so they rely on the held container.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 出库箱服务
    /// Commit默认自动提交【如果出现嵌套的服务调用SaveChanges会自动提交，可以设置SetIsAutoCommit(false);】
    /// </summary>
    public interface IShippingContainerServiceNew
    {
        string OrderId { get; }

        shipping_container Order { get; }
        bool IsPicked { get; }
        bool IsReviewed { get; }
        bool IsShipped { get; }
        bool IsLocConvergeBinded { get; }

        /// <summary>
        /// Looks up container ids for a shipping order, optionally narrowed by a nullable creation
        /// date.
        /// </summary>
        List<string> GetIds(string shippingOrderId, DateTime? createdDate = null);

        void Init(string shippingContainerId);

        void Init(shipping_container order);

        void SetOptions(ShippingContainerOptions options);

        List<shipping_container> Search(SearchParameters seachParameters);

        /// <summary>
        /// 创建出库箱（内部会判断指定的出库箱类型是否在配置UDF列表中）
        /// </summary>
        string Create(ShippingContainerEditDTO dto);

        void AddDetails(List<shipping_pick_detail> picks);

        /// <summary>
        /// Pairs each pick detail with a decimal amount; AddOrUpdateDetails takes the same
        /// dictionary shape.
        /// </summary>
        void AddDetails(Dictionary<shipping_pick_detail, decimal> pickDetails);

        void AddOrUpdateDetails(Dictionary<shipping_pick_detail, decimal> pickDetails);

        /// <summary>
        /// List form of detail deletion, returning nothing, unlike the dictionary overload that
        /// returns a bool.
        /// </summary>
        void DeleteDetails(List<shipping_pick_detail> picks);

        /// <param name="details">明细</param>
        /// <param name="picks">如果不传从 <see cref="shipping_pick_detail_detail"/>中获取拣配明细</param>
        bool DeleteDetails(Dictionary<shipping_container_detail,decimal> details,List<shipping_pick_detail> picks = null);

        void DeleteAll();

        void PartPick();

        void Pick();

        void CancelReview();

        void CancelPick();

        void CancelShipping();

        void BindLocConverge(string locConverge);

        /// <summary>
        /// 生成出库箱
        /// </summary>
        ShippingContainerEditDTO Generate(string orderId, UDFSettingDTO udf, string creationMode = null);

        /// <summary>
        /// 拷贝生成出库箱
        /// </summary>
        ShippingContainerEditDTO CopyGenerate(UDFSettingDTO udf);

        List<shipping_container_detail> GetDetails(string shippingContainerId, List<string> pickIds);

        /// <summary>
        /// The line id is a nullable decimal.
        /// </summary>
        shipping_container_detail GetDetail(string shippingContainerId, decimal? lineId);

        /// <summary>
        /// ChangeUdf and SetDetailUdf both take a UDFSettingDTO, the latter named for detail-level
        /// UDF.
        /// </summary>
        void ChangeUdf(UDFSettingDTO udf);

        bool HasDetail();

        /// <summary>
        /// 执行后实例会报错
        /// </summary>
        void DeleteOrder();

        void SetDetailUdf(UDFSettingDTO detailUdf);

        /// <summary>
        /// Takes no arguments and returns detail entities from instance state.
        /// </summary>
        List<shipping_container_detail> GetCreatedDetails();
    }
}
