/*
 * Builds a SKU's barcode rows and imports or saves SKU replenishment records. Both public
 * replenishment methods convert the incoming objects to SkuReplenishmentEditDTO and pass them to
 * the list-typed SaveSkuReplenishment overload. The import path also groups the rows by owner and
 * SKU and runs the groups through a multi-thread batch handler. Each SyncResult is flattened to a
 * two-item list of its DATA and either an empty string or its error message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;

using AutoMapper;
using Dapper;
using FluentFTP;
using Panda.DynamicWebApi.Attributes;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Repository;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Http;
using Quantum.FrameWorkCore.Infrastructure;
using Quantum.FrameWorkCore.Model;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.Redis.Helper;
using Quantum.FrameWorkCore.Repository.Dapper;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.Framework.Core.IOCHelper;
using Quantum.FrameworkCore.MvcUI;
using Quantum.FrameworkExt.Tasks;
using SCM.Contract.ENUM;
using SCM.Contract.Http;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Internal.Request;
using SCM.WMS7.DTO.Internal.Response;
using SCM.WMS7.DTO.OpenApi.Request;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Result;
using SCM.WMS7.DTO.Transfer;
using SCM.WMS7.DTO.Transfer.BaseInfo;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.SyncData;
using SCM.WMS7.Service.Extend.Rest;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.WorkFlow;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IBaseInfoService, IInternalBaseInfoService
    {

        private void BuildSkuBarcodeList(SkuEditDTO item, List<sku_barcode_list> barcodedataList)
        {
            //查找到条码字段属性
            var propertyInfoList = ReflectionTool.GetPropertyInfosFromCache(typeof(SkuEditDTO)).Where(w => w.Name.Contains("B_UDF")).ToList();

            // The SKU_ID itself is the default barcode, so it gets a row unless some existing row
            // already has that barcode. The check is on BARCODE only, not OWNER_ID.
            if (!barcodedataList.Any(n => n.BARCODE == item.SKU_ID))//如果默认商品条码在条码表不存在，则自动生成
            {
                barcodedataList.Add(new sku_barcode_list()
                {
                    GUID = System.Guid.NewGuid().ToString("N"),
                    OWNER_ID = item.OWNER_ID,
                    SKU_ID = item.SKU_ID,
                    SKU_NAME = item.SKU_NAME,
                    SKU_NAME2 = item.SKU_NAME2,
                    IS_SKU_BARCODE = "Y",
                    BARCODE = item.SKU_ID

                });
            }

            foreach (var item2 in propertyInfoList)
            {
                // A null property value becomes an empty string here and is skipped by the check
                // below.
                string tempValue = Convert.ToString(item2.GetValue(item, null));

                // Rows added earlier in this call are part of the list, so the check sees them
                // too. If two B_UDF fields both hold "123", only one row is added.
                if (!string.IsNullOrEmpty(tempValue) && !barcodedataList.Any(n => n.BARCODE == tempValue))//如果不存在，则自动生成
                {
                    barcodedataList.Add(new sku_barcode_list()
                    {
                        GUID = System.Guid.NewGuid().ToString("N"),
                        OWNER_ID = item.OWNER_ID,
                        SKU_ID = item.SKU_ID,
                        SKU_NAME = item.SKU_NAME,
                        SKU_NAME2 = item.SKU_NAME2,
                        IS_SKU_BARCODE = "Y",
                        BARCODE = tempValue
                    });
                }

            }
        }


		public List<object> ImportSkuReplenishment(string operation, List<object> objectList, IWmsWorkContext unity2 = null)
        {
			var unity = UnityTool.GetUnityContainer();
            List<SkuReplenishmentEditDTO> list = new List<SkuReplenishmentEditDTO>();

            foreach (object item in objectList)
            {
                list.Add((item as SkuReplenishmentEditDTO).ToConvertValue<SkuReplenishmentEditDTO>());
            }

            // Each group holds all rows for one OWNER_ID and SKU_ID pair, so that pair's rows are
            // handed to the save together.
            var batchList = list.GroupBy(n => new { n.OWNER_ID, n.SKU_ID }).Select(n => n.ToList()).ToList();

            #region 导入数据限制

            // The limit counts groups, not rows. For example, 60000 rows for one owner and SKU
            // form a single group and pass.
            if (batchList.Count > 50000)
            {
                throw new BusinessException(string.Format("导入数据不能超过{0}条", 50000).R());
            }

            #endregion


            int threadCount = 1;

            // For example, 2000 groups still use one thread, while 2001 groups use five.
            if (batchList.Count > 2000)
            {
                threadCount = 5;
            }

            var multiThreadBatchDataHandler = new Common.MultiDataHandler.MultiThreadBatchDataHandler<List<SkuReplenishmentEditDTO>>(unity);
            multiThreadBatchDataHandler.SetThreadCount(threadCount);
            return multiThreadBatchDataHandler.Handler(batchList, batch =>
            {
                // Each batch is a collection of groups. SelectMany flattens it back into plain
                // rows, and the true flag sets this path apart from the direct save.
                return SaveSkuReplenishment(operation, batch.SelectMany(n => n).ToList(), true, unity);
            })
            .Select(n => new List<object>() { n.DATA, n.IS_OK == "Y" ? string.Empty : n.ERROR_MSG }).ToList<object>();
        }

        public List<object> SaveSkuReplenishment(string operation, List<object> objectList, IWmsWorkContext unity = null)
        {
            List<SkuReplenishmentEditDTO> list = new List<SkuReplenishmentEditDTO>();

            foreach (object item in objectList)
            {
                list.Add((item as SkuReplenishmentEditDTO).ToConvertValue<SkuReplenishmentEditDTO>());
            }

            // The false flag sets the direct save apart from the import path, which passes true.
            List<SyncResult> syncResultList = SaveSkuReplenishment(operation, list, false, unity);

            // A result with IS_OK equal to "Y" reports an empty message; any other value reports
            // its ERROR_MSG.
            return syncResultList.Select(n => new List<object>() { n.DATA, n.IS_OK == "Y" ? string.Empty : n.ERROR_MSG }).ToList<object>();
        }
    }
}
