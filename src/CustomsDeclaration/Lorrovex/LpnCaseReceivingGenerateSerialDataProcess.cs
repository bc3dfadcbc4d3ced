using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.UserSession;
using SCM.Configration.DTO.Query;
using SCM.WMS7.Common;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Common;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor.GenerateReceiptDetailHistoryProcess;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

namespace SCM.WMS7.Service.CustomsDeclaration.Lorrovex
{
    public partial class LpnCaseReceivingGenerateSerialDataProcess : DefaultReceivingGenerateDataProcess
    {
        public LpnCaseReceivingGenerateSerialDataProcess(IWmsWorkContext unity, SCM.WMS7.Service.Common.Processor.DetailProcessor.ReceivingProcessor processor, SCM.WMS7.Service.Common.Cache.CacheReceiptRelatedData relatedData) : base(unity, processor, relatedData)
        {
            repo = unity.Resolve<CrudRepositoryBase>();
            cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
        }

        CrudRepositoryBase repo;
        CacheOwnerInfo cacheOwnerInfo;

        string receiptId;
        string lpnId;
        string caseNo;
        string skuId;
        string poId;
        bool isSerial;
        List<ReceiptSerialDetailHistoryEditDTO> serialDataList;
        LotAttributeDTO lot;
        LotAttributeDTO SearchLot;

        string businessType;
        string serialFrom;

        CacheInvSerialData invSerialData;
        vendor lotVendor;
        LpnEditDTO lpnData;

        lpn orgLpnData;

        public void Init(CacheReceiptRelatedData relatedData, string lpnId, string caseNo, string skuId,
            string poId, decimal receivingQty, bool isSerial, List<ReceiptSerialDetailHistoryEditDTO> serialDataList,
            LotAttributeDTO lot, string loc, LotAttributeDTO SearchLot, string businessType = "",
            string serialFrom = "", LpnEditDTO lpnData = null)
        {
            this.relatedData = relatedData;
            receiptId = relatedData.OrderId;
            this.lpnId = lpnId;
            this.caseNo = caseNo;
            this.skuId = skuId;
            this.poId = poId;
            this.receivingQty = receivingQty;
            this.isSerial = isSerial;
            this.serialDataList = serialDataList;
            this.lot = lot;
            this.SearchLot = SearchLot;

            this.businessType = businessType;
            this.serialFrom = serialFrom;
            ProhibitExecced();
            receivingInvInfo = new InvKeyDTO { LOC = loc, LPN_ID = lpnId, CASE_ID = caseNo };

            this.lpnData = lpnData;
        }

        void CheckSerial()
        {
            if (!isSerial || serialDataList == null || !serialDataList.Any())
            {
                return;
            }

            List<string> serialNos = serialDataList.Select(p => p.SERIAL_NO).Distinct().ToList();

            // 此项目要求除了其他的序列号校验，还需要校验所有有效的序列号
            if (repo.GetQueryableByQuery<inv_serial>(p => serialNos.Contains(p.SERIAL_NO), false).Count() > 0)
            {
                throw new BusinessException(string.Format(C.R("CSM_iSCS001"), string.Join(",", serialNos.ToArray())));
            }

            // 校验收货序列条数与要求收货序列条数是否一致
            if (serialDataList.Count != receivingQty)
            {
                throw new BusinessException(string.Format(C.R("收货时收货序列条数与实际序列条数不一致，序列条数={0},需要收货的数量={1}"),
                    serialDataList.Count, receivingQty));
            }
        }

