/*
 * Supplies allocation and rotation rule IDs for one owner and SKU held in CacheOwnerInfo. Init
 * hands the pair to ownerInfo.RegisterSku. Both properties then read ownerInfo.OwnerId and
 * ownerInfo.SkuId instead of taking arguments, so they answer for whatever pair the cache
 * currently holds.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using Quantum.Framework;
using Microsoft.Extensions.DependencyInjection;
using Quantum.Framework.Utilities;
using Quantum.Framework.CoreType;
using Quantum.Applications;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using SCM.WMS7.Service.Common.Cache;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.WebUI;
using System.Linq.Expressions;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using MySqlConnector;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Converter;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common.NumberGenerate;
using SCM.WMS7.Model.Common;
using SCM.WMS7.DTO.Common;

namespace SCM.WMS7.Service.SkuManage.SkuRuleProvide
{
    /// <summary>
    /// SKU分配规则以及上架规则提供服务类
    /// </summary>
    public class SkuRuleProvide : ISkuRuleProvide
    {
        /// <summary>
        /// 缓存货主及货品信息
        /// </summary>
        private CacheOwnerInfo ownerInfo;


        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="ownerInfo"></param>
        public SkuRuleProvide(CacheOwnerInfo ownerInfo)
        {
            // The shared cache instance is kept, and every rule lookup goes through it.
            this.ownerInfo = ownerInfo;
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        public void Init(string ownerId, string skuId)
        {
            ownerInfo.RegisterSku(ownerId, skuId);
        }

        /// <summary>
        /// 分配规则ID
        /// </summary>
        public string AllocateRuleId
        {
            get
            {
                // The SKU's own rule takes precedence; a missing rule record or an empty
                // ALLOCATE_RULE_ID falls through to the owner level.
                string allocateRuleId = ownerInfo.GetSkuRule(ownerInfo.OwnerId, ownerInfo.SkuId)?.ALLOCATE_RULE_ID;
                if (string.IsNullOrEmpty(allocateRuleId))
                {
                    // Example: SKU rule ID "" and owner rule ID "A1" give "A1"; if the owner is
                    // also missing, null is returned.
                    allocateRuleId = ownerInfo.GetOwner(ownerInfo.OwnerId,false)?.ALLOCATE_RULE_ID;
                }

                return allocateRuleId;
            }
        }

        /// <summary>
        /// 上架规则ID
        /// </summary>
        public string RotationRuleId
        {
            get
            {
                // Only the owner level is consulted and no SKU-level rotation rule is read; a
                // missing owner yields null.
                string rotationRuleId = ownerInfo.GetOwner(ownerInfo.OwnerId,false)?.ROTATION_RULE_ID;
                return rotationRuleId;
            }
        }
    }
}
