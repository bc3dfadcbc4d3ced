using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Export;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Handlers;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Newer container service: a container is created first and picking then adds details to it.
    /// </summary>
    public interface IShippingContainerServiceNew
    {
        /// <summary>
        /// 订单ID
        /// </summary>
        string OrderId { get;}
        /// <summary>
        /// 拣货箱主信息
        /// </summary>
        shipping_container Order { get; }

        /// <summary>
        /// 是否已拣货
        /// </summary>
        bool IsPicked { get; }
        /// <summary>
        /// 是否已复核
        /// </summary>
        bool IsReviewed { get; }
        /// <summary>
        /// 是否已出库
        /// </summary>
        bool IsShipped { get; }
        /// <summary>
        /// 是否已绑定集货位
        /// </summary>
        bool IsLocConvergeBinded { get; }
        /// <summary>
        /// 获取拣货箱编码
        /// </summary>
        /// <param name="shippingOrderId">出库单</param>
        /// <param name="createdDate">生成日期</param>
        /// <returns></returns>
        List<string> GetIds(string shippingOrderId,DateTime? createdDate=default);
        /// <summary>
        /// 从拣货箱初始化
        /// </summary>
        /// <param name="shippingContainerId">拣货箱</param>
        void Init(string shippingContainerId);
        /// <summary>
        /// 从出库单创建或初始化
        /// 重新设计拣货箱处理逻辑，均按照先创建拣货箱之后再拣货的方式
        /// </summary>
        /// <param name="order">拣货箱</param>
        void Init(shipping_container order);

        /// <summary>
        /// 处理选项
        /// </summary>
        /// <param name="options">处理选项</param>
        void SetOptions(ShippingContainerOptions options);
        /// <summary>
        /// 搜索
        /// </summary>
        /// <param name="seachParameters">参数</param>
        /// <returns>结果</returns>
        List<shipping_container> Search(SearchParameters seachParameters);
        /// <summary>
        /// 新建拣货箱
        /// </summary>
        /// <param name="dto">DTO实体对象</param>
        /// <returns>拣货箱ID</returns>
        string Create(ShippingContainerEditDTO dto);
        /// <summary>
        /// 添加拣货箱明细
        /// </summary>
        /// <param name="picks">拣货信息</param>
        void AddDetails(List<shipping_pick_detail> picks);
        /// <summary>
        /// 按拣货作业生成拣货箱明细
        /// </summary>
        /// <param name="pickDetails">拣货作业+数量</param>
        void AddDetails(Dictionary<shipping_pick_detail,decimal> pickDetails);
        /// <summary>
        /// 添加或修改拣货箱明细
        /// </summary>
        /// <param name="pickDetails">拣货作业+数量</param>
        void AddOrUpdateDetails(Dictionary<shipping_pick_detail, decimal> pickDetails);
        /// <summary>
        /// 删除拣货箱明细
        /// </summary>
        /// <param name="picks">拣货作业</param>
        void DeleteDetails(List<shipping_pick_detail> picks);
        /// <summary>
        /// 删除拣货箱明细
        /// </summary>
        /// <param name="details">拣货箱明细+删除数量</param>
        /// <param name="picks">拣货箱对应的拣货作业</param>
        bool DeleteDetails(Dictionary<shipping_container_detail, decimal> details, List<shipping_pick_detail> picks = null);

        /// <summary>
        /// Removes every detail of the loaded container.
        /// </summary>
        void DeleteAll();
        /// <summary>
        /// 部分拣货
        /// </summary>
        void PartPick();
        /// <summary>
        /// 拣货完成
        /// </summary>
        void Pick();

        /// <summary>
        /// 取消复核
        /// </summary>
        void CancelReview();
        /// <summary>
        /// 取消拣货
        /// </summary>
        void CancelPick();
        /// <summary>
        /// 取消出库
        /// </summary>
        void CancelShipping();
        /// <summary>
        /// 绑定集货位
        /// </summary>
        /// <param name="locConverge">集货位</param>
        void BindLocConverge(string locConverge);

        #region Generate

        /// <summary>
        /// 按出库单生成拣货箱
        /// </summary>
        /// <param name="orderId">出库单</param>
        /// <param name="udf">拣货箱UDF</param>
        /// <param name="creationMode">创建方式:复制copy</param>
        /// <returns>拣货箱</returns>
        ShippingContainerEditDTO Generate(string orderId,UDFSettingDTO udf,string creationMode = null);

        /// <summary>
        /// 复制整单数据生成拣货箱
        /// </summary>
        /// <param name="udf">拣货箱UDF</param>
        /// <returns>拣货箱</returns>
        ShippingContainerEditDTO CopyGenerate(UDFSettingDTO udf);

        #endregion
        /// <summary>
        /// 按照拣货作业获取拣货箱明细
        /// </summary>  
        /// <param name="shippingContainerId">拣货箱</param>
        /// <param name="pickIds">拣货作业集合</param>
        /// <returns>拣货箱明细集合</returns>
        List<shipping_container_detail> GetDetails(string shippingContainerId, List<string> pickIds);
        /// <summary>
        /// 按照拣货箱明细行号获取拣货箱明细
        /// </summary>  
        /// <param name="shippingContainerId">拣货箱</param>
        /// <param name="lineId">拣货箱明细行号</param>
        /// <returns>拣货箱明细集合</returns>
        shipping_container_detail GetDetail(string shippingContainerId, decimal? lineId);

        /// <summary>
        /// 更新udf
        /// </summary>
        /// <param name="udf">Udf</param>
        void ChangeUdf(UDFSettingDTO udf);
        /// <summary>
        /// 是否有拣货箱明细
        /// </summary>
        /// <returns></returns>
        bool HasDetail();
        /// <summary>
        /// 删除拣货箱并删除对应的出库单出库任务
        /// </summary>
        void DeleteOrder();
        /// <summary>
        /// 设置拣货箱明细的udf
        /// </summary>
        /// <param name="detailUdf">拣货箱明细的udf</param>
        void SetDetailUdf(UDFSettingDTO detailUdf);
        /// <summary>
        /// 获取创建的detail
        /// </summary>
        /// <returns>明细图</returns>
        List<shipping_container_detail> GetCreatedDetails();
    }
}
