/*
 * Helpers for transfer orders (inv_transfer) and receipts in this part of the service. Reflection
 * matches lot attributes on LotAttributeQueryDTO to FROM_/TO_ prefixed properties, either to fill
 * blank target values or to test whether source and target agree. A status process list for a
 * transfer order is built from an owner setting's step list when one is given, or from three
 * default steps, stamping the steps already reached. Transfer orders are read page by page into
 * one list, and receipt details are fetched by receipt id through the class's repo.
 */
using AutoMapper;
using AutoMapper.Configuration;
using Dapper;
using FluentFTP;
using Microsoft.VisualBasic;
using MySqlConnector;
using Newtonsoft.Json;
using Nest;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.EFEx;
using Quantum.FrameWork.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DBConnection;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.Utility;
using SCM.Contract.Message;
using SCM.Contract.TMS7.IService;
using SCM.Contract.WebApi;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.IService.ICommon;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Upload;
using SCM.WMS7.DTO.View;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Enum;
using Microsoft.AspNetCore.Http;
using SCM.WMS7.DTO.Query;
using System.Data;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore.Internal;
using SCM.Contract.WebApi.IService;
using System.Reflection.Metadata;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class EvtatroService : BaseService, IEvtatroService
    {
        #region 私有方法


        #region 调拨单相关处理方法
        /// <summary>
        /// 将调拨单明细库存转换成智能调拨批次
        /// </summary>
        /// <param name="detail"></param>
        private void CheckInputToValue(inv_transfer_detail detail)
        {
            // Warehouse, owner, SKU, lot, pack, vendor and audit fields are not lot attributes, so
            // only the remaining LotAttributeQueryDTO properties are matched.
            List<string> ExcludeInfo = new List<string> { "WH_ID", "OWNER_ID", "SKU_ID", "LOT", "KEY_LOT", "PACK_ID", "VENDOR_ID", "CREATED_DATE", "CREATED_BY", "UPDATED_DATE", "UPDATED_BY" };
            List<PropertyInfo> lotproinfo = typeof(LotAttributeQueryDTO).GetProperties().Where(w => !ExcludeInfo.Contains(w.Name)).ToList();
            List<PropertyInfo> proinfolist = typeof(inv_transfer_detail).GetProperties().ToList();
            foreach (var item in lotproinfo)
            {
                // An attribute named X pairs with properties FROM_X and TO_X on the same detail.
                PropertyInfo fromPropertyInfo = proinfolist.FirstOrDefault(f => f.Name == "FROM_" + item.Name);
                PropertyInfo toPropertyInfo = proinfolist.FirstOrDefault(f => f.Name == "TO_" + item.Name);
                // An attribute without both prefixed counterparts on inv_transfer_detail is
                // skipped silently.
                if (fromPropertyInfo != null && toPropertyInfo != null)
                {
                    Object value = fromPropertyInfo.GetValue(detail, null);
                    Object tovalue = toPropertyInfo.GetValue(detail, null);
                    if (value != null)
                    {

                        // Only blanks are filled: a TO_ value that is null or prints as an empty
                        // string takes the FROM_ value, and an existing TO_ value is kept. The
                        // detail is changed in place.
                        if (tovalue == null || string.IsNullOrEmpty(tovalue.ToString()))
                        {
                            toPropertyInfo.SetValue(detail, value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 判断fromModel和tomodel里相同指定的两个字段里值是否一样
        /// </summary>
        /// <param name="fromModel">类型一</param>
        /// <param name="toModel">类型二</param>
        /// <param name="fromprefixstr">字段1的前缀</param>
        /// <param name="tofromprefixstr">字段2的前缀</param>
        /// <returns></returns>
        private bool CheckFromAndToValue<T1, T2>(T1 fromModel, T2 toModel, string fromprefixstr = "FROM_", string tofromprefixstr = "TO_")
        {
            // Uses the same exclusion list as CheckInputToValue, so both methods work on the same
            // attribute set.
            List<string> ExcludeInfo = new List<string> { "WH_ID", "OWNER_ID", "SKU_ID", "LOT", "KEY_LOT", "PACK_ID", "VENDOR_ID", "CREATED_DATE", "CREATED_BY", "UPDATED_DATE", "UPDATED_BY" };
            List<PropertyInfo> lotproinfo = typeof(LotAttributeQueryDTO).GetProperties().ToList();
            List<PropertyInfo> frompropinfo = typeof(T1).GetProperties().ToList();
            List<PropertyInfo> topropinfo = typeof(T2).GetProperties().ToList();
            foreach (var item in lotproinfo.Where(w => !ExcludeInfo.Contains(w.Name)))
            {
                // The two models may be of different types, and the prefixes can be changed. The
                // defaults read FROM_X on fromModel and TO_X on toModel.
                PropertyInfo fromPropertyInfo = frompropinfo.FirstOrDefault(f => f.Name == fromprefixstr + item.Name);
                PropertyInfo toPropertyInfo = topropinfo.FirstOrDefault(f => f.Name == tofromprefixstr + item.Name);
                if (fromPropertyInfo != null && toPropertyInfo != null)
                {
                    Object value = fromPropertyInfo.GetValue(fromModel, null);
                    Object tovalue = toPropertyInfo.GetValue(toModel, null);
                    // Two nulls count as equal. Because object.Equals is used, null and an empty
                    // string count as different here, unlike the blank test in CheckInputToValue.
                    if (value != null || tovalue != null)
                    {
                        if (!object.Equals(value, tovalue))
                        {
                            // Stops at the first attribute pair that differs.
                            return false;
                        }
                    }
                }
            }
            // Also true when no attribute has a matching pair on both types.
            return true;
        }

        /// <summary>
        /// 调拨单交易记录
        /// </summary>
        /// <param name="orderId"></param>
        /// <returns></returns>
        private List<inv_transfer_status> GenerateInvTransferProcessList(string orderId, CrudRepositoryBase _repo, owner_inv_setting invSetting, int step, string userId)
        {
            // Maps status codes, as strings, to display names.
            var sysCodeDic = CommonMethod.GetSysCodeDictonary("TransferStatus", unity);

            List<inv_transfer_status> processList = new List<inv_transfer_status>();
            List<owner_inv_setting_list> invSettingList = null;
            if (invSetting != null)
            {
                // With an owner setting, the steps come from its list rows, ordered by SEQ_NO.
                invSettingList = _repo.GetQueryableByQuery<owner_inv_setting_list>(q => q.INV_PS_GUID == invSetting.INV_PS_GUID)
                    .OrderBy(o => o.SEQ_NO).ToList();
            }

            // Default steps used when no owner setting is supplied.
            List<int> stepList = new List<int> { InvTransferStatus.New, InvTransferStatus.Allocated, InvTransferStatus.Confirmed };

            // SEQ_NO is renumbered from 1 in list order and does not copy the setting's own
            // SEQ_NO.
            int i = 1;
            if (invSettingList != null)
            {
                foreach (var item in invSettingList)
                {
                    // STATUS_NAME starts as the setting row's step description.
                    inv_transfer_status processBase = new inv_transfer_status
                    {
                        GUID = CommonMethod.GenerateGUID(),
                        ORDER_ID = orderId,
                        SEQ_NO = i++,
                        STATUS = item.EXECUTE_STEP_SC,
                        STATUS_NAME = item.EXECUTE_STEP_DESCR
                    };
                    if (sysCodeDic.ContainsKey(item.ToString()))
                    {
                        processBase.STATUS_NAME = sysCodeDic[item.ToString()];
                    }

                    // The New step is always stamped as executed. With step above 0, any status
                    // whose code is not above step is stamped too. With step 0, only the New row
                    // is stamped.
                    if (processBase.STATUS == InvTransferStatus.New || (step > 0 && processBase.STATUS <= step))
                    {
                        // Begin and end are set to the same moment, so the step is recorded as
                        // already done.
                        processBase.EXECUTE_B_DATE = DateTime.Now;
                        processBase.EXECUTE_E_DATE = DateTime.Now;
                        processBase.EXECUTE_BY = userId;
                    }
                    processList.Add(processBase);
                }
            }
            else
            {
                foreach (var item in stepList)
                {
                    inv_transfer_status processBase = new inv_transfer_status
                    {
                        GUID = CommonMethod.GenerateGUID(),
                        ORDER_ID = orderId,
                        SEQ_NO = i++,
                        STATUS = item
                    };
                    // If the code has no entry in the dictionary, STATUS_NAME stays unset for that
                    // default step.
                    if (sysCodeDic.ContainsKey(item.ToString()))
                    {
                        processBase.STATUS_NAME = sysCodeDic[item.ToString()];
                    }

                    if (processBase.STATUS == InvTransferStatus.New || (step > 0 && processBase.STATUS <= step))
                    {
                        processBase.EXECUTE_B_DATE = DateTime.Now;
                        processBase.EXECUTE_E_DATE = DateTime.Now;
                        processBase.EXECUTE_BY = userId;
                    }
                    processList.Add(processBase);
                }
            }
            return processList;
        }

        /// <summary>
        /// Collects every inv_transfer that matches the search by reading 1000-row pages until the
        /// data runs out.
        /// </summary>
        private List<inv_transfer> GetInvTransferDatas(SearchParameters search)
        {
            List<inv_transfer> ret = new List<inv_transfer>();
            //分页查询
            search.PageInfo.CurrentPage = 1;
            search.PageInfo.PageSize = 1000;
            // A fixed sort by TRANSFER_ID keeps page boundaries stable between queries.
            search.PageInfo.SortField = "TRANSFER_ID ASC";
            while (true)
            {
                List<inv_transfer> list = repo.GetByPage<inv_transfer>(search, "", false).ToList();
                // An empty page ends the loop. This covers totals that are an exact multiple of
                // 1000, which need one extra query.
                if (!list.Any())
                    break;
                ret.AddRange(list);
                // A short page has to be the last, so the loop ends without another query.
                if (list.Count < 1000)
                    break;

                search.PageInfo.CurrentPage++;
            }
            return ret;
        }
        #endregion
        #endregion



        /// <summary>
        /// 获取入库单明细
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        private List<receipt_detail> GetReceiptDetails(receipt order)
        {
            // Returns every detail row with the order's RECEIPT_ID, so order must not be null.
            var receiptDetails = repo.GetByQuery<receipt_detail>(n => n.RECEIPT_ID == order.RECEIPT_ID, true, false);
            return receiptDetails;
        }
    }
}
