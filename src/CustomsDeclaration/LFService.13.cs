using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Framework;
using Quantum.Framework.Configration.Dto;
using Quantum.Framework.Dapper;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using SCM.Common.Message;
using SCM.Contract.Common.Utils;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.CustomsDeclaration;
using SCM.WMS7.DTO.CustomsDeclaration.NORVERIA;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.InBound.BackHaul;
using SCM.WMS7.DTO.PCS.InteRelation;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.DTO.Search.BaseData;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using SCM.WMS7.DTO.InBound.PutAway;
using SCM.WMS7.DTO.OutBound;
using SCM.WMS7.DTO.Utils;
using SCM.WMS7.Model.Models.Dratavex;
using Quantum.FrameWorkCore.Utility;
using SCM.Contract.WMS7.DTOs;
using System.Linq.Expressions;
using Microsoft.Extensions.Caching.Distributed;
using SCM.WMS7.Service.IService.Common;
using Microsoft.Extensions.Caching.Memory;
using Quantum.Applications.Module.Common.StatusDto;
using SCM.WMS7.DTO.CrossBorder;
using SCM.WMS7.Service.CrossBorder;
using Quantum.FrameWorkCore.Log;
using System.Data.Common;
using SCM.WMS7.Service.CrossBorder.Data;
using Microsoft.Extensions.DependencyInjection;
using System.Data;
using System.Dynamic;
using Quantum.Applications.Module.Common.StatusEnum;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Net.Sockets;