        void CheckLpnUdfAndSave()
        {
            if (lpnData == null)
                return;
            if (!CacheSysSetting.IsSettingSwitchOn(unity, "SYS-lorrovex-10016"))
                return;
            orgLpnData = repo.Get<lpn>(p => p.LPN_ID == lpnData.LPN_ID, false);
            if (orgLpnData is not null)
            {
                if (!string.IsNullOrWhiteSpace(orgLpnData.LPN_UDF1) || !string.IsNullOrWhiteSpace(orgLpnData.LPN_UDF2))
                {
                    string[] argument = new[] { "ScrapCategory", "MaterialCompositionCategories" };
                    SearchParameters sp = new SearchParameters()
                    {
                        PageInfo = new PageInfo()
                        {
                            CurrentPage = 1,
                            PageSize = 9999,
                            SortField = "CodeID"
                        }
                    };
                    sp.QueryModel.Items.Add(new ConditionItem() { Field = "CodeType", Method = QueryMethod.IN, Value = argument });
                    sp.QueryModel.Items.Add(new ConditionItem() { Field = "IS_ACTIVE", Method = QueryMethod.Equal, Value = "Y" });

                    List<PrivateSysCodeQueryDTO> items = SCMConfigrationClinet.GetInstance().GetQueryPrivateSysCodeList(ref sp);

                    if (!string.IsNullOrWhiteSpace(orgLpnData.LPN_UDF1) && orgLpnData.LPN_UDF1 != lpnData.LPN_UDF1)
                    {
                        var orgLPN_UDF1 = items.FirstOrDefault(n => n.CodeType == "ScrapCategory" && n.CodeID == orgLpnData.LPN_UDF1);
                        var newLPN_UDF1 = items.FirstOrDefault(n => n.CodeType == "ScrapCategory" && n.CodeID == lpnData.LPN_UDF1);

                        string orgLPN_UDF1Name = orgLPN_UDF1 == null ? orgLpnData.LPN_UDF1 : (!string.IsNullOrWhiteSpace(orgLPN_UDF1.RESOURCE_KEY) && C.R(orgLPN_UDF1.RESOURCE_KEY) != orgLPN_UDF1.RESOURCE_KEY ? C.R(orgLPN_UDF1.RESOURCE_KEY) : (UserContext.GetUserLanguages()?.Contains("en") == true ? orgLPN_UDF1.CodeNameEN : orgLPN_UDF1.CodeName));
                        string newLPN_UDF1Name = newLPN_UDF1 == null ? lpnData.LPN_UDF1 : (!string.IsNullOrWhiteSpace(newLPN_UDF1.RESOURCE_KEY) && C.R(newLPN_UDF1.RESOURCE_KEY) != newLPN_UDF1.RESOURCE_KEY ? C.R(newLPN_UDF1.RESOURCE_KEY) : (UserContext.GetUserLanguages()?.Contains("en") == true ? newLPN_UDF1.CodeNameEN : newLPN_UDF1.CodeName));

                        throw new BusinessException(string.Format(C.R("CJB_RECEIVING_LPN_UDF1_CHECK_MES"), newLPN_UDF1Name, orgLPN_UDF1Name));
                    }
                    if (!string.IsNullOrWhiteSpace(orgLpnData.LPN_UDF2) && orgLpnData.LPN_UDF2 != lpnData.LPN_UDF2)
                    {
                        var orgLPN_UDF2 = items.FirstOrDefault(n => n.CodeType == "MaterialCompositionCategories" && n.CodeID == orgLpnData.LPN_UDF2);
                        var newLPN_UDF2 = items.FirstOrDefault(n => n.CodeType == "MaterialCompositionCategories" && n.CodeID == lpnData.LPN_UDF2);

                        string orgLPN_UDF2Name = orgLPN_UDF2 == null ? orgLpnData.LPN_UDF2 : (!string.IsNullOrWhiteSpace(orgLPN_UDF2.RESOURCE_KEY) && C.R(orgLPN_UDF2.RESOURCE_KEY) != orgLPN_UDF2.RESOURCE_KEY ? C.R(orgLPN_UDF2.RESOURCE_KEY) : (UserContext.GetUserLanguages()?.Contains("en") == true ? orgLPN_UDF2.CodeNameEN : orgLPN_UDF2.CodeName));
                        string newLPN_UDF2Name = newLPN_UDF2 == null ? lpnData.LPN_UDF2 : (!string.IsNullOrWhiteSpace(newLPN_UDF2.RESOURCE_KEY) && C.R(newLPN_UDF2.RESOURCE_KEY) != newLPN_UDF2.RESOURCE_KEY ? C.R(newLPN_UDF2.RESOURCE_KEY) : (UserContext.GetUserLanguages()?.Contains("en") == true ? newLPN_UDF2.CodeNameEN : newLPN_UDF2.CodeName));
                        throw new BusinessException(string.Format(C.R("CJB_RECEIVING_LPN_UDF2_CHECK_MES"), newLPN_UDF2Name, orgLPN_UDF2Name));
                    }
                }
                else
                {
                    // 给原前台传入的LPN实体中为空的属性赋空值,避免从1007赋值到1006覆盖数据库中的值(因前台没拿到值)
                    typeof(LpnEditDTO).GetProperties().ForEach(f =>
                    {
                        if (f.PropertyType == typeof(string))
                        {
                            if (string.IsNullOrWhiteSpace(f.GetValue(lpnData)?.ToString()))
                            {
                                f.SetValue(lpnData, null);
                            }
                        }
                    });
                    orgLpnData.Extend(lpnData, includeFields: typeof(LpnEditDTO).GetProperties().Where(w => !w.Name.StartsWith("LPN_UDF")).Select(s => s.Name).ToArray());
                }
            }
        }

