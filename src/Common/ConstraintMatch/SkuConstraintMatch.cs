namespace SCM.WMS7.Service.Common.ConstraintMatch
{
    using Invetory;
    using SCM.WMS7.DTO.Edit;
    using System;
    using System.Reflection;

    /// <summary>
    /// Builds a product DTO from OWNER_ID, SKU_ID and an optional SKU_OWNER_ID, read by reflection.
    /// </summary>
    public class SkuConstraintMatch : ConstraintMatchBase<SkuEditDTO>
    {
        /// <summary>
        /// 货主信息
        /// </summary>
        private CacheOwnerInfo ownerInfo;

        /// <summary>
        /// Initializes a new instance of the <see cref="SkuConstraintMatch"/> class.
        /// </summary>
        /// <param name="ownerInfo">货主信息</param>
        public SkuConstraintMatch(CacheOwnerInfo ownerInfo)
        {
            this.ownerInfo = ownerInfo;
        }

        /// <summary>
        /// 构造DTO
        /// </summary>
        /// <typeparam name="T"><see cref="T"/> 对象</typeparam>
        /// <param name="data"><see cref="T"/> 对象</param>
        /// <returns><see cref="T"/> 订单DTO</returns>
        protected override SkuEditDTO BuildDTO<T>(T data)
        {
            // Registration happens once, so later calls return the DTO for the first product seen.
            if (!this.ownerInfo.IsRegistered)
            {
                var ownerId = data.GetType().GetProperty(nameof(ISkuRelation.OWNER_ID));
                if (ownerId == null)
                {
                    return null;
                }

                var skuId = data.GetType().GetProperty(nameof(ISkuRelation.SKU_ID));
                if (skuId == null)
                {
                    return null;
                }

                var skuOwnerId = data.GetType().GetProperty(nameof(ISkuRelation.SKU_OWNER_ID));
                // SKU_OWNER_ID is optional; when absent, OWNER_ID is used in its place.
                string skuOwnerIdVal = null;
                if (skuOwnerId != null)
                {
                    var skuOwnerIdObj = skuOwnerId.GetValue(data);
                    skuOwnerIdVal = skuOwnerIdObj == null ? null : Convert.ToString(skuOwnerIdObj);
                }

                var ownerIdVal = Convert.ToString(ownerId.GetValue(data));
                var skuIdVal = Convert.ToString(skuId.GetValue(data));

                // A null SKU_OWNER_ID value is kept as null, so the fallback to OWNER_ID applies
                // when the SKU_OWNER_ID property is missing or its value is null.
                this.ownerInfo.RegisterSku(skuOwnerIdVal ?? ownerIdVal, skuIdVal);
            }

            return this.ownerInfo.BuildDTO();
        }
    }
}
