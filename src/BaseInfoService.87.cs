/*
 * Saves a batch of SKU edit records and returns the items that were rejected or hit problems, each
 * paired with a message. SaveSku takes the items one at a time. For each it checks the owner,
 * zones, return zone, class, pack and lot template against their tables. It then either inserts a
 * new sku with its rule, UDF, barcode, alias and putaway rows, or combines the incoming values
 * with the stored rows and updates them. Every item is committed on its own through one shared
 * unit of work, and the caches of the SKU-related entities are cleared after the loop.
 */
using AutoMapper;
using Quantum.Framework;
using Quantum.FrameWorkCore.APP;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.ControlDTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.HttpEntity;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Tools.WmBasParaCfg;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using static Quantum.FrameWorkCore.WebUI.C;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region 外部方法

        #region 商品档
        /// <summary>
        /// Returns a list whose entries are two-element lists holding the DTO and a message. When
        /// operation is non-empty, an import setting is loaded and only SKUs that already exist can
        /// be saved. When it is null or empty, unknown SKUs are created. A validation failure
        /// records a message and moves to the next item before any row of that item is written. An
        /// exception inside the per-item block is caught and recorded instead of ending the call.
        /// </summary>
        public List<object> SaveSku(string operation, List<object> objectList)
        {
            // The repositories and the unit of work are resolved once from the same container and
            // reused for every item in the batch.
            var container = UnityTool.GetUnityContainer();
            var skuCrud = container.Resolve<CrudRepository<sku>>();
            var skuRuleCrud = container.Resolve<CrudRepository<sku_rule>>();
            var skuUdfCrud = container.Resolve<CrudRepository<sku_udf>>();
            var skuBarCodeCrud = container.Resolve<CrudRepository<sku_barcode>>();
            var skuBarCodeListCrud = container.Resolve<CrudRepository<sku_barcode_list>>();
            var skuAliasCrud = container.Resolve<CrudRepository<sku_alias>>();
            var skuClassCrud = container.Resolve<CrudRepository<sku_class>>();
            var skuPackCrud = container.Resolve<CrudRepository<sku_pack>>();
            var packCrud = container.Resolve<CrudRepository<pack>>();
            var ownerCrud = container.Resolve<CrudRepository<owner>>();
            var skuPutAwayCrud = container.Resolve<CrudRepository<sku_putaway>>();
            var locationCrud = container.Resolve<CrudRepository<location>>();
            var lotTemplateCrud = container.Resolve<CrudRepository<lot_template>>();
            var importSettingCrud = container.Resolve<CrudRepository<import_setting>>();
            var importSettingDetailCrud = container.Resolve<CrudRepository<import_setting_detail>>();
            var zoneCrud = container.Resolve<CrudRepository<zone>>();
            // Shared by all items. Its DataContext receives the AddRange calls for barcode list
            // and putaway rows, ExecuteDeleteSqlCommand runs through it, and it is committed once
            // at the end of each item.
            var unitOfWork = container.Resolve<UnitOfWork<scmwmsContext>>();

            var locationPickrouteService = container.Resolve<ILocationPickRouteService>();

            // Per-call caches of IDs already confirmed to exist, so a batch whose items share an
            // owner, class, pack or lot template looks each valid value up once. IDs that fail the
            // lookup are never added, so they are looked up again for every item that carries
            // them.
            List<string> ownerList = new List<string>();
            List<string> skuClassList = new List<string>();
            List<string> packList = new List<string>();
            List<string> lotTemplateList = new List<string>();

            // Loaded once per call and only when operation is given. It stays null otherwise.
            import_setting importSetting = string.IsNullOrEmpty(operation) ? null : SCM.WMS7.Service.Common.CommonMethod.GetImportSetting(importSettingCrud, importSettingDetailCrud, operation);

            // Collects what the method returns. Each entry is new List<object> { dto, message }.
            // One item can add several entries, for example one per conflicting barcode.
            var unupdatedatalist = new List<object>();
            for (int i = 0; i < objectList.Count; i++)
            {
                // The as-cast yields null for an element that is not a SkuEditDTO. ToConvertValue
                // runs before the try block, so an exception thrown here ends the whole call
                // instead of being recorded for this item.
                SkuEditDTO skudata = ((objectList[i] as SkuEditDTO)).ToConvertValue<SkuEditDTO>();
                try
                {
                    //验证货主ID是否正确
                    if (!ownerList.Contains(skudata.OWNER_ID))
                    {
                        // A missing owner rejects the item before any other check. The message is
                        // the resource text wrapped around the offending owner ID.
                        var ownerModel = ownerCrud.GetByID(skudata.OWNER_ID);
                        if (ownerModel == null)
                        {
                            unupdatedatalist.Add(new List<object> { skudata, $"{R("BaseInfoService_000075") }{skudata.OWNER_ID}{ R("TradePartner_000002")}" });
                            continue;
                        }
                        else
                        {
                            // Only confirmed owners are remembered, so a later item with the same
                            // owner skips the lookup.
                            ownerList.Add(skudata.OWNER_ID);
                        }
                    }
                    List<sku_barcode_list> barcodedataList = new List<sku_barcode_list>();
                    // Fills barcodedataList from the incoming DTO before the insert or update
                    // branch is chosen. The insert path and the new-barcode case of the update
                    // path use this list as is. The existing-barcode case calls
                    // BuildSkuBarcodeList again on the combined DTO.
                    BuildSkuBarcodeList(skudata, barcodedataList);

                    if (!string.IsNullOrWhiteSpace(skudata.ZONE_ID))
                    {
                        //验证ZONE_ID是否正确
                        List<string> zonelist = skudata.ZONE_ID.Split(",").Distinct().ToList();
                        // ZONE_ID is comma-separated and duplicates are dropped before counts are
                        // compared. Example: "Z1,Z2,Z1" becomes two IDs; if only Z1 exists, the
                        // counts are 2 and 1 and the message names Z2. Parts are not trimmed, so a
                        // space after a comma becomes part of the ID and fails the lookup.
                        List<string> zoneNameList = zoneCrud.GetByIDs(m => m.ZONE_ID, zonelist).Select(x => x.ZONE_ID).ToList();
                        if (zonelist.Count != zoneNameList.Count)
                        {
                            string problemZonelist = string.Join(",", zonelist.Except(zoneNameList).ToList());
                            unupdatedatalist.Add(new List<object> { skudata, $"{R("BaseInfoService_000099") }{ problemZonelist }{ R("TradePartner_000002")}" });
                            continue;
                        }
                    }
                    //验证退货收货区是否正确
                    if (!string.IsNullOrWhiteSpace(skudata.RETURN_ZONE) && zoneCrud.GetByID(skudata.RETURN_ZONE) == null)
                    {
                        // The return zone is optional, but when given it must exist as a zone ID.
                        unupdatedatalist.Add(new List<object> { skudata, $"{R("BaseInfoService_000100") }{skudata.RETURN_ZONE}{ R("TradePartner_000002")}" });
                        continue;
                    }
                    // Read again for each item. Only a VALUE of exactly "Y" turns on the check
                    // that drops barcodes already held by another SKU.
                    var skuserial_setting = CacheMethod.GetSysSetting("SYS-10107", container);

                    // The sku key is owner plus SKU ID, so the same SKU_ID under a different owner
                    // is a separate record and can take the insert path.
                    var skumodel = skuCrud.GetByID(skudata.OWNER_ID, skudata.SKU_ID);

                    if (skumodel == null)
                    {
                        if (!string.IsNullOrEmpty(operation))
                        {
                            // With an operation, an unknown SKU is rejected instead of created. So
                            // the insert branch below runs only when operation is empty, and
                            // importSetting is always null there.
                            unupdatedatalist.Add(new List<object> { skudata, string.Format(R("BaseInfoService_000101"), skudata.SKU_ID) });
                            continue;
                        }
                        //验证SKU_CLASS_ID是否正确
                        if (!skuClassList.Contains(skudata.SKU_CLASS_ID) && !string.IsNullOrEmpty(skudata.SKU_CLASS_ID))
                        {
                            // An empty class ID skips this lookup entirely. The pack and lot
                            // template checks below have no such guard and look the value up even
                            // when it is empty.
                            var skuclassModel = skuClassCrud.GetByID(skudata.SKU_CLASS_ID);
                            if (skuclassModel == null)
                            {
                                unupdatedatalist.Add(new List<object> { skudata, $"{R("BaseInfoService_000076") }{skudata.SKU_CLASS_ID}{ R("TradePartner_000002")}" });
                                continue;
                            }
                            else
                            {
                                skuClassList.Add(skudata.SKU_CLASS_ID);
                            }
                        }
                        //验证包装方式是否正确
                        if (!packList.Contains(skudata.PACK_ID))
                        {
                            // Each check adds a valid ID to its cache list, so later items with
                            // the same value do not query again.
                            var packModel = packCrud.GetByID(skudata.PACK_ID);
                            if (packModel == null)
                            {
                                unupdatedatalist.Add(new List<object> { skudata, $"{ R("BaseInfoService_000102")}{skudata.PACK_ID}{ R("TradePartner_000002")}" });
                                continue;
                            }
                            else
                            {
                                packList.Add(skudata.PACK_ID);
                            }
                        }
                        //验证批次模板是否正确
                        if (!lotTemplateList.Contains(skudata.LOT_TEMPLATE_ID))
                        {
                            var lotTemplateModel = lotTemplateCrud.GetByID(skudata.LOT_TEMPLATE_ID);
                            if (lotTemplateModel == null)
                            {
                                unupdatedatalist.Add(new List<object> { skudata, $"{R("BaseInfoService_000103") }{skudata.LOT_TEMPLATE_ID}{ R("TradePartner_000002")}" });
                                continue;
                            }
                            else
                            {
                                lotTemplateList.Add(skudata.LOT_TEMPLATE_ID);
                            }
                        }

                        // All validations have passed by this point. CheckUpdateData receives a
                        // null import setting on this branch, for the reason given above.
                        SCM.WMS7.Service.Common.CommonMethod.CheckUpdateData("INSERT", importSetting);
                        skumodel = new sku();
                        // New rows follow one pattern: map the DTO onto a fresh entity, call
                        // AutoFillModelData, run ConvertNULL, then insert. The sku row is written
                        // first, and the rule row below is always inserted.
                        WmsAutoMapper.Mapper.Map(skudata, skumodel);
                        AutoFillModelData(skumodel);
                        SCM.WMS7.Service.Common.CommonMethod.ConvertNULL(skumodel, true);
                        skuCrud.Insert(skumodel);

                        //方案档至少会有一条记录，否则无法加载起摊规则
                        var skuRuleModel = new sku_rule();
                        WmsAutoMapper.Mapper.Map(skudata, skuRuleModel);
                        AutoFillModelData(skuRuleModel);
                        SCM.WMS7.Service.Common.CommonMethod.ConvertNULL(skuRuleModel, true);
                        skuRuleCrud.Insert(skuRuleModel);

                        var skuUdfModel = new sku_udf();
                        WmsAutoMapper.Mapper.Map(skudata, skuUdfModel);
                        // The UDF row is inserted only when DTOValueIsNull, called with the SKU_ID
                        // column, returns false. The barcode and alias rows below use the same
                        // test, unlike the rule row.
                        if (!SCM.WMS7.Service.Common.CommonMethod.DTOValueIsNull(skuUdfModel, "SKU_ID"))
                        {
                            AutoFillModelData(skuUdfModel);
                            SCM.WMS7.Service.Common.CommonMethod.ConvertNULL(skuUdfModel, true);
                            skuUdfCrud.Insert(skuUdfModel);
                        }

                        var skuBarCodeModel = new sku_barcode();
                        WmsAutoMapper.Mapper.Map(skudata, skuBarCodeModel);
                        if (!SCM.WMS7.Service.Common.CommonMethod.DTOValueIsNull(skuBarCodeModel, "SKU_ID"))
                        {
                            AutoFillModelData(skuBarCodeModel);
                            SCM.WMS7.Service.Common.CommonMethod.ConvertNULL(skuBarCodeModel, true);
                            // Before the new barcodes are staged, rows in SKU_BARCODE_LIST for
                            // this owner and SKU with IS_SKU_BARCODE = "Y" are deleted by a direct
                            // SQL command. This rebuilds the list instead of appending to it.
                            SCM.WMS7.Service.Common.CommonMethod.ExecuteDeleteSqlCommand(unitOfWork, "SKU_BARCODE_LIST", new List<string> { "OWNER_ID", "SKU_ID", "IS_SKU_BARCODE" }, new List<string> { skuBarCodeModel.OWNER_ID, skuBarCodeModel.SKU_ID, "Y" });
                            if (barcodedataList.Count > 0)
                            {
                                if (skuserial_setting != null && !string.IsNullOrEmpty(skuserial_setting.VALUE) && skuserial_setting.VALUE == "Y")
                                {
                                    var codeList = barcodedataList.Select(x => x.BARCODE).ToList();
                                    // Finds stored barcode list rows whose BARCODE is among the
                                    // incoming codes but whose SKU_ID differs. The filter compares
                                    // SKU_ID only, so a row for the same SKU_ID under another
                                    // owner is not treated as a conflict.
                                    var barcodedatalist = skuBarCodeListCrud.GetByQuery(n => codeList.Contains(n.BARCODE) && (n.SKU_ID != skudata.SKU_ID), true);
                                    if (barcodedatalist != null && barcodedatalist.Count > 0)
                                    {
                                        List<sku_barcode_list> NotUpdateDatalist = new List<sku_barcode_list>();
                                        // Walks the list from the end and collects conflicts for
                                        // removal afterwards. Each conflicting barcode adds its
                                        // own message, but the item is not skipped, so the SKU is
                                        // still saved. The DTO can therefore appear in the result
                                        // for an item that was committed. Example: incoming A, B
                                        // and C, with B held by another SKU, give one message for
                                        // B, and only A and C are added.
                                        for (int j = barcodedataList.Count - 1; j > -1; j--)
                                        {
                                            if (barcodedatalist.FirstOrDefault(q => q.BARCODE == barcodedataList[j].BARCODE) != null)
                                            {
                                                NotUpdateDatalist.Add(barcodedataList[j]);
                                                unupdatedatalist.Add(new List<object> { skudata, $"{R("BaseInfoService_000080") }{ barcodedataList[j].BARCODE}{ R("BaseInfoService_000081")}" });
                                            }
                                        }
                                        // For each rejected barcode, the first sku_barcode
                                        // property whose name contains B_UDF and whose value
                                        // equals that barcode is set to an empty string. The break
                                        // stops after one property per barcode, so the header row
                                        // stops carrying the code that was refused.
                                        PropertyInfo[] skubarcodemodelpropertyinfoList = skuBarCodeModel.GetType().GetProperties();
                                        foreach (sku_barcode_list item in NotUpdateDatalist)
                                        {
                                            barcodedataList.Remove(item);
                                            foreach (PropertyInfo skubarcodemodelpropertyinfo in skubarcodemodelpropertyinfoList)
                                            {
                                                if (skubarcodemodelpropertyinfo.Name.Contains("B_UDF"))
                                                {
                                                    object skubarob = skubarcodemodelpropertyinfo.GetValue(skuBarCodeModel, null);
                                                    if (skubarob != null && item.BARCODE == skubarob.ToString())
                                                    {
                                                        skubarcodemodelpropertyinfo.SetValue(skuBarCodeModel, "");
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                // The remaining list rows are filled and staged on the DataContext
                                // in one AddRange, for the commit at the end of the item.
                                barcodedataList.ForEach(f => AutoFillModelData(f));
                                unitOfWork.DataContext.sku_barcode_list.AddRange(barcodedataList);
                            }
                            // The header row is inserted after its list is staged. When
                            // DTOValueIsNull returns true, the delete, the list and the header are
                            // all skipped.
                            skuBarCodeCrud.Insert(skuBarCodeModel);
                        }

                        // Alias rows use the same DTOValueIsNull test, so an alias row is created
                        // only when the DTO carries alias data.
                        var skuAliasModel = new sku_alias();
                        WmsAutoMapper.Mapper.Map(skudata, skuAliasModel);
                        if (!SCM.WMS7.Service.Common.CommonMethod.DTOValueIsNull(skuAliasModel, "SKU_ID"))
                        {
                            AutoFillModelData(skuAliasModel);
                            SCM.WMS7.Service.Common.CommonMethod.ConvertNULL(skuAliasModel, true);
                            skuAliasCrud.Insert(skuAliasModel);
                        }

                        // A single putaway location is added only if no row exists for the owner,
                        // SKU and location triple. The insert goes through the repository rather
                        // than the staged DataContext list.
                        if (!string.IsNullOrEmpty(skudata.PUTAWAY_LOC) && skuPutAwayCrud.GetByID(skudata.OWNER_ID, skudata.SKU_ID, skudata.PUTAWAY_LOC) == null)
                        {
                            var putawayModel = new sku_putaway();
                            putawayModel.WH_ID = skudata.WH_ID;
                            putawayModel.OWNER_ID = skudata.OWNER_ID;
                            putawayModel.SKU_ID = skudata.SKU_ID;
                            putawayModel.LOC = skudata.PUTAWAY_LOC;
                            AutoFillModelData(putawayModel);
                            skuPutAwayCrud.Insert(putawayModel);
                        }
                        //库格群组赋值为全部对应库位
                        if (!string.IsNullOrEmpty(skudata.LOC_GROUP))
                        {
                            // Every location in the group gets a putaway row for this SKU unless
                            // one already exists. The new rows are collected and staged together.
                            // A group with no locations adds nothing and is not reported as an
                            // error.
                            var locationList = locationCrud.GetByQuery(q => q.LOC_GROUP == skudata.LOC_GROUP).ToList();
                            if (locationList.Count > 0)
                            {
                                //验证重复数据一起插入
                                List<sku_putaway> skuPutAwayModelList = new List<sku_putaway>();
                                foreach (var item in locationList)
                                {
                                    if (skuPutAwayCrud.GetByID(skudata.OWNER_ID, skudata.SKU_ID, item.LOC) == null)
                                    {
                                        var putawayModel = new sku_putaway();
                                        putawayModel.WH_ID = skudata.WH_ID;
                                        putawayModel.OWNER_ID = skudata.OWNER_ID;
                                        putawayModel.SKU_ID = skudata.SKU_ID;
                                        putawayModel.LOC = item.LOC;
                                        AutoFillModelData(putawayModel);
                                        skuPutAwayModelList.Add(putawayModel);
                                    }
                                }
                                unitOfWork.DataContext.sku_putaway.AddRange(skuPutAwayModelList);
                            }
                        }
                    }
                    else
                    {
                        // Update path. MapData combines the stored sku row with the DTO and
                        // returns the DTO used from here on. With an import setting,
                        // CheckUpdateData also compares it with a DTO mapped from the stored row.
                        // The validations below run on this combined DTO, so they also check
                        // values that came from the database.
                        skudata = SCM.WMS7.Service.Common.CommonMethod.MapData(skumodel, skudata) as SkuEditDTO;
                        if (importSetting != null)
                        {
                            skudata = SCM.WMS7.Service.Common.CommonMethod.CheckUpdateData("UPDATE", importSetting, skudata, WmsAutoMapper.Mapper.Map(skumodel, new SkuEditDTO())) as SkuEditDTO;
                        }
                        //验证SKU_CLASS_ID是否正确
                        if (!skuClassList.Contains(skudata.SKU_CLASS_ID) && !string.IsNullOrEmpty(skudata.SKU_CLASS_ID))
                        {
                            // Same class, pack and lot template checks as the insert path. A
                            // failure skips the item before the sku row is updated.
                            var skuclassModel = skuClassCrud.GetByID(skudata.SKU_CLASS_ID);
                            if (skuclassModel == null)
                            {
                                unupdatedatalist.Add(new List<object> { skudata, $"{R("BaseInfoService_000076") }{skudata.SKU_CLASS_ID}{ R("TradePartner_000002")}" });
                                continue;
                            }
                            else
                            {
                                skuClassList.Add(skudata.SKU_CLASS_ID);
                            }
                        }
                        //验证包装方式是否正确
                        if (!packList.Contains(skudata.PACK_ID))
                        {
                            var packModel = packCrud.GetByID(skudata.PACK_ID);
                            if (packModel == null)
                            {
                                unupdatedatalist.Add(new List<object> { skudata, $"{ R("BaseInfoService_000102")}{skudata.PACK_ID}{ R("TradePartner_000002")}" });
                                continue;
                            }
                            else
                            {
                                packList.Add(skudata.PACK_ID);
                            }
                        }
                        //验证批次模板是否正确
                        if (!lotTemplateList.Contains(skudata.LOT_TEMPLATE_ID))
                        {
                            var lotTemplateModel = lotTemplateCrud.GetByID(skudata.LOT_TEMPLATE_ID);
                            if (lotTemplateModel == null)
                            {
                                unupdatedatalist.Add(new List<object> { skudata, $"{R("BaseInfoService_000103") }{skudata.LOT_TEMPLATE_ID}{ R("TradePartner_000002")}" });
                                continue;
                            }
                            else
                            {
                                lotTemplateList.Add(skudata.LOT_TEMPLATE_ID);
                            }
                        }

                        // Maps the combined values back onto the stored entity, fills it, converts
                        // nulls and updates it. Later steps fall back to this row for barcode
                        // names.
                        WmsAutoMapper.Mapper.Map(skudata, skumodel);
                        AutoFillModelData(skumodel);
                        SCM.WMS7.Service.Common.CommonMethod.ConvertNULL(skumodel, true);
                        skuCrud.Update(skumodel);

                        // A SKU that has no rule row gets one now, with the same putaway handling
                        // as a new SKU. An existing rule row is compared with the DTO first and
                        // updated afterwards.
                        var sku_rulemodel = skuRuleCrud.GetByID(skudata.OWNER_ID, skudata.SKU_ID);
                        if (sku_rulemodel == null)
                        {
                            //方案档至少会有一条记录，否则无法加载起摊规则
                            sku_rulemodel = new sku_rule();
                            WmsAutoMapper.Mapper.Map(skudata, sku_rulemodel);
                            AutoFillModelData(sku_rulemodel);
                            SCM.WMS7.Service.Common.CommonMethod.ConvertNULL(sku_rulemodel, true);
                            skuRuleCrud.Insert(sku_rulemodel);

                            // Same single-location and location-group putaway inserts as the
                            // insert path, because without a rule row there is no previous group
                            // or location to compare against.
                            if (!string.IsNullOrEmpty(skudata.PUTAWAY_LOC) && skuPutAwayCrud.GetByID(skudata.OWNER_ID, skudata.SKU_ID, skudata.PUTAWAY_LOC) == null)
                            {
                                var putawayModel = new sku_putaway();
                                putawayModel.WH_ID = skudata.WH_ID;
                                putawayModel.OWNER_ID = skudata.OWNER_ID;
                                putawayModel.SKU_ID = skudata.SKU_ID;
                                putawayModel.LOC = skudata.PUTAWAY_LOC;
                                AutoFillModelData(putawayModel);
                                skuPutAwayCrud.Insert(putawayModel);
                            }
                            //库格群组赋值为全部对应库位
                            if (!string.IsNullOrEmpty(skudata.LOC_GROUP))
                            {
                                var locationList = locationCrud.GetByQuery(q => q.LOC_GROUP == skudata.LOC_GROUP).ToList();
                                if (locationList.Count > 0)
                                {
                                    //验证重复数据一起插入
                                    List<sku_putaway> skuPutAwayModelList = new List<sku_putaway>();
                                    foreach (var item in locationList)
                                    {
                                        if (skuPutAwayCrud.GetByID(skudata.OWNER_ID, skudata.SKU_ID, item.LOC) == null)
                                        {
                                            var putawayModel = new sku_putaway();
                                            putawayModel.WH_ID = skudata.WH_ID;
                                            putawayModel.OWNER_ID = skudata.OWNER_ID;
                                            putawayModel.SKU_ID = skudata.SKU_ID;
                                            putawayModel.LOC = item.LOC;
                                            AutoFillModelData(putawayModel);
                                            skuPutAwayModelList.Add(putawayModel);
                                        }
                                    }
                                    unitOfWork.DataContext.sku_putaway.AddRange(skuPutAwayModelList);
                                }
                            }
                        }
                        else
                        {
                            //如果库位群组有变化
                            if (!string.IsNullOrEmpty(skudata.LOC_GROUP) && skudata.LOC_GROUP != sku_rulemodel.LOC_GROUP)
                            {
                                // These comparisons read the stored rule before it is remapped
                                // further down; moving them after that remap would compare the DTO
                                // with itself and never detect a change. When the group changes,
                                // rows for this SKU at the new group's locations are deleted and
                                // re-added. Rows at the old group's locations are left untouched.
                                var locationList = locationCrud.GetByQuery(q => q.LOC_GROUP == skudata.LOC_GROUP).ToList();
                                if (locationList.Count > 0)
                                {
                                    var locs = locationList.Select(s => s.LOC).ToList();
                                    // Deleting first and re-adding every location leaves exactly
                                    // one row per location of the new group, whether or not some
                                    // rows already existed.
                                    skuPutAwayCrud.Delete(d => d.OWNER_ID == sku_rulemodel.OWNER_ID && d.SKU_ID == sku_rulemodel.SKU_ID && locs.Contains(d.LOC));
                                    List<sku_putaway> skuPutAwayModelList = new List<sku_putaway>();
                                    foreach (var item in locationList)
                                    {
                                        var putawayModel = new sku_putaway();
                                        putawayModel.WH_ID = skudata.WH_ID;
                                        putawayModel.OWNER_ID = skudata.OWNER_ID;
                                        putawayModel.SKU_ID = skudata.SKU_ID;
                                        putawayModel.LOC = item.LOC;
                                        AutoFillModelData(putawayModel);
                                        skuPutAwayModelList.Add(putawayModel);
                                    }
                                    unitOfWork.DataContext.sku_putaway.AddRange(skuPutAwayModelList);
                                }
                            }
                            //如果上架库位有变化
                            if (!string.IsNullOrEmpty(skudata.PUTAWAY_LOC) && skudata.PUTAWAY_LOC != sku_rulemodel.PUTAWAY_LOC)
                            {
                                // Only the row at the new location is replaced. A row at the
                                // previous PUTAWAY_LOC is not removed here.
                                skuPutAwayCrud.Delete(d => d.OWNER_ID == skudata.OWNER_ID && d.SKU_ID == skudata.SKU_ID && d.LOC == skudata.PUTAWAY_LOC);
                                var putawayModel = new sku_putaway();
                                putawayModel.WH_ID = skudata.WH_ID;
                                putawayModel.OWNER_ID = skudata.OWNER_ID;
                                putawayModel.SKU_ID = skudata.SKU_ID;
                                putawayModel.LOC = skudata.PUTAWAY_LOC;
                                AutoFillModelData(putawayModel);
                                List<sku_putaway> skuPutAwayModelList = new List<sku_putaway>();
                                skuPutAwayModelList.Add(putawayModel);
                                unitOfWork.DataContext.sku_putaway.AddRange(skuPutAwayModelList);
                            }

                            // The rule, UDF, barcode and alias rows each repeat one pattern:
                            // combine the stored row into the DTO, apply the import-setting check
                            // if there is one, map back, fill, convert nulls and update. Because
                            // skudata is reassigned at each step, later rows see values already
                            // combined from earlier ones.
                            skudata = SCM.WMS7.Service.Common.CommonMethod.MapData(sku_rulemodel, skudata) as SkuEditDTO;
                            if (importSetting != null)
                            {
                                skudata = SCM.WMS7.Service.Common.CommonMethod.CheckUpdateData("UPDATE", importSetting, skudata, WmsAutoMapper.Mapper.Map(sku_rulemodel, new SkuEditDTO())) as SkuEditDTO;
                            }

                            WmsAutoMapper.Mapper.Map(skudata, sku_rulemodel);
                            AutoFillModelData(sku_rulemodel);
                            SCM.WMS7.Service.Common.CommonMethod.ConvertNULL(sku_rulemodel, true);
                            skuRuleCrud.Update(sku_rulemodel);
                        }

                        // A missing UDF row is created only if the DTO carries UDF data by the
                        // DTOValueIsNull test. Otherwise no row is written for it.
                        var skuUdfModel = skuUdfCrud.GetByID(skudata.OWNER_ID, skudata.SKU_ID);
                        if (skuUdfModel == null)
                        {
                            skuUdfModel = new sku_udf();
                            WmsAutoMapper.Mapper.Map(skudata, skuUdfModel);

                            if (!SCM.WMS7.Service.Common.CommonMethod.DTOValueIsNull(skuUdfModel, "SKU_ID"))
                            {
                                AutoFillModelData(skuUdfModel);
                                SCM.WMS7.Service.Common.CommonMethod.ConvertNULL(skuUdfModel, true);
                                skuUdfCrud.Insert(skuUdfModel);
                            }
                        }
                        else
                        {
                            skudata = SCM.WMS7.Service.Common.CommonMethod.MapData(skuUdfModel, skudata) as SkuEditDTO;
                            if (importSetting != null)
                            {
                                skudata = SCM.WMS7.Service.Common.CommonMethod.CheckUpdateData("UPDATE", importSetting, skudata, WmsAutoMapper.Mapper.Map(skuUdfModel, new SkuEditDTO())) as SkuEditDTO;
                            }
                            WmsAutoMapper.Mapper.Map(skudata, skuUdfModel);
                            AutoFillModelData(skuUdfModel);
                            SCM.WMS7.Service.Common.CommonMethod.ConvertNULL(skuUdfModel, true);
                            skuUdfCrud.Update(skuUdfModel);
                        }

                        // An existing SKU without a barcode header takes the same delete, conflict
                        // check and staging as the insert path.
                        var skubarcodemodel = skuBarCodeCrud.GetByID(skudata.OWNER_ID, skudata.SKU_ID);
                        if (skubarcodemodel == null)
                        {
                            skubarcodemodel = new sku_barcode();
                            WmsAutoMapper.Mapper.Map(skudata, skubarcodemodel);

                            if (!SCM.WMS7.Service.Common.CommonMethod.DTOValueIsNull(skubarcodemodel, "SKU_ID"))
                            {
                                AutoFillModelData(skubarcodemodel);
                                SCM.WMS7.Service.Common.CommonMethod.ConvertNULL(skubarcodemodel, true);
                                SCM.WMS7.Service.Common.CommonMethod.ExecuteDeleteSqlCommand(unitOfWork, "SKU_BARCODE_LIST", new List<string> { "OWNER_ID", "SKU_ID", "IS_SKU_BARCODE" }, new List<string> { skubarcodemodel.OWNER_ID, skubarcodemodel.SKU_ID, "Y" });
                                if (barcodedataList.Count > 0)
                                {
                                    if (skuserial_setting != null && !string.IsNullOrEmpty(skuserial_setting.VALUE) && skuserial_setting.VALUE == "Y")
                                    {

                                        var codeList = barcodedataList.Select(x => x.BARCODE).ToList();
                                        var barcodedatalist = skuBarCodeListCrud.GetByQuery(n => codeList.Contains(n.BARCODE) && (n.SKU_ID != skudata.SKU_ID), true);
                                        if (barcodedatalist != null && barcodedatalist.Count > 0)
                                        {
                                            List<sku_barcode_list> NotUpdateDatalist = new List<sku_barcode_list>();
                                            for (int j = barcodedataList.Count - 1; j > -1; j--)
                                            {
                                                if (barcodedatalist.FirstOrDefault(q => q.BARCODE == barcodedataList[j].BARCODE) != null)
                                                {
                                                    NotUpdateDatalist.Add(barcodedataList[j]);
                                                    unupdatedatalist.Add(new List<object> { skudata, $"{R("BaseInfoService_000080") }{ barcodedataList[j].BARCODE}{ R("BaseInfoService_000081")}" });
                                                }
                                            }
                                            PropertyInfo[] skubarcodemodelpropertyinfoList = skubarcodemodel.GetType().GetProperties();
                                            foreach (sku_barcode_list item in NotUpdateDatalist)
                                            {
                                                barcodedataList.Remove(item);
                                                foreach (PropertyInfo skubarcodemodelpropertyinfo in skubarcodemodelpropertyinfoList)
                                                {
                                                    if (skubarcodemodelpropertyinfo.Name.Contains("B_UDF"))
                                                    {
                                                        object skubarob = skubarcodemodelpropertyinfo.GetValue(skubarcodemodel, null);
                                                        if (skubarob != null && item.BARCODE == skubarob.ToString())
                                                        {
                                                            skubarcodemodelpropertyinfo.SetValue(skubarcodemodel, "");
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    // In this case the list rows always take SKU_NAME and
                                    // SKU_NAME2 from the combined DTO. The existing-header case
                                    // below keeps names already set on a row.
                                    barcodedataList.ForEach(f => { f.SKU_NAME = skudata.SKU_NAME; f.SKU_NAME2 = skudata.SKU_NAME2; AutoFillModelData(f); });
                                    unitOfWork.DataContext.sku_barcode_list.AddRange(barcodedataList);
                                }
                                skuBarCodeCrud.Insert(skubarcodemodel);
                            }
                        }
                        else
                        {
                            // The stored barcode header is combined into the DTO before the list
                            // is rebuilt, so codes held on the existing header are part of the new
                            // list.
                            skudata = SCM.WMS7.Service.Common.CommonMethod.MapData(skubarcodemodel, skudata) as SkuEditDTO;
                            if (importSetting != null)
                            {
                                skudata = SCM.WMS7.Service.Common.CommonMethod.CheckUpdateData("UPDATE", importSetting, skudata, WmsAutoMapper.Mapper.Map(skubarcodemodel, new SkuEditDTO())) as SkuEditDTO;
                            }
                            WmsAutoMapper.Mapper.Map(skudata, skubarcodemodel);
                            AutoFillModelData(skubarcodemodel);
                            SCM.WMS7.Service.Common.CommonMethod.ConvertNULL(skubarcodemodel, true);

                            // Builds the list again from the combined DTO, adding to the same
                            // barcodedataList filled at the start of the item. The same delete,
                            // conflict check and staging then run as for a new header.
                            BuildSkuBarcodeList(skudata, barcodedataList);

                            SCM.WMS7.Service.Common.CommonMethod.ExecuteDeleteSqlCommand(unitOfWork, "SKU_BARCODE_LIST", new List<string> { "OWNER_ID", "SKU_ID", "IS_SKU_BARCODE" }, new List<string> { skubarcodemodel.OWNER_ID, skubarcodemodel.SKU_ID, "Y" });
                            if (barcodedataList.Count > 0)
                            {
                                if (skuserial_setting != null && !string.IsNullOrEmpty(skuserial_setting.VALUE) && skuserial_setting.VALUE == "Y")
                                {
                                    var codeList = barcodedataList.Select(x => x.BARCODE).ToList();
                                    var barcodedatalist = skuBarCodeListCrud.GetByQuery(n => codeList.Contains(n.BARCODE) && (n.SKU_ID != skudata.SKU_ID), true);
                                    if (barcodedatalist != null && barcodedatalist.Count > 0)
                                    {
                                        List<sku_barcode_list> NotUpdateDatalist = new List<sku_barcode_list>();
                                        for (int j = barcodedataList.Count - 1; j > -1; j--)
                                        {
                                            if (barcodedatalist.FirstOrDefault(q => q.BARCODE == barcodedataList[j].BARCODE) != null)
                                            {
                                                NotUpdateDatalist.Add(barcodedataList[j]);
                                                unupdatedatalist.Add(new List<object> { skudata, $"{R("BaseInfoService_000080") }{ barcodedataList[j].BARCODE}{ R("BaseInfoService_000081")}" });
                                            }
                                        }
                                        PropertyInfo[] skubarcodemodelpropertyinfoList = skubarcodemodel.GetType().GetProperties();
                                        foreach (sku_barcode_list item in NotUpdateDatalist)
                                        {
                                            barcodedataList.Remove(item);
                                            foreach (PropertyInfo skubarcodemodelpropertyinfo in skubarcodemodelpropertyinfoList)
                                            {
                                                if (skubarcodemodelpropertyinfo.Name.Contains("B_UDF"))
                                                {
                                                    object skubarob = skubarcodemodelpropertyinfo.GetValue(skubarcodemodel, null);
                                                    if (skubarob != null && item.BARCODE == skubarob.ToString())
                                                    {
                                                        skubarcodemodelpropertyinfo.SetValue(skubarcodemodel, "");
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                // A row's names fall back to the sku row only when they are empty.
                                // skumodel already holds the combined values written by the update
                                // above.
                                barcodedataList.ForEach(f => { f.SKU_NAME = string.IsNullOrEmpty(f.SKU_NAME) ? skumodel.SKU_NAME : f.SKU_NAME; f.SKU_NAME2 = string.IsNullOrEmpty(f.SKU_NAME2) ? skumodel.SKU_NAME2 : f.SKU_NAME2; AutoFillModelData(f); });
                                unitOfWork.DataContext.sku_barcode_list.AddRange(barcodedataList);
                            }
                            skuBarCodeCrud.Update(skubarcodemodel);
                        }

                        // Alias rows follow the same insert-or-combine rule as UDF rows.
                        var skuAliasModel = skuAliasCrud.GetByID(skudata.OWNER_ID, skudata.SKU_ID);
                        if (skuAliasModel == null)
                        {
                            skuAliasModel = new sku_alias();
                            WmsAutoMapper.Mapper.Map(skudata, skuAliasModel);

                            if (!SCM.WMS7.Service.Common.CommonMethod.DTOValueIsNull(skuAliasModel, "SKU_ID"))
                            {
                                AutoFillModelData(skuAliasModel);
                                SCM.WMS7.Service.Common.CommonMethod.ConvertNULL(skuAliasModel, true);
                                skuAliasCrud.Insert(skuAliasModel);
                            }
                        }
                        else
                        {
                            skudata = SCM.WMS7.Service.Common.CommonMethod.MapData(skuAliasModel, skudata) as SkuEditDTO;
                            if (importSetting != null)
                            {
                                skudata = SCM.WMS7.Service.Common.CommonMethod.CheckUpdateData("UPDATE", importSetting, skudata, WmsAutoMapper.Mapper.Map(skuAliasModel, new SkuEditDTO())) as SkuEditDTO;
                            }
                            WmsAutoMapper.Mapper.Map(skudata, skuAliasModel);
                            AutoFillModelData(skuAliasModel);
                            SCM.WMS7.Service.Common.CommonMethod.ConvertNULL(skuAliasModel, true);
                            skuAliasCrud.Update(skuAliasModel);
                        }
                    }

                    // Runs on both the insert and the update path, after the standard tables. It
                    // saves further UDF data for the sku row through the same DataContext, so it
                    // is part of this item's commit.
                    container.CR<UdfMethod>(_udfmethod).SaveUdfData(skumodel, skudata, container.CR<UnitOfWork<scmwmsContext>>(unitOfWork).DataContext);

                    // Commits once per item, so items processed before a failing one stay saved.
                    // An item that hits a validation continue never reaches this commit.
                    unitOfWork.Commit(true);
                }
                catch (Exception e)
                {
                    // An exception from a lookup, a mapping step, a direct SQL delete or the
                    // commit is recorded with its message, and the loop moves on to the next item.
                    unupdatedatalist.Add(new List<object> { skudata, e.Message });
                }
            }

            // Runs once after the whole batch, whether or not any item was saved. It clears the
            // caches of the six SKU-related entity types.
            SCM.WMS7.Service.Common.CacheMethod.ClearCache<sku>(true);
            SCM.WMS7.Service.Common.CacheMethod.ClearCache<sku_rule>(true);
            SCM.WMS7.Service.Common.CacheMethod.ClearCache<sku_udf>(true);
            SCM.WMS7.Service.Common.CacheMethod.ClearCache<sku_barcode>(true);
            SCM.WMS7.Service.Common.CacheMethod.ClearCache<sku_alias>(true);
            SCM.WMS7.Service.Common.CacheMethod.ClearCache<sku_putaway>(true);
            // Empty only when no item was rejected, hit a barcode conflict or threw.
            return unupdatedatalist;
        }
        #endregion

        #endregion
    }
}