using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service;
using SCM.WMS7.DTO.Search;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Service.Exceptions;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.Utils;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Search.BaseData;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.Processor;
using Quantum.Framework;
using Quantum.FrameWorkCore.Log;
using SCM.Contract.WMS7.DTOs.Search;
using SCM.WMS7.DTO.QuartzJob;
using SCM.WMS7.Service.Common.Job;
using SCM.WMS7.DTO.InBound;
using SCM.WMS7.Service.Common.Services;
using Dapper;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LFService : BaseService, ILFService, IAppService
    {

        private static readonly object _lock = new object();
        #region BOM-LPN入库相关
        private static void SetKeyBomLot(ReceiptDetailLpnEditDTO lpnEditDTO, receipt_detail_lpn keyBom)
        {
            keyBom.PALLETIZED_QTY = lpnEditDTO.PALLETIZED_QTY;
            keyBom.LOC = lpnEditDTO.LOC;
            if (!string.IsNullOrEmpty(lpnEditDTO.LOT_ATTR01))
            {
                keyBom.LOT_ATTR01 = lpnEditDTO.LOT_ATTR01;
            }
            if (!string.IsNullOrEmpty(lpnEditDTO.LOT_ATTR02))
            {
                keyBom.LOT_ATTR02 = lpnEditDTO.LOT_ATTR02;
            }
            if (!string.IsNullOrEmpty(lpnEditDTO.LOT_ATTR03))
            {
                keyBom.LOT_ATTR03 = lpnEditDTO.LOT_ATTR03;
            }
            if (!string.IsNullOrEmpty(lpnEditDTO.LOT_ATTR04))
            {
                keyBom.LOT_ATTR04 = lpnEditDTO.LOT_ATTR04;
            }
            if (!string.IsNullOrEmpty(lpnEditDTO.LOT_ATTR05))
            {
                keyBom.LOT_ATTR05 = lpnEditDTO.LOT_ATTR05;
            }
            if (!string.IsNullOrEmpty(lpnEditDTO.LOT_ATTR06))
            {
                keyBom.LOT_ATTR06 = lpnEditDTO.LOT_ATTR06;
            }
            if (!string.IsNullOrEmpty(lpnEditDTO.LOT_ATTR07))
            {
                keyBom.LOT_ATTR07 = lpnEditDTO.LOT_ATTR07;
            }
            if (!string.IsNullOrEmpty(lpnEditDTO.LOT_ATTR08))
            {
                keyBom.LOT_ATTR08 = lpnEditDTO.LOT_ATTR08;
            }
            if (!string.IsNullOrEmpty(lpnEditDTO.LOT_ATTR09))
            {
                keyBom.LOT_ATTR09 = lpnEditDTO.LOT_ATTR09;
            }
            if (!string.IsNullOrEmpty(lpnEditDTO.LOT_ATTR10))
            {
                keyBom.LOT_ATTR10 = lpnEditDTO.LOT_ATTR10;
            }
            if (!string.IsNullOrEmpty(lpnEditDTO.LOT_ATTR11))
            {
                keyBom.LOT_ATTR11 = lpnEditDTO.LOT_ATTR11;
            }
            if (!string.IsNullOrEmpty(lpnEditDTO.LOT_ATTR12))
            {
                keyBom.LOT_ATTR12 = lpnEditDTO.LOT_ATTR12;
            }
            if (!string.IsNullOrEmpty(lpnEditDTO.LOT_ATTR13))
            {
                keyBom.LOT_ATTR13 = lpnEditDTO.LOT_ATTR13;
            }
            if (!string.IsNullOrEmpty(lpnEditDTO.LOT_ATTR14))
            {
                keyBom.LOT_ATTR14 = lpnEditDTO.LOT_ATTR14;
            }
            if (!string.IsNullOrEmpty(lpnEditDTO.LOT_ATTR15))
            {
                keyBom.LOT_ATTR15 = lpnEditDTO.LOT_ATTR15;
            }
            if (lpnEditDTO.PRODUCE_DATE.HasValue)
            {
                keyBom.PRODUCE_DATE = lpnEditDTO.PRODUCE_DATE;
            }
            if (lpnEditDTO.EXPIRE_DATE.HasValue)
            {
                keyBom.EXPIRE_DATE = lpnEditDTO.EXPIRE_DATE;
            }
            if (!string.IsNullOrEmpty(lpnEditDTO.EXTERNAL_LOT))
            {
                keyBom.EXTERNAL_LOT = lpnEditDTO.EXTERNAL_LOT;
            }
            if (!string.IsNullOrEmpty(lpnEditDTO.SKU_PROPERTY))
            {
                keyBom.SKU_PROPERTY = lpnEditDTO.SKU_PROPERTY;
            }
        }

        #endregion

        #region 领料



        #region
        /// <summary>
        /// 下发增值
        /// </summary>
        /// <param name="orderId"></param>
        /// <returns></returns>
        private VasOrderEditDTO PushVasOrderTask(string orderId)
        {
            var vasOrder = _repo.Get<vas_order>(q => q.VAS_ORDER_ID == orderId, true);
            // CheckExists is called only when vasOrder is null, so it is expected to throw with
            // the given tip; if it returned, the status check below would dereference null.
            if (vasOrder == null)
            {
                vasOrder.CheckExists(Tips.VAS_ORDER_NOT_EXIST);
            }
            // Only partly allocated, allocated or partly picked orders may be issued; any other
            // status is rejected.
            var statusList = new List<int>() { VasStatus.PartAllocated, VasStatus.Allocated, VasStatus.PartPicked };
            if (!statusList.Contains(vasOrder.VAS_STATUS_SC))
            {
                throw new BusinessException("下发失败，请确认订单状态");
            }
            return WmsAutoMapper.Mapper.Map<vas_order, VasOrderEditDTO>(vasOrder);

        }
       
        /// <summary>
        /// 下发组装
        /// </summary>
        /// <param name="orderId"></param>
        /// <returns></returns>
        private AssemblyOrderEditDTO PushAssemblyOrderTask(string orderId)
        {
            var docOrder = _repo.Get<assembly_order>(q => q.ASSEMBLY_ID == orderId, true);
            // The null branch relies on CheckExists throwing with the assembly-order tip.
            if (docOrder == null)
            {
                docOrder.CheckExists(Tips.ASS_ORDER_NOT_EXIST);
            }
            // Same issuable statuses as value-added orders: partly allocated, allocated or partly
            // picked.
            var statusList = new List<int>() { AssemblyOrderStatus.PartAllocated, AssemblyOrderStatus.Allocated, AssemblyOrderStatus.PartPicked };
            if (!statusList.Contains(docOrder.ASSEMBLY_STATUS))
            {
                throw new BusinessException("下发失败，请确认订单状态");
            }
            return WmsAutoMapper.Mapper.Map<assembly_order, AssemblyOrderEditDTO>(docOrder);
        }

        /// <summary>
        /// 下发拆卸
        /// </summary>
        /// <param name="orderId"></param>
        /// <returns></returns>
        private DisassemblyOrderEditDTO PushDisassemblyOrderTask(string orderId)
        {
            var docOrder = _repo.Get<disassembly_order>(q => q.DISASSEMBLY_ID == orderId, true);
            // The null branch relies on CheckExists throwing with the disassembly-order tip.
            if (docOrder == null)
            {
                docOrder.CheckExists(Tips.DIS_ORDER_NOT_EXIST);
            }
            // Same issuable statuses as the other order types: partly allocated, allocated or
            // partly picked.
            var statusList = new List<int>() { DisassemblyOrderStatus.PartAllocated, DisassemblyOrderStatus.Allocated, DisassemblyOrderStatus.PartPicked };
            if (!statusList.Contains(docOrder.DISASSEMBLY_STATUS))
            {
                throw new BusinessException("下发失败，请确认订单状态");
            }
            return WmsAutoMapper.Mapper.Map<disassembly_order, DisassemblyOrderEditDTO>(docOrder);
        }
        #endregion

        #endregion

        #region **组装拆卸杂项
        /// <summary>
        /// {0} is filled with the owner id list by string formatting, so the caller builds that IN
        /// list. Rows need status 70 or above, UDF7 not 'Y', a serial receipt, and either VAS_DATE
        /// or LOT_ATTR05 set.
        /// </summary>
        static string valueAddedSql = @"SELECT
           V.VAS_ORDER_ID AS VAS_ORDER_ID,
           V.SKU_OWNER_ID AS SKU_OWNER_ID,
           V.PRODUCTION_LINE AS PRODUCTION_LINE,
           V.VAS_LOC AS VAS_LOC,
           I.OWNER_ID AS OWNER_ID,
           I.SERIAL_NO AS SERIAL_NO,
           IFNULL(CAST(I.LOT_ATTR05 AS DATETIME),V.VAS_DATE) AS VAS_DATE,
           V.VAS_DATE AS REWORK_TIME,
           I.SKU_ID,S.SKU_NAME,I.CREATED_DATE
           FROM VAS_ORDER V
           LEFT JOIN RECEIPT_SERIAL_DETAIL I ON I.RECEIPT_ID = V.VAS_ORDER_ID
           LEFT JOIN SKU S ON S.OWNER_ID = V.OWNER_ID AND S.SKU_ID = I.SKU_ID
           WHERE V.VAS_STATUS_SC >= '70' AND (V.VAS_UDF7 IS NULL OR V.VAS_UDF7 = '' OR V.VAS_UDF7<> 'Y' ) 
           AND I.RECEIPT_ID IS NOT NULL AND I.RECEIPT_ID<> '' AND V.OWNER_ID IN ({0}) AND (V.VAS_DATE IS NOT NULL OR I.LOT_ATTR05 IS NOT NULL)
           ORDER BY V.UPDATED_DATE DESC;";//1.增值工单存库
        /// <summary>
        /// Same shape as the value-added query, but status 160 is excluded and the owner list goes
        /// into {0}.
        /// </summary>
        static string assemblyOrderInvAdjSql = @"SELECT
           A.ASSEMBLY_ID AS ASSEMBLY_ID,
           A.SKU_OWNER_ID AS SKU_OWNER_ID,
           A.PRODUCTION_LINE AS PRODUCTION_LINE,
           A.ASSEMBLY_LOC AS ASSEMBLY_LOC,
           I.OWNER_ID AS OWNER_ID,
           I.SERIAL_NO AS SERIAL_NO,
           IFNULL(CAST(I.LOT_ATTR05 AS DATETIME),A.ASSEMBLY_DATE) AS ASSEMBLY_DATE,
           A.ASSEMBLY_DATE AS REWORK_TIME,
           I.SKU_ID,S.SKU_NAME,I.CREATED_DATE
           FROM ASSEMBLY_ORDER A 
           LEFT JOIN RECEIPT_SERIAL_DETAIL I ON A.ASSEMBLY_ID = I.RECEIPT_ID
           LEFT JOIN SKU S ON S.OWNER_ID = A.OWNER_ID AND S.SKU_ID = I.SKU_ID
           WHERE A.ASSEMBLY_STATUS >= '70' AND A.ASSEMBLY_STATUS <> '160' AND A.OWNER_ID IN ({0}) 
           AND (A.ASSEMBLY_UDF7 <> 'Y' OR A.ASSEMBLY_UDF7 IS NULL OR A.ASSEMBLY_UDF7 = '')
           AND I.RECEIPT_ID IS NOT NULL AND I.RECEIPT_ID <> '' AND (A.ASSEMBLY_DATE IS NOT NULL OR I.LOT_ATTR05 IS NOT NULL)
           ORDER BY A.UPDATED_DATE DESC;";//1.组装工单存库
        /// <summary>
        /// Same shape as the assembly query: status 70 or above except 160, UDF7 not 'Y', owner ids
        /// in {0}.
        /// </summary>
        static string disassemblyOrderInvAdjSql = @"SELECT 
           D.DISASSEMBLY_ID AS DISASSEMBLY_ID,
           D.SKU_OWNER_ID AS SKU_OWNER_ID,
           D.PRODUCTION_LINE AS PRODUCTION_LINE,
           D.DISASSEMBLY_LOC AS DISASSEMBLY_LOC,
           I.OWNER_ID AS OWNER_ID,
           I.SERIAL_NO AS SERIAL_NO,
           IFNULL(CAST(I.LOT_ATTR05 AS DATETIME),D.DISASSEMBLY_DATE) AS DISASSEMBLY_DATE,
           D.DISASSEMBLY_DATE AS REWORK_TIME,
           I.SKU_ID,S.SKU_NAME,I.CREATED_DATE
           FROM DISASSEMBLY_ORDER D
           LEFT JOIN RECEIPT_SERIAL_DETAIL I ON D.DISASSEMBLY_ID = I.RECEIPT_ID
           LEFT JOIN SKU S ON S.OWNER_ID = D.OWNER_ID AND S.SKU_ID = I.SKU_ID
           WHERE D.DISASSEMBLY_STATUS >= '70' AND D.DISASSEMBLY_STATUS <> '160' AND D.OWNER_ID IN ({0})
           AND (D.DISASSEMBLY_UDF7 <> 'Y' OR D.DISASSEMBLY_UDF7 IS NULL OR D.DISASSEMBLY_UDF7 = '')
           AND I.RECEIPT_ID IS NOT NULL AND I.RECEIPT_ID <> '' AND (D.DISASSEMBLY_DATE IS NOT NULL OR I.LOT_ATTR05 IS NOT NULL)
           ORDER BY D.UPDATED_DATE DESC;";//1.拆卸工单存库
        #endregion
        #region 质量调整合并
        /// <summary>
        /// A property counts as tracked when its name is listed in trackingFields; the check is
        /// case-sensitive.
        /// </summary>
        private bool IsTrackingField(PropertyInfo p)
        {
            return trackingFields.Contains(p.Name);
        }
        /// <summary>
        /// This gives the same answer as IsTrackingField, since both test trackingFields.
        /// </summary>
        private bool IsField(PropertyInfo p)
        {
            return trackingFields.Contains(p.Name);
        }
        #endregion
        #region 异步下发
#if CANNOT_COMPILE // private, never called; CreateQcOrder is written nowhere in the tree
        private void CreateQcOrderAsync()
        {
            // The work runs in the background in a new warehouse task context, so the caller's
            // context and transaction are not shared and errors do not reach the caller.
            TaskContextExtensions.RunAsync(new TaskContextWithWh(_unity), _ => { CreateQcOrder(); });
        }
#endif
        #endregion
#if CANNOT_COMPILE // private, never called; AssemblyList is written nowhere in the tree
        private void AssemblyListAsync()
        {
            // Runs AssemblyList in the background in its own warehouse task context, apart from
            // the caller's transaction.
            TaskContextExtensions.RunAsync(new TaskContextWithWh(_unity), _ => { AssemblyList(); });
        }
#endif
        private void SendMessage()
        {
            AppServiceCommon.SendMessage(_unity);
        }
    }
}