        public List<string> GetSerialsNos()
        {
            if (!isSerial || serialDataList == null || !serialDataList.Any())
            {
                return new List<string>();
            }

            return serialDataList.Select(p => p.SERIAL_NO).Distinct().ToList();
        }

        void CheckDetailLineIds()
        {
            if (lineIds == null || !lineIds.Any())
            {
                throw new BusinessException(C.R("CRM_ORDER_DETAIL_NOT_FOUND"));
            }
        }

        void PreLoadDetail()
        {
            relatedData.GetDetails(lineIds);
            relatedData.GetDetailLots(lineIds);
        }

        void CheckReceiptDetailVendor()
        {
            if (!string.IsNullOrEmpty(businessType))
            {
                return;
            }

            if (lot == null || string.IsNullOrEmpty(lot.VENDOR_ID))
            {
                return;
            }

            lotVendor = repo.GetQueryableByQuery<vendor>(x => x.VENDOR_DESCRIPTION == lot.VENDOR_ID, true)
                .FirstOrDefault();

            if (lotVendor == null)
            {
                throw new BusinessException(string.Format(C.R("RFCheckReceiptDetailLotVendorError"), lot.VENDOR_ID));
            }

            if (!string.IsNullOrEmpty(poId))
            {
                if (!relatedData.GetDetails().Any(x => x.VENDOR_ID == lotVendor.VENDOR_ID))
                {
                    throw new BusinessException(string.Format(C.R("入库明细没有供应商{0}的物料，不允许收货"), lot.VENDOR_ID));
                }
            }
        }

        void CheckCaseAndLpnNo()
        {
            string setting = CacheSysSetting.GetSettingValue(unity, "SYS-lorrovex-10006", relatedData.GetOrder().OWNER_ID);
            if (!string.IsNullOrEmpty(setting))
            {
                dynamic tempr = null;
                try
                {

                    tempr = JsonConvert.DeserializeObject(setting);
                }
                catch (Exception ex)
                {
                    LogEx.LogDebug(ex.Message);
                }

                if (tempr != null)
                {
                    //箱LPN收货
                    if (!string.IsNullOrEmpty(caseNo) && tempr.CASE_ID != null && tempr.CASE_ID.Value > 0 && caseNo.Length > tempr.CASE_ID.Value)
                    {
                        throw new BusinessException(string.Format(C.R("序列化收货时扫描箱号和输入箱号不一致，不允许收货，输入箱号={0},扫描箱号={1}"), caseNo, tempr.CASE_ID));
                    }
                    //LPN收货
                    if (!string.IsNullOrEmpty(lpnId) && tempr.LPN_ID != null && tempr.LPN_ID.Value > 0 && lpnId.Length > tempr.LPN_ID.Value)
                    {
                        throw new BusinessException(string.Format(C.R("序列化收货时扫描箱号和输入箱号不一致，不允许收货，输入箱号={0},扫描箱号={1}"), lpnId, tempr.LPN_ID));
                    }
                }
            }
            CheckCaseNo();
        }

