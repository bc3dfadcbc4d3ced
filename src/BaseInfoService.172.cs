/*
 * Saves serial records pushed for inbound receipts and returns per-serial receipt summaries, and
 * separately lists active system code values. The serial method first links each serial to a
 * receipt and line through its external lot and swaps vendor SKU aliases for internal SKU IDs. It
 * then batch-inserts and commits the rows. Afterwards it builds receipt entries for serials
 * carrying a quantity and location, appending matching lot attributes to the caller's list. The
 * code-list method maps active detail rows to DTOs, swaps in a resource description when one
 * differs, and sorts by sequence number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WCFEx;
using Quantum.FrameWorkCore.WCFEx.ServiceReference;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Model;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.DTO.Other;
using System.ServiceModel;
using SCM.Configration.Service.Interface.Basic;
using SCM.Configration.DTO.Edit;
using System.ComponentModel.DataAnnotations;
using SCM.WMS7.Service.Common;
using SCM.RoleManage.DTO;
using Quantum.FrameWorkCore.UserSession;
using Quantum.Framework.WebApp;
using Autofac;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// CISEN系统序列号推送方法
        /// </summary>
        /// <param name="args"></param>
        /// <param name="lotAttributeDTOs"></param>
        /// <returns></returns>
        public List<Model.Models.receipt> JALVOVIKAddReceiptSerial(List<receipt_serial_detail> args, List<LotAttributeDTO> lotAttributeDTOs)
        {
            try
            {
                // Each repository and the unit of work come from the container; the serial rows
                // are inserted and then committed through this unit of work.
                CrudRepository<SCM.WMS7.Model.Models.receipt_serial_detail> receiptSerialCrud = unity.Resolve<CrudRepository<SCM.WMS7.Model.Models.receipt_serial_detail>>();
                CrudRepository<SCM.WMS7.Model.Models.sku_alias> skuAliasCrud = unity.Resolve<CrudRepository<SCM.WMS7.Model.Models.sku_alias>>();
                CrudRepository<SCM.WMS7.Model.Models.receipt_detail_lot> receiptDetailLotCrud = unity.Resolve<CrudRepository<SCM.WMS7.Model.Models.receipt_detail_lot>>();
                UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> unitOfWork = unity.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
                // Gathering every external lot first lets the lot rows be loaded in one query
                // instead of one per serial; duplicate lots simply repeat in the list.
                List<string> exterlots = args.Select(x => x.EXTERNAL_LOT)?.ToList();
                List<SCM.WMS7.Model.Models.receipt_detail_lot> detail_Lots = receiptDetailLotCrud.GetByQuery(x => exterlots.Contains(x.EXTERNAL_LOT))?.ToList();
                LogEx.LogInfo($"共获取符合外部批次号{detail_Lots?.Count}条数据");
                foreach (var arg in args)
                {
                    //通过外部批次号关联入库单头和行号
                    var receiptDetailLotmodel = detail_Lots.Where(x => x.EXTERNAL_LOT == arg.EXTERNAL_LOT).FirstOrDefault();
                    // With no matching lot row, RECEIPT_ID and RECEIPT_LINE_ID keep whatever the
                    // caller sent; if several rows share the lot, the first one found wins.
                    if (receiptDetailLotmodel != null)
                    {
                        arg.RECEIPT_ID = receiptDetailLotmodel.RECEIPT_ID;
                        arg.RECEIPT_LINE_ID = receiptDetailLotmodel.LINE_ID;
                        LogEx.LogInfo($"正在赋值入库单号{receiptDetailLotmodel.RECEIPT_ID},行号{receiptDetailLotmodel.LINE_ID}的数据");
                    }
                    // Every numbered case overwrites this instance with its query result, which
                    // may be null; only the default branch leaves it as created.
                    SCM.WMS7.Model.Models.sku_alias skuAlias = new Model.Models.sku_alias();
                    // UDF2 chooses which vendor alias column the incoming SKU_ID is matched
                    // against. For example, "3" finds a row whose VENDOR_ALIAS3 equals SKU_ID and
                    // replaces SKU_ID with that row's internal SKU_ID. Any other value, including
                    // null, or an alias with no match, leaves SKU_ID as sent.
                    switch (arg.RECEIPT_SERIAL_UDF2)
                    {
                        case "1":
                            skuAlias = skuAliasCrud.GetByQuery(x => x.VENDOR_ALIAS1 == arg.SKU_ID)?.FirstOrDefault();
                            if (skuAlias != null)
                            {
                                arg.SKU_ID = skuAlias.SKU_ID;
                            }
                            break;
                        case "2":
                            skuAlias = skuAliasCrud.GetByQuery(x => x.VENDOR_ALIAS2 == arg.SKU_ID)?.FirstOrDefault();
                            if (skuAlias != null)
                            {
                                arg.SKU_ID = skuAlias.SKU_ID;
                            }
                            break;
                        case "3":
                            skuAlias = skuAliasCrud.GetByQuery(x => x.VENDOR_ALIAS3 == arg.SKU_ID)?.FirstOrDefault();
                            if (skuAlias != null)
                            {
                                arg.SKU_ID = skuAlias.SKU_ID;
                            }
                            break;
                        case "4":
                            skuAlias = skuAliasCrud.GetByQuery(x => x.VENDOR_ALIAS4 == arg.SKU_ID)?.FirstOrDefault();
                            if (skuAlias != null)
                            {
                                arg.SKU_ID = skuAlias.SKU_ID;
                            }
                            break;
                        case "5":
                            skuAlias = skuAliasCrud.GetByQuery(x => x.VENDOR_ALIAS5 == arg.SKU_ID)?.FirstOrDefault();
                            if (skuAlias != null)
                            {
                                arg.SKU_ID = skuAlias.SKU_ID;
                            }
                            break;
                        default:
                            break;
                    }
                    // The selector is cleared after use, so it is not stored in UDF2 of the saved
                    // serial row.
                    arg.RECEIPT_SERIAL_UDF2 = null;
                }
                // The mapped list becomes an array because BatchInsert takes the rows in that
                // form.
                var models = WmsAutoMapper.Mapper.Map<List<SCM.WMS7.Model.Models.receipt_serial_detail>, List<SCM.WMS7.Model.Models.receipt_serial_detail>>(args).ToArray();
                receiptSerialCrud.BatchInsert(models);
                // Rows are committed before the receipt entries are built, so a later failure
                // still leaves the serials saved while the caller gets the exception.
                unitOfWork.Commit();
                LogEx.LogInfo("入库序列号表信息保存成功");
                var receiptCrud = unity.Resolve<CrudRepository<SCM.WMS7.Model.Models.receipt>>();
                List<SCM.WMS7.Model.Models.receipt> receiptsmodel = new List<Model.Models.receipt>();
                //将入库数量计算通过赋值获取
                foreach (var item in args)
                {
                    // Only serials with both a quantity in UDF3 and a LOC yield a receipt entry;
                    // the rest are stored but not returned.
                    if(!string.IsNullOrEmpty(item.RECEIPT_SERIAL_UDF3)&&!string.IsNullOrEmpty(item.LOC))
                    {
                        LotAttributeDTO lotAttribute = new LotAttributeDTO();
                        // The lot row is queried again per serial here rather than taken from
                        // detail_Lots.
                        var receipt_detail_lotmodel = receiptDetailLotCrud.GetByQuery(x => x.EXTERNAL_LOT == item.EXTERNAL_LOT)?.FirstOrDefault();
                        //将模型映射
                        WmsAutoMapper.Mapper.Map(receipt_detail_lotmodel, lotAttribute);
                        // If no lot row exists for the external lot, receipt_detail_lotmodel is
                        // null and the serial is left out of the result like one whose receipt is not found.
                        var receiptModel = receipt_detail_lotmodel == null ? null : receiptCrud.GetByQuery(x => x.RECEIPT_ID == receipt_detail_lotmodel.RECEIPT_ID)?.FirstOrDefault();
                        if (receiptModel != null)
                        {
                            //将对应的栈板号，坐标，货主code，外部批次号
                            var receiptmodel = new SCM.WMS7.Model.Models.receipt();
                            // Several receipt fields carry serial data: RMA holds the LPN,
                            // DOMAIN_NAME the location, SKU_OWNER_ID the SKU and
                            // EXTERNAL_RECEIPT_ID2 the external lot, so two serials of one receipt
                            // give two entries.
                            receiptmodel.RECEIPT_ID = receiptModel.RECEIPT_ID;
                            receiptmodel.RMA = item.LPN_ID;
                            receiptmodel.DOMAIN_NAME = item.LOC;
                            receiptmodel.SKU_OWNER_ID = item.SKU_ID;
                            receiptmodel.EXTERNAL_RECEIPT_ID2 = item.EXTERNAL_LOT;
                            // UDF3 is parsed with Convert.ToDecimal, so "12" gives 12 while
                            // non-numeric text throws and aborts the rest of the loop.
                            receiptmodel.TOTAL_EXPECTED_QTY = Convert.ToDecimal(item.RECEIPT_SERIAL_UDF3);
                                receiptsmodel.Add( receiptmodel);                               
                            // The lot attribute is appended only together with a receipt entry,
                            // giving one attribute per returned receipt in the same order, after
                            // anything already in the caller's list.
                            lotAttributeDTOs.Add(lotAttribute);
                        }
                        else
                        {
                            LogEx.LogInfo($"为查询到符合外部批号为{item.EXTERNAL_LOT}的数据");
                        }
                    }
                    
                }
                LogEx.LogInfo($"共获取{receiptsmodel.Count}条数据");                    
                return WmsAutoMapper.Mapper.Map<List<SCM.WMS7.Model.Models.receipt>, List<Model.Models.receipt>>(receiptsmodel);
            }
            catch (Exception ep)
            {
                throw ep;
            }
        }

        /// <summary>
        /// 获取系统代码的所有代码值信息（系统代码的默认值、下拉框数据等）
        /// </summary>
        /// <param name="systemcodetype">系统代码值类型</param>
        /// <returns></returns>
        public List<SysCodeDetailQueryDTO> GetSysCoceList(string systemcodetype, WHConfigQueryDTO wh)
        {
            // Only detail rows of the requested code type marked IS_ACTIVE "Y" are loaded.
            var models = UnityTool.GetUnityContainer(ref wh).CR(_sysCodeDetailCrud).GetByQuery(q => q.SYS_CODE_TYPE == systemcodetype && q.IS_ACTIVE == "Y").ToList();
            List<SysCodeDetailQueryDTO> ls = new List<SysCodeDetailQueryDTO>();

            foreach (SCM.WMS7.Model.Models.sys_code_detail md in models)
            {
                SysCodeDetailQueryDTO o = WmsAutoMapper.Mapper.Map<SCM.WMS7.Model.Models.sys_code_detail, SysCodeDetailQueryDTO>(md);
                // The converted object is reassigned, so later steps work on the value returned by
                // ToConvertValue.
                o = o.ToConvertValue();
                // The mapped description is replaced only when a resource key exists and C.R gives
                // a value different from the key itself.
                if (!string.IsNullOrEmpty(md.RESOURCE_KEY) && md.RESOURCE_KEY != C.R(md.RESOURCE_KEY))
                {
                    o.SYS_CODE_DESCR_CH = C.R(md.RESOURCE_KEY);
                }

                ls.Add(o);
            }
            // Sorting happens after all mapping; OrderBy is stable, so rows with equal SEQ_NO keep
            // the order the query returned.
            return ls.OrderBy(o => o.SEQ_NO).ToList();
        }
    }
}
