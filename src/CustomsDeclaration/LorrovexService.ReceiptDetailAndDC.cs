/*
 * Validates goods-receipt input and converts production dates for the receipt service. It checks
 * that a matched case holds one SKU with enough open quantity, that a detail list is not empty,
 * that a lot's vendor exists and appears on the receipt, and that an origin country code is
 * active. It loads a receipt's detail lines and merges those that share owner, SKU, PO and the
 * SKU's RF-visible lot attributes, with GetLotTemplateFileds supplying the grouping columns. The
 * date-code methods convert between a production date and a four-character year-week code (DC)
 * through ConvertProduceDateToDC, and reject codes later than the current week. Every rejection is
 * raised as a BusinessException.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using System;
using System.Collections.Generic;
using System.Linq;
using DateTime = System.DateTime;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LorrovexService : BaseService, ILorrovexService
    {

        private void CheckCaseSku(IEnumerable<receipt_detail> receiptDetailsByReceipt, string businessType, string skuId, string caseNo, decimal receivingQty)
        {
            // The check runs only when businessType equals "MatchCase", ignoring case, and a case
            // number is given. Any other business type passes without checks.
            if (!string.IsNullOrWhiteSpace(businessType)&& businessType.ToUpper() == "MatchCase".ToUpper() && !string.IsNullOrWhiteSpace(caseNo))
            {
                var groupSKU = receiptDetailsByReceipt.Where(d => d.CASE_ID == caseNo).GroupBy(d => d.SKU_ID).Select(d => new { SKU_ID = d.Key, List = d.ToList() }).ToDictionary(d => d.SKU_ID, d => d.List.Sum(i => i.EXPECTED_QTY - i.RECEIVED_QTY - i.REJECTED_QTY));
                // A case may hold only one SKU, and this is checked before the quantity limit.
                if (groupSKU.Count > 1)
                {
                    throw new BusinessException(string.Format(C.R(""), caseNo));
                }
                if (receivingQty > groupSKU[skuId])
                    throw new BusinessException(string.Format(C.R(""), caseNo, skuId, receivingQty, groupSKU[skuId]));
            }
        }

        /// <summary>
        /// 查询入库明细
        /// </summary>
        /// <param name="skuId">物料</param>
        public List<ReceiptDetailEditDTO> SearchReceiptDetail(string receiptId, string skuId, string poId)
        {
            // Reads rows of the one receipt from the detail view. The SKU and PO filters are added
            // to a dynamic QueryModel only when supplied.
            var query = _repo.GetQueryableByQuery<v_receipt_detail_list>(p => p.RECEIPT_ID == receiptId);

            var conditions = new QueryModel();
            if (!string.IsNullOrEmpty(skuId))
            {
                conditions.Items.Add(new ConditionItem { Field = "SKU_ID", Value = skuId, Method = QueryMethod.EqualsTo });
            }

            if (!string.IsNullOrEmpty(poId))
            {
                conditions.Items.Add(new ConditionItem { Field = "PO_ID", Value = poId, Method = QueryMethod.EqualsTo });
            }

            // The dynamic Where is applied only when at least one filter was added.
            if (conditions.Items.Any())
            {
                query = query.Where(conditions);
            }

            var list = query.ToList();
            if (list == null || !list.Any())
                return new List<ReceiptDetailEditDTO>();
            // Looks up every row's SKU under the owner of the first row.
            var skus = _cacheOwnerInfo.GetSkus(list.First().OWNER_ID, list.Select(p => p.SKU_ID).Distinct().ToArray());
            List<string> lotTemplateIds = skus.Select(p => p.LOT_TEMPLATE_ID).Distinct().ToList();
            // Only template rows whose RF-visible flag is "Y" become grouping columns.
            List<lot_template_detail> lotTemplateList = _repo.GetByQuery<lot_template_detail>(p => lotTemplateIds.Contains(p.LOT_TEMPLATE_ID) && p.LOT_ATTR_RF_VISIBLE == "Y");

            // The key combines OWNER_ID, SKU_ID, PO_ID and the SKU's lot attribute fields. Lines
            // that differ only in other columns collapse into one DTO.
            var result = list.Select(n => new
            {
                Key = CommonMethod.GenerateUniqueKey<v_receipt_detail_list>(n, this.GetLotTemplateFileds(n.OWNER_ID, n.SKU_ID, lotTemplateList, new string[] { "OWNER_ID", "SKU_ID", "PO_ID" }).ToArray()),
                Obj = n
            }).GroupBy(n => n.Key).Select(n =>
            {
                // All fields except the two quantities come from the first row of each group. The
                // expected and received quantities are summed across the group.
                var firstOne = n.First().Obj;
                ReceiptDetailEditDTO dto = new ReceiptDetailEditDTO();
                WmsAutoMapper.Mapper.Map(firstOne, dto);
                dto.EXPECTED_QTY = n.Sum(m => m.Obj.EXPECTED_QTY!.Value);
                dto.RECEIVED_QTY = n.Sum(m => m.Obj.RECEIVED_QTY);
                return dto;
            }).OrderBy(p => p.LINE_ID).ThenBy(t => t.SKU_ID).ToList();
            return result;
        }

        /// <summary>
        /// 根据批属性模板及入库明细返回批属性列
        /// </summary>
        private List<string> GetLotTemplateFileds(string ownerId, string skuId, List<lot_template_detail> lotTemplateList, params string[] defaultFields)
        {
            List<string> columns = new List<string>();
            if (defaultFields != null && defaultFields.Any())
            {
                columns.AddRange(defaultFields);
            }

            var sku = _cacheOwnerInfo.GetSku(ownerId, skuId, false);
            // If the SKU is unknown or has no lot template, only the defaults are returned.
            if (sku == null || string.IsNullOrEmpty(sku.LOT_TEMPLATE_ID))
            {
                return columns;
            }
            // The template rows were already limited to RF-visible ones by the caller.
            var skuLotTemplateList = lotTemplateList.Where(p => p.LOT_TEMPLATE_ID == sku.LOT_TEMPLATE_ID).ToList();
            if (skuLotTemplateList == null || !skuLotTemplateList.Any())
            {
                return columns;
            }
            foreach (var lotTemplate in skuLotTemplateList)
            {
                columns.AddRange(skuLotTemplateList.Select(p => p.LOT_ATTR_FIELD).Distinct().ToList());
            }
            return columns;
        }

        /// <summary>
        /// 检查单据明细是否有正确的明细数据
        /// </summary>
        /// <param name="detailList">单据明细清单</param>
        private void CheckReceitDetail(List<receipt_detail> detailList)
        {
            // An empty or null list is rejected.
            if (detailList == null || !detailList.Any())
            {
                throw new BusinessException(C.R(""));
            }
        }

        /// <summary>
        /// 检查收货明细供应商ID是否为主供应商ID
        /// </summary>
        private void CheckReceiptDetailVendor(List<receipt_detail> detailList, string poId, string businessType, LotAttributeDTO lot)
        {
            // Skipped when a business type is given or the lot carries no vendor.
            if (!string.IsNullOrEmpty(businessType) || lot == null || string.IsNullOrEmpty(lot.VENDOR_ID))
            {
                return;
            }

            // The lot's VENDOR_ID is matched against VENDOR_DESCRIPTION. The matched record's
            // VENDOR_ID is what gets compared with the detail lines below.
            var vendor = _repo.GetByQuery<vendor>(x => x.VENDOR_DESCRIPTION == lot.VENDOR_ID, true, true).FirstOrDefault();
            if (vendor == null)
            {
                throw new BusinessException(string.Format(C.R(""), lot.VENDOR_ID));
            }

            // The vendor must appear on at least one detail line, but this is enforced only for
            // receipts tied to a PO.
            if(!string.IsNullOrEmpty(poId) && !detailList.Any(x=>x.VENDOR_ID == vendor.VENDOR_ID))
            {
                throw new BusinessException(string.Format(C.R("入库明细没有供应商{0}的物料，不允许收货"), lot.VENDOR_ID));
            }
        }

        /// <summary>
        /// 检查产地是否存在
        /// </summary>
        private void CheckLotAttr04(string lotattr04)
        {
            // A blank origin passes. Otherwise the value must match an active three-letter country
            // code.
            if (string.IsNullOrWhiteSpace(lotattr04))
            {
                return;
            }
            SearchParameters parameters = new SearchParameters();
            // One row is enough to prove the code exists.
            parameters.PageInfo.PageSize = 1;
            parameters.QueryModel.Items.Add(new ConditionItem() { Field = "CountryCode3ID", Method = QueryMethod.EqualsTo, Value = lotattr04 });
            parameters.QueryModel.Items.Add(new ConditionItem() { Field = "IS_ACTIVE", Method = QueryMethod.EqualsTo, Value = "Y" });

            var countryList = Proxy.ThirdParty.SCMConfigrationClinet.GetInstance().GetCountryInfoList(parameters);
            if (countryList == null || !countryList.Any())
            {
                throw new BusinessException(C.R(""));
            }
        }

        /// <summary>
        /// 批次转换
        /// DC->制造日期（年/月/日）
        /// 制造日期(年/月/日)-> DC
        /// </summary>
        /// <param name="lotAttr05">DC</param>
        /// <param name="ProDate">制造日期</param>
        public LotAttributeEditDTO GetConvertDCAndProductDate(string lotAttr05,DateTime? ProDate)
        {
            var proDateIsNull = !ProDate.HasValue;
            var lotAttr05IsNull = string.IsNullOrEmpty(lotAttr05);
            if (proDateIsNull && lotAttr05IsNull)
            {
                return null;
            }
            // When both values are given and the DC has 4 characters, the DC wins. The date is
            // replaced by the date parsed from the DC, and the DC is kept as entered.
            if (!lotAttr05IsNull && !proDateIsNull && lotAttr05.Length == 4)
            {
                DateTime tempDateTime = DateTime.MinValue;
                if (!DateTime.TryParse(FullStr(lotAttr05), out tempDateTime))
                {
                    throw new BusinessException(C.R(""));
                }
                ProDate = tempDateTime;
            }

            //只输入DC
            else if (!lotAttr05IsNull)
            {
                DateTime productDate = DateTime.MinValue;
                if (!DateTime.TryParse(FullStr(lotAttr05), out productDate))
                {
                    throw new BusinessException(C.R(""));
                }
                ProDate = DateTime.MinValue;
                if (productDate != DateTime.MinValue)
                {
                    ProDate = productDate;
                }
                //解决生成日期-1的问题
                if (lotAttr05.Length == 4 && ConvertProduceDateToDC(ProDate.Value) != lotAttr05)
                {
                    throw new BusinessException(string.Format(C.R(""), lotAttr05, ProDate.Value.AddYears(-1).ToString("yyyy"), lotAttr05.Substring(2)));
                }
                // An 8-character DC is reduced to its year-week code and reparsed, so the date
                // becomes the date FullStr yields for that week.
                if (lotAttr05.Length == 8)
                {
                    lotAttr05 = ConvertProduceDateToDC(ProDate.Value);
                    DateTime.TryParse(FullStr(lotAttr05), out productDate);
                    ProDate = productDate;
                }
                // The returned DC is always recomputed from the final date, so it is 4 characters.
                lotAttr05 = ConvertProduceDateToDC(ProDate.Value);
            }
            else if (!proDateIsNull)
            {
                DateTime productDate = DateTime.MinValue;
                if (lotAttr05?.Length == 8)
                {
                    lotAttr05 = ConvertProduceDateToDC(ProDate.Value);
                    DateTime.TryParse(FullStr(lotAttr05), out productDate);
                    ProDate = productDate;
                }
                lotAttr05 = ConvertProduceDateToDC(ProDate.Value);
            }
            // DCs compare as integers because the year digits lead. For example, 2415 is greater
            // than 2410, and 2501 is greater than 2452.
            if (Convert.ToInt32(lotAttr05) > Convert.ToInt32(ConvertProduceDateToDC(DateTime.Now)))
            {
                throw new BusinessException(C.R("DC输入年周大于当前年周"));
            }
            return new LotAttributeEditDTO()
            {
                PRODUCE_DATE = ProDate,
                LOT_ATTR05 = lotAttr05,
            };

        }

        /// <summary>
        /// Applies the same DC and date rules in place on the history DTO. Null input or a record
        /// with neither value is left untouched.
        /// </summary>
        public void ConvertDCAndProductDate(ReceiptDetailHistoryEditDTO detailHistory)
        {
            if (detailHistory == null)
            {
                return;
            }
            var proDateIsNull = !detailHistory.PRODUCE_DATE.HasValue;
            var lotAttr05IsNull = string.IsNullOrEmpty(detailHistory.LOT_ATTR05);
            if (proDateIsNull && lotAttr05IsNull)
            {
                return;
            }
            // After this branch, the date is no longer treated as missing, so the else-if below
            // recomputes the DC from the parsed date.
            if (!lotAttr05IsNull && !proDateIsNull && detailHistory.LOT_ATTR05.Length == 4)
            {
                DateTime tempDateTime = DateTime.MinValue;
                if (!DateTime.TryParse(FullStr(detailHistory.LOT_ATTR05), out tempDateTime))
                {
                    throw new BusinessException(C.R(""));
                }
                detailHistory.PRODUCE_DATE = tempDateTime;
            }

            //只输入DC
            if (proDateIsNull && !lotAttr05IsNull)
            {
                DateTime productDate = DateTime.MinValue;
                if (!DateTime.TryParse(FullStr(detailHistory?.LOT_ATTR05), out productDate))
                {
                    throw new BusinessException(C.R(""));
                }
                if (productDate != DateTime.MinValue)
                {
                    detailHistory.PRODUCE_DATE = productDate;
                }
                //解决生成日期-1的问题
                if (detailHistory.LOT_ATTR05.Length == 4)
                {
                    if (ConvertProduceDateToDC(detailHistory.PRODUCE_DATE.Value) != detailHistory?.LOT_ATTR05)
                    {
                        throw new BusinessException(string.Format(C.R(""), detailHistory.LOT_ATTR05, detailHistory.PRODUCE_DATE.Value.AddYears(-1).ToString("yyyy"), detailHistory.LOT_ATTR05.Substring(2)));
                    }
                }
                // Any DC that is not 4 characters long is normalized to a year-week code and
                // reparsed into a date.
                if (detailHistory.LOT_ATTR05.Length != 4)
                {
                    detailHistory.LOT_ATTR05 = ConvertProduceDateToDC(detailHistory.PRODUCE_DATE.Value);
                    DateTime.TryParse(FullStr(detailHistory.LOT_ATTR05), out productDate);
                    detailHistory.PRODUCE_DATE = productDate;
                }
                detailHistory.LOT_ATTR05 = ConvertProduceDateToDC(detailHistory.PRODUCE_DATE.Value);

            }
            else if (!proDateIsNull)
            {
                DateTime productDate = DateTime.MinValue;
                if (detailHistory.LOT_ATTR05?.Length == 8)
                {
                    detailHistory.LOT_ATTR05 = ConvertProduceDateToDC(detailHistory.PRODUCE_DATE.Value);
                    DateTime.TryParse(FullStr(detailHistory.LOT_ATTR05), out productDate);
                    detailHistory.PRODUCE_DATE = productDate;
                }
                detailHistory.LOT_ATTR05 = ConvertProduceDateToDC(detailHistory.PRODUCE_DATE.Value);
            }
            // Same rule as in GetConvertDCAndProductDate: no DC may be later than the current
            // year-week.
            if (Convert.ToInt32(detailHistory.LOT_ATTR05) > Convert.ToInt32(ConvertProduceDateToDC(DateTime.Now)))
            {
                throw new BusinessException(C.R("DC输入年周大于当前年周"));
            }
        }
        /// <summary>
        /// Weeks start on Sunday, and week 1 is the first week with at least four days in the year.
        /// The year and week come from the current culture's calendar.
        /// </summary>
        public string ConvertProduceDateToDC(DateTime date)
        {
            System.Globalization.CultureInfo cult = System.Globalization.CultureInfo.CurrentCulture;
            var year = cult.Calendar.GetYear(date);
            var weekOfYear = cult.Calendar.GetWeekOfYear(date, System.Globalization.CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Sunday);
            var startValue = date.AddDays(-(int)(date.DayOfWeek));
            DateTime yearStartTime = new DateTime(year, 1, 1);
            // Early-January days whose week began in December take the previous year when January
            // 1 falls on Thursday to Saturday. For example, 2021-01-02 is in the week starting
            // Sunday 2020-12-27, which is week 53, so the result is "2053".
            if (startValue.Year < date.Year)
            {
                if (yearStartTime.DayOfWeek >= DayOfWeek.Thursday && yearStartTime.DayOfWeek <= DayOfWeek.Saturday)
                {
                    year = startValue.Year;
                }
            }

            // The result is the two-digit year followed by the week, zero-padded to two digits.
            return year.ToString().Substring(2, 2) + (weekOfYear < 10 ? "0" : "") + weekOfYear;
        }
    }
}