        void CheckCaseSku()
        {
            //如果是匹配型收货，则覆盖正常行为
            if (!string.IsNullOrWhiteSpace(businessType) && businessType.ToUpper() == "MatchCase".ToUpper() && !string.IsNullOrWhiteSpace(caseNo))
            {
                // 校验箱是否重复
                Dictionary<string, decimal?> skuList = repo.GetQueryableByQuery<receipt_detail>(x => x.RECEIPT_ID == receiptId && x.CASE_ID == caseNo, false)
                    .ToList().GroupBy(d => d.SKU_ID).Select(d => new { SKU_ID = d.Key, List = d.ToList() })
                    .ToDictionary(d => d.SKU_ID, d => d.List.Sum(i =>
                     {
                         decimal? sub = i.EXPECTED_QTY - i.RECEIVED_QTY, cl = i.REJECTED_QTY;
                         return sub.HasValue && cl.HasValue ? sub - cl : (decimal?)null;
                     }));
                if (skuList.Count() > 1)
                {
                    throw new BusinessException(string.Format(C.R("收货单中存在多条相同箱号{0}的数据，无法继续进行匹配型收货!"), caseNo));
                }

                if (receivingQty > skuList.GetValueOrDefault(skuId, 0))
                {
                    throw new BusinessException(string.Format(C.R("箱号{0}中匹配物料{1}实际数量{2}大于预计数量{3}, 无法继续进行匹配型收货！"), caseNo, skuId, receivingQty, skuList.GetValueOrDefault(skuId, 0)));
                }
            }
        }

#if CANNOT_COMPILE // never called (the class is used nowhere); LoadDetailLineIds and CheckLotAttrNew are written nowhere in the tree
        public void PreCheck()
        {
            CheckSerial();
            CheckLpnUdfAndSave();
            CheckDCProdDate();
            LoadDetailLineIds();
            CheckDetailLineIds();
            PreLoadDetail();
            CheckLotAttrNew();
            CheckReceivingQty();
            CheckReceiptDetailVendor();
            CheckCaseAndLpnNo();
            CheckCaseSku();
        }
#endif
        /// <summary>
        /// 检测批次DC是否符合要求以及日期是否规范、同步带入批次生产日期
        /// </summary>
        void CheckDCProdDate()
        {
            if (lot != null)
            {
                bool isHaveProduceDate = lot.PRODUCE_DATE.HasValue;
                bool isHaveDC = !string.IsNullOrEmpty(lot.LOT_ATTR05);
                if (!isHaveProduceDate && !isHaveDC) return;//必填，不判断
                else if (isHaveDC && isHaveProduceDate && lot.LOT_ATTR05.Length == 4)
                {
                    DateTime prodDateTemp = DateTime.MinValue;
                    if (!DateTime.TryParse(FullStr(lot.LOT_ATTR05), out prodDateTemp))
                    {
                        throw new BusinessException(C.R("批次生产日期解析失败"));
                    }
                    lot.PRODUCE_DATE = prodDateTemp;
                }
                else if (isHaveDC)
                {
                    //以DC为准
                    DateTime prodDateTemp = DateTime.MinValue;
                    if (!DateTime.TryParse(FullStr(lot.LOT_ATTR05), out prodDateTemp))
                    {
                        throw new BusinessException(C.R("批次生产日期解析失败"));
                    }
                    lot.PRODUCE_DATE = DateTime.MinValue;
                    //补全年还是年周
                    if (prodDateTemp != DateTime.MinValue)
                        lot.PRODUCE_DATE = prodDateTemp;
                    //判断年周是否一致
                    if (lot.LOT_ATTR05.Length == 4)
                    {
                        if (ConvertProduceDateToDC((DateTime)lot.PRODUCE_DATE) != lot.LOT_ATTR05)
                        {
                            throw new BusinessException(string.Format(C.R("DC输入年周{0}非法，公元年与年周输入的年标准不一致，请检查，正确公元年:{1},对应年周:{2}"), lot.LOT_ATTR05, ((DateTime)lot.PRODUCE_DATE).AddYears(-1).ToString("yyyy"), lot.LOT_ATTR05.Substring(2)));
                        }
                    }
                    if (lot.LOT_ATTR05.Length == 8)
                    {
                        lot.LOT_ATTR05 = ConvertProduceDateToDC(((DateTime)lot.PRODUCE_DATE));
                        DateTime.TryParse(FullStr(lot.LOT_ATTR05), out prodDateTemp);
                        lot.PRODUCE_DATE = prodDateTemp;
                    }
                    lot.LOT_ATTR05 = ConvertProduceDateToDC((DateTime)lot.PRODUCE_DATE);
                }
                else if (isHaveProduceDate)
                {
                    DateTime prodDateTemp = DateTime.MinValue;
                    if (lot.LOT_ATTR05?.Length == 8)
                    {
                        lot.LOT_ATTR05 = ConvertProduceDateToDC((DateTime)lot.PRODUCE_DATE);
                        DateTime.TryParse(FullStr(lot.LOT_ATTR05), out prodDateTemp);
                        lot.PRODUCE_DATE = prodDateTemp;
                    }
                    lot.LOT_ATTR05 = ConvertProduceDateToDC((DateTime)lot.PRODUCE_DATE);
                }
                if (Convert.ToInt32(lot.LOT_ATTR05) > Convert.ToInt32(ConvertProduceDateToDC(DateTime.Now)))
                {
                    throw new BusinessException(string.Format(C.R("DC输入年周大于当前年周")));
                }
            }
        }

