/*
 * Checks that all order lines packed into one shipping container share the same unique key built
 * from their order-line user-defined fields. It gathers the order and line of each pick record and
 * adds the line already linked to the container. It then loads the matching shipping_detail_udf
 * rows in one search and compares their generated keys, throwing a BusinessException on the first
 * mismatch.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.Validation.Customized
{
    /// <summary>
    /// 出货容器唯一性校验器
    /// </summary>
    public class ShippingContainerUniqueValidation : IValidation<List<shipping_pick_detail>>
    {
        #region Fields

        CrudRepositoryBase repo; // 仓储接口

        #endregion

        #region Properties

        /// <summary>
        /// 出货容器ID
        /// </summary>
        public string ShippingContainerId { get; set; }

        #endregion

        #region Ctor

        /// <summary>
        /// 出货容器唯一性校验器 构造器
        /// </summary>
        /// <param name="repo">仓储接口</param>
        public ShippingContainerUniqueValidation(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        #endregion

        #region Methods

        /// <summary>
        /// 具体校验
        /// </summary>
        /// <param name="data">拣货记录</param>
        public void Valid(object data)
        {
            Valid(data as List<shipping_pick_detail>);
        }

        /// <summary>
        /// 具体校验
        /// </summary>
        /// <param name="data">拣货记录</param>
        public void Valid(List<shipping_pick_detail> data)
        {
            if (data == null || data.Count == 0)
            {
                return;
            }

            // ShippingContainerId must be set before Valid is called, and it is only required when
            // there are records to check.
            if (string.IsNullOrEmpty(ShippingContainerId))
            {
                throw new ArgumentNullException(nameof(ShippingContainerId));
            }

            // 取到当前的拣货记录列表
            var parameters = data.GroupBy(n => new SearchDetailParameter { Id = n.SHIPPING_ORDER_ID, LineId2 = n.ORDER_LINE_ID.GetValueOrDefault() })
                .Select(n => n.Key).ToList();

            // 取到当前出货容器中关联的拣货记录，并加入未添加过的拣货记录
            var detail = repo.Get<shipping_container_detail>(n => n.SHIPPING_CONTAINER_ID == ShippingContainerId);
            // Only one existing detail of the container is read, and its pick record's order and
            // line is added unless the batch already holds that pair; a missing line id is used as
            // 0.
            if (detail != null)
            {
                var pick = repo.GetByID<shipping_pick_detail>(detail.PICK_ID);
                if (!parameters.Any(n => n.Id == pick.SHIPPING_ORDER_ID && n.LineId2 == pick.ORDER_LINE_ID))
                {
                    parameters.Add(new SearchDetailParameter { Id = pick.SHIPPING_ORDER_ID, LineId2 = pick.ORDER_LINE_ID.GetValueOrDefault() });
                }
            }

            // 仅需要查询使当前货品校验循环数大于1的唯一值
            var searches = CommonMethod.BuildKeyOrGroupSearchParameters(parameters
                , (field, d) => field == "SHIPPING_ORDER_ID" ? d.Id : (object)d.LineId2
                , true, "SHIPPING_ORDER_ID", "LINE_ID");
            // The search matches rows on SHIPPING_ORDER_ID and LINE_ID, taking each key's Id and
            // LineId2 respectively.
            var udfList = repo.GetByPage<shipping_detail_udf>(searches).ToList();
            // With one row or none there is nothing to compare against.
            if (udfList.Count <= 1)
            {
                return;
            }

            // 从当前拣货记录中开始取出订单配置的唯一性字段的数据，拼接成串，如果相同则表示不重复否则表示重复
            string excptionMsg = null;
            foreach (var udf in udfList)
            {
                var dto = new UpdateUdfDTO();
                dto.Extend(udf, string.Empty, false, "SOD_");
                // The udf row is copied into the DTO with the SOD_ prefix before the key is
                // generated from it.
                var value = CommonMethod.GenerateUniqueKey(dto);
                // The first row's key becomes the reference, so excptionMsg holds a key rather
                // than a message.
                if (excptionMsg == null)
                {
                    excptionMsg = value;
                }

                // For keys A, A, B the loop passes the second row and throws at the third,
                // reporting A and B.
                if (excptionMsg != value)
                {
                    throw new BusinessException(string.Format(C.R("Processor_Validation_Customized_000008"), excptionMsg, value));
                }
            }
        }

        #endregion
    }
}
