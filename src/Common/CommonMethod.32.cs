/*
 * Static helpers for warehouse data handling. They map a table id to its edit or query DTO type,
 * and map each module name to the table ids it works on. Every table id in that module map is also
 * a key in the DTO lookup. Other helpers page through a search delegate until a short page
 * arrives, prefix field names, and cut the province part from an address. The class also holds
 * process-wide dictionaries: a cache, step display names, and labels for condition operators.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SysModule = SCM.WMS7.DTO.Enum.SysModule;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using static Quantum.FrameWorkCore.WebUI.C;

namespace SCM.WMS7.Service.Common
{
    public partial class CommonMethod
    {
        /// <summary>
        /// 获取不同表所对应的转换类型
        /// </summary>
        public static Type GetDtoType(string id)
        {
            // The match is exact and case-sensitive, so "sku" falls to default. A null id also
            // reaches default instead of throwing. "LOAD" and "LOAD_ORDER" both give
            // LoadOrderEditDTO. "LOT_ATTRIBUTE", "VINV_LOT_LOC_LPN_CASE" and
            // "V_RECEIPT_DETAIL_LPN" give query DTOs rather than edit DTOs.
            switch (id)
            {
                case "SKU": return typeof(SkuEditDTO);
                case "SEAL": return typeof(SealEditDTO);
                case "LOCATION": return typeof(LocationEditDTO);
                case "RECEIPT": return typeof(ReceiptEditDTO);
                case "QC": return typeof(QcEditDTO);
                case "WAVE": return typeof(WaveEditDTO);
                case "RECEIPT_DETAIL": return typeof(ReceiptDetailEditDTO);
                case "RECEIPT_DETAIL_HISTORY": return typeof(ReceiptDetailHistoryEditDTO);
                case "SHIPPING_ORDER": return typeof(ShippingOrderEditDTO);
                case "SHIPPING_ORDER_DETAIL": return typeof(ShippingOrderDetailEditDTO);
                case "INV_TRANSFER": return typeof(InvTransferEditDTO);
                case "INV_OTRANSFER": return typeof(InvOtransferEditDTO);
                case "LPN": return typeof(LpnEditDTO);
                case "LOT_ATTRIBUTE": return typeof(LotAttributeQueryDTO);
                case "CUSTOMER": return typeof(CustomerEditDTO);
                case "ELECTRONIC_BOOK": return typeof(ElectronicBookEditDTO);
                case "LOAD": return typeof(LoadOrderEditDTO);
                case "INV_MOVE": return typeof(InvMoveEditDTO);
                case "SHIPPING_INTRANSIT": return typeof(ShippingIntransitEditDTO);
                case "SHIPPING_PACKING": return typeof(ShippingPackingEditDTO);
                case "LOAD_ORDER": return typeof(LoadOrderEditDTO);
                case "SHIPPING_CONTAINER": return typeof(ShippingContainerEditDTO);
                case "INV_ADJ": return typeof(InvAdjEditDTO);
                case "INV_COUNT": return typeof(InvCountEditDTO);
                case "BILLING_CONTRACT": return typeof(BillingContractEditDTO);
                case "BILLING_RATE": return typeof(BillingRateEditDTO);
                case "BILLING_RECEIVABLE": return typeof(BillingReceivableEditDTO);
                case "BILLING_REC_STATEMENT": return typeof(BillingRecStatementEditDTO);
                case "BILLING_PAYABLE": return typeof(BillingPayableEditDTO);
                case "BILLING_PAY_STATEMENT": return typeof(BillingPayStatementEditDTO);
                case "ASSEMBLY_ORDER": return typeof(AssemblyOrderEditDTO);
                case "DISASSEMBLY_ORDER": return typeof(DisassemblyOrderEditDTO);
                case "VAS_ORDER": return typeof(VasOrderEditDTO);
                case "ABNORMAL_WORK_ORDER": return typeof(AbnormalWorkOrderEditDTO);
                case "SHIPPING_PICK_DETAIL": return typeof(ShippingPickDetailEditDTO);
                case "RECEIPT_EQUIPMENT_DETAIL": return typeof(VReceiptEquipmentListEditDTO);
                case "SHIPPING_EQUIPMENT_DETAIL": return typeof(ShippingEquipmentListEditDTO);
                case "VINV_LOT_LOC_LPN_CASE": return typeof(VInvLotLocLpnCaseQueryDTO);
                case "V_RECEIPT_DETAIL_LPN": return typeof(ReceiptDetailLpnQueryDTO3);
                default:
                    break;
            }
            // Null tells the caller the id is unknown, so callers must check before using the
            // type.
            return null;
        }
        /// <summary>
        /// 根据模块获得对应的表信息
        /// </summary>
        public static Dictionary<string, List<string>> GetAllModuleTable()
        {
            // A new dictionary is built on every call, so a caller may change the result without
            // affecting other callers. Keys are enum member names from ToString. Several modules
            // share one table: RECEIPT, PUTAWAY, RECEIVING and RECEIPT_CLOSE all map to "RECEIPT",
            // and PICKING maps to "SHIPPING_ORDER".
            Dictionary<string, List<string>> dicModule = new Dictionary<string, List<string>>();
            dicModule.Add(SysModule.Module.RECEIPT.ToString(), new List<string> { "RECEIPT" });
            dicModule.Add(SysModule.Module.PUTAWAY.ToString(), new List<string> { "RECEIPT" });
            dicModule.Add(SysModule.Module.QC.ToString(), new List<string> { "QC" });
            dicModule.Add(SysModule.Module.RECEIVING.ToString(), new List<string> { "RECEIPT" });
            dicModule.Add(SysModule.Module.RECEIPT_HISTORY.ToString(), new List<string> { "RECEIPT_DETAIL_HISTORY" });
            dicModule.Add(SysModule.Module.RECEIPT_CLOSE.ToString(), new List<string> { "RECEIPT" });
            dicModule.Add(SysModule.Module.SHIPPING_ORDER.ToString(), new List<string> { "SHIPPING_ORDER" });
            dicModule.Add(SysModule.Module.WAVE.ToString(), new List<string> { "WAVE" });
            dicModule.Add(SysModule.Module.SHIPPING_INTRANSIT.ToString(), new List<string> { "SHIPPING_INTRANSIT" });
            dicModule.Add(SysModule.Module.PICKING.ToString(), new List<string> { "SHIPPING_ORDER" });
            dicModule.Add(SysModule.Module.SHIPPING_PACKING.ToString(), new List<string> { "SHIPPING_PACKING" });
            dicModule.Add(SysModule.Module.LOAD_ORDER.ToString(), new List<string> { "LOAD_ORDER" });
            dicModule.Add(SysModule.Module.SHIPPING_CONTAINER.ToString(), new List<string> { "SHIPPING_CONTAINER" });
            dicModule.Add(SysModule.Module.INV_ADJ.ToString(), new List<string> { "INV_ADJ" });
            dicModule.Add(SysModule.Module.INV_MOVE.ToString(), new List<string> { "INV_MOVE" });
            dicModule.Add(SysModule.Module.INV_TRANSFER.ToString(), new List<string> { "INV_TRANSFER" });
            dicModule.Add(SysModule.Module.INV_OTRANSFER.ToString(), new List<string> { "INV_OTRANSFER" });
            dicModule.Add(SysModule.Module.INV_COUNT.ToString(), new List<string> { "INV_COUNT" });
            dicModule.Add(SysModule.Module.BILLING_CONTRACT.ToString(), new List<string> { "BILLING_CONTRACT" });
            dicModule.Add(SysModule.Module.BILLING_RATE.ToString(), new List<string> { "BILLING_RATE" });
            dicModule.Add(SysModule.Module.BILLING_RECEIVABLE.ToString(), new List<string> { "BILLING_RECEIVABLE" });
            dicModule.Add(SysModule.Module.BILLING_REC_STATEMENT.ToString(), new List<string> { "BILLING_REC_STATEMENT" });
            dicModule.Add(SysModule.Module.BILLING_PAYABLE.ToString(), new List<string> { "BILLING_PAYABLE" });
            dicModule.Add(SysModule.Module.BILLING_PAY_STATEMENT.ToString(), new List<string> { "BILLING_PAY_STATEMENT" });
            dicModule.Add(SysModule.Module.ASSEMBLY_ORDER.ToString(), new List<string> { "ASSEMBLY_ORDER" });
            dicModule.Add(SysModule.Module.DISASSEMBLY_ORDER.ToString(), new List<string> { "DISASSEMBLY_ORDER" });
            dicModule.Add(SysModule.Module.VAS_ORDER.ToString(), new List<string> { "VAS_ORDER" });
            dicModule.Add(SysModule.Module.ABNORMAL_WORK_ORDER.ToString(), new List<string> { "ABNORMAL_WORK_ORDER" });
            dicModule.Add(SysModule.Module.SHIPPING_PICK_DETAIL.ToString(), new List<string> { "SHIPPING_PICK_DETAIL" });
            dicModule.Add(SysModule.Module.RECEIPT_EQUIPMENT_DETAIL.ToString(), new List<string> { "RECEIPT_EQUIPMENT_DETAIL" });
            dicModule.Add(SysModule.Module.SHIPPING_EQUIPMENT_DETAIL.ToString(), new List<string> { "SHIPPING_EQUIPMENT_DETAIL" });
            dicModule.Add(SysModule.Module.VINV_LOT_LOC_LPN_CASE.ToString(), new List<string> { "VINV_LOT_LOC_LPN_CASE" });
            dicModule.Add(SysModule.Module.V_RECEIPT_DETAIL_LPN.ToString(), new List<string> { "V_RECEIPT_DETAIL_LPN" });
            // Each list holds exactly one table id, and each of those ids resolves to a type
            // through GetDtoType.
            return dicModule;
        }
        /// <summary>
        /// 批量查询
        /// </summary>
        /// <param name="filter">查询条件</param>
        /// <param name="pageSize">每批数量</param>
        /// <param name="sortField">排序字段</param>
        public static List<T> BatchSearchProcess<T>(Func<Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters, List<T>> func, Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel filter, int pageSize, string sortField = null)
        {
            Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters forParameter;
            List<T> allItems;
            List<T> pageInfo;
            // Paging starts at page 1 with the caller's size and sort field. The same parameter
            // object is passed on every call, and only CurrentPage changes between calls.
            forParameter = new Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters { PageInfo = new Quantum.FrameWorkCore.EFEx.DynamicSearch.PageInfo { CurrentPage = 1, IsPaging = true, PageSize = pageSize, SortField = sortField } };
            allItems = new List<T>();
            forParameter.QueryModel = filter;
            // The loop stops on the first page shorter than pageSize. Example with pageSize 100
            // and 250 rows: pages 1 and 2 return 100 each, page 3 returns 50, and 250 rows come
            // back. With exactly 200 rows, a third call returns 0 rows and ends the loop.
            while (true)
            {
                pageInfo = func.Invoke(forParameter);
                // func must return a non-null list, because AddRange throws ArgumentNullException
                // on null.
                allItems.AddRange(pageInfo);
                // 拿过一轮数后，分页信息的当前页增加1，用来继续拿数据
                if (pageInfo.Count < pageSize)
                {
                    break;
                }
                ++forParameter.PageInfo.CurrentPage;
            }
            // 返回所有数据
            return allItems;
        }
        /// <summary>
        /// 给设置了IsPrimaryKey的字段加前缀
        /// </summary>
        public static string[] FillPrefix(string[] fields, string prefix)
        {
            // For a null or empty prefix, the same array instance is returned untouched. Otherwise
            // a new array is built and the input array is left unchanged. Example: ["ID","CODE"]
            // with prefix "a." gives ["a.ID","a.CODE"].
            if (!string.IsNullOrEmpty(prefix))
            {
                string[] pks = new string[fields.Length];
                for (int i = 0; i < fields.Length; i++)
                {
                    pks[i] = prefix + fields[i];
                }
                fields = pks;
            }
            return fields;
        }
        /// <summary>
        /// 解析市区名称
        /// </summary>
        public static string Analysis(string address)
        {
            // Every named group is optional, so the match always succeeds and only the province
            // group is read. Example: "广东省深圳市南山区" takes "广东省" through the ".*?省" branch. For
            // "深圳市南山区", with no 省 or 行政区, the ".*?市" branch returns "深圳市". An empty address
            // returns an empty string, and a null address makes Regex.Match throw
            // ArgumentNullException.
            string pattern = @"(?<province>[^省]+自治区|.*?省|.*?行政区|.*?市)?(?<city>[^市]+自治州|.*?地区|.*?行政单位|.+盟|市辖区|.*?市|.*?县)?(?<county>[^县]+县|.+区|.+市|.+旗|.+海域|.+岛)?(?<town>[^区]+区|.+镇)?(?<village>.*)";
            return Regex.Match(address, pattern, RegexOptions.IgnoreCase).Groups["province"].Value;
        }
        #region 缓存
        /// <summary>
        /// 单据号缓存
        /// </summary>
        public static Dictionary<string, string> keyLotCache = new Dictionary<string, string>();
        #endregion
        #region 日志记录
        private static ReaderWriterLockSlim LogWriteLock = new ReaderWriterLockSlim();
        /// <summary>
        /// 执行步骤名称
        /// </summary>
        public static Dictionary<string, string> execstepName = new Dictionary<string, string>()
        {
             { "Shipping", "发货" }
        };
        #endregion
        #region 条件表达式序列化
        /// <summary>
        /// 表达式名称
        /// </summary>
        public static Dictionary<string, string> operatorDic = new Dictionary<string, string>()
        {
            {"⊂",R("包含")},
            {"⊄",R("不包含")},
            {"==",R("等于")},
            {"<>",R("不等于")},
            {"≥",R("大于等于")},
            {"≤",R("小于等于")},
            {"IN",R("其中之一")},
            {"NOTIN",R("非其中之一")},
            {"sdiff",R("几天前")},
            {"ediff",R("几天后")}
        };
        #endregion
    }
}