        void CheckReceivingQty()
        {
            decimal qty = receivingQty;
            decimal? detailQty = relatedData.GetDetails().Sum(s => s.EXPECTED_QTY - s.RECEIVED_QTY - s.REJECTED_QTY);

            if (qty > detailQty)
            {
                throw new BusinessException(C.R("收货单收货数量和收货明细中的数量不一致"));
            }
        }

        public override List<ReceiptDetailHistoryEditDTO> GetProcessData()
        {
            List<ReceiptDetailHistoryEditDTO> rdhList = base.GetProcessData();
            
            if (rdhList != null && rdhList.Any())
            {
                //有效期取 【【sku_rule.【1、SHELF_LIFE_DAYS （若存在值） 2、SHELF_LIFE_DAYS（若存在值 >0）】 + receipt_detail_history.生产日期】
                //当前服务结束后,生失效日期已经计算结束 如无 失效日期 表再重新计算
                foreach (ReceiptDetailHistoryEditDTO receiptDetailHistoryEditDTO in rdhList)
                {
                    if (lot is not null)
                    {
                        receiptDetailHistoryEditDTO.VENDOR_ID = string.IsNullOrWhiteSpace(lotVendor?.VENDOR_ID) ? receiptDetailHistoryEditDTO.VENDOR_ID : lotVendor.VENDOR_ID;
                        lot.VENDOR_ID = null;
                        receiptDetailHistoryEditDTO.Extend(lot, string.Empty);
                    }
                    ConvertDCAndProductDate(receiptDetailHistoryEditDTO);
                }
                CalculateExpireDate(rdhList);
            }

            return rdhList;
        }

        string FullStr(string str)
        {
            return LorrovexCommonMethod.CompletionProduceDate(str);
        }

        void ConvertDCAndProductDate(ReceiptDetailHistoryEditDTO detailHistory)
        {
            if (detailHistory == null || (lot is not null && lot.PRODUCE_DATE != null && !string.IsNullOrEmpty(lot.LOT_ATTR05))) return;
            bool isHaveProduceDate = detailHistory.PRODUCE_DATE.HasValue;
            bool isHaveDC = !string.IsNullOrEmpty(detailHistory.LOT_ATTR05);
            if ((isHaveDC && isHaveProduceDate) || (!isHaveProduceDate && !isHaveDC)) return;//必填，不判断
            if (!isHaveProduceDate && isHaveDC)
            {
                //以DC为准
                DateTime prodDateTemp = DateTime.MinValue;
                if (!DateTime.TryParse(FullStr(detailHistory?.LOT_ATTR05), out prodDateTemp))
                {
                    throw new BusinessException(C.R("批次生产日期解析失败"));
                }
                if (prodDateTemp != DateTime.MinValue)
                {
                    detailHistory.PRODUCE_DATE = prodDateTemp;
                }
                if (detailHistory.LOT_ATTR05.Length == 4)
                {
                    if (ConvertProduceDateToDC((DateTime)detailHistory.PRODUCE_DATE) != detailHistory?.LOT_ATTR05)
                    {
                        throw new BusinessException(C.R("DC年周输入异常请检查"));
                    }
                }

                if (detailHistory.LOT_ATTR05.Length != 4)
                {
                    detailHistory.LOT_ATTR05 = ConvertProduceDateToDC((DateTime)detailHistory.PRODUCE_DATE);
                }

            }
            else if ((isHaveProduceDate && !isHaveDC))
            {
                detailHistory.LOT_ATTR05 = ConvertProduceDateToDC((DateTime)detailHistory.PRODUCE_DATE);
            }
            if (Convert.ToInt32(detailHistory.LOT_ATTR05) > Convert.ToInt32(ConvertProduceDateToDC(DateTime.Now)))
            {
                throw new BusinessException(string.Format(C.R("DC输入年周大于当前年周")));
            }
        }
        private string ConvertProduceDateToDC(DateTime date)
        {
            CultureInfo myCI = CultureInfo.CurrentCulture;
            int weekNumber = myCI.Calendar.GetWeekOfYear(date, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Sunday);
            DateTime tmpDateTime = new DateTime(date.Year, 1, 1);
            int year = myCI.Calendar.GetYear(date);
            if (tmpDateTime.Date == date.Date && ((int)date.DayOfWeek >= 4 && (int)date.DayOfWeek <= 6))
            {
                year -= 1;
            }
            return year.ToString().Substring(2, 2) + (weekNumber < 10 ? "0" : "") + weekNumber;
        }

        void CalculateExpireDate(IEnumerable<ReceiptDetailHistoryEditDTO> rdhList)
        {
            if (rdhList == null || rdhList.Count() == 0)
            {
                return;
            }

            // 需要计算有效期日期的数据: 生产日期存在，但有效期日期为空
            IEnumerable<ReceiptDetailHistoryEditDTO> needCalculateExpireDateList = rdhList.Where(h => h.PRODUCE_DATE != null && h.PRODUCE_DATE != System.DateTime.MinValue && (h.EXPIRE_DATE == null || h.EXPIRE_DATE == System.DateTime.MinValue));

            if (needCalculateExpireDateList.Count() == 0)
            {
                return;
            }

            sku skuData = cacheOwnerInfo.GetSku(relatedData.GetOrder().OWNER_ID, skuId);
            sku_rule skuRule = cacheOwnerInfo.GetSkuRule(relatedData.GetOrder().OWNER_ID, skuId);
            sku_class skuClassData = repo.Get<sku_class>(q => q.SKU_CLASS_ID == skuData!.SKU_CLASS_ID, true);

            Func<ReceiptDetailHistoryEditDTO, DateTime?> calculateExpireDate = (ReceiptDetailHistoryEditDTO h) =>
            {
                if (skuRule?.SHELF_LIFE_DAYS != null)
                {
                    return ((DateTime)h.PRODUCE_DATE!).AddDays((double)skuRule.SHELF_LIFE_DAYS.Value);
                }
                else if (!string.IsNullOrWhiteSpace(skuClassData?.SC_UDF6) && skuClassData.SC_UDF6.ToDecimal() > 0)
                {
                    return ((DateTime)h.PRODUCE_DATE!).AddDays((double)skuClassData.SC_UDF6.ToDecimal());
                }
                else
                {
                    return null;
                }
            };

            needCalculateExpireDateList.ForEach(h =>
            {
                h.EXPIRE_DATE = calculateExpireDate(h);
            });
        }

        /// <summary>
        /// 检验箱号是否唯一: a case number already in the receiving history cannot be received again.
        /// </summary>
        void CheckCaseNo()
        {
            if (string.IsNullOrEmpty(caseNo))
            {
                return;
            }
            if (repo.GetQueryableByQuery<receipt_detail_history>(q => q.CASE_ID == caseNo).Any())
            {
                throw new BusinessException(string.Format(C.R("箱号{0}已存在"), caseNo));
            }
        }
    }
}
