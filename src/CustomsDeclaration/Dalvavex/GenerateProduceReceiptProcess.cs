/*
 * Builds the data for a receipt that covers one SKU, taken from a CreateReceiptDTO. Callers need
 * this order: construct, then SetData, then Init, which caches the SKU's data and checks that the
 * SKU exists, then the Get...ProcessData methods. The header carries the owner, R_UDF13 and
 * receipt type. The single detail line may be remapped to the primary SKU of a substitute group.
 * LPN data comes from the pallet processor, fed by the details held in the related data, so
 * SetCacheReceiptRelatedData has to be called before GetReceiptDetailLpnProcessData.
 */
using GenerateReceiptDetailProcess = SCM.WMS7.Service.Common.Processor.GenerateReceiptDetailProcess;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.CustomsDeclaration.DALVAVEX;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Cache.models;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.PalletizedRule;
using Quantum.FrameWorkCore.Extension;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.Log;

namespace SCM.WMS7.Service.CustomsDeclaration.Dalvavex
{
	public class GenerateProduceReceiptProcess : GenerateReceiptDetailProcess.IGenerateReceiptProcess
	{
		/// <summary>
		/// Used here only to load sku_replace rows by key.
		/// </summary>
		private CrudRepositoryBase _repo;

		/// <summary>
		/// Per-owner cache of SKU, SKU rule and validation rule data; PreProcess loads the SKU data
		/// into it.
		/// </summary>
		private CacheOwnerInfo _ownerInfo;

		private CreateReceiptDTO _dto;

		private CacheReceiptRelatedData _relatedData;

		private IGeneratePalletDataProcessor _generatePalletDataProcessor;

		public GenerateProduceReceiptProcess(CrudRepositoryBase repo, CacheOwnerInfo ownerInfo, IGeneratePalletDataProcessor generatePalletDataProcessor)
		{
			_repo = repo;
			_ownerInfo = ownerInfo;
			_generatePalletDataProcessor = generatePalletDataProcessor;
		}

		/// <summary>
		/// Must be called before Init, because PreProcess and CheckSku read _dto.
		/// </summary>
		public void SetData(CreateReceiptDTO dto)
		{
			_dto = dto;
		}

		public void SetCacheReceiptRelatedData(CacheReceiptRelatedData relatedData)
		{
			_relatedData = relatedData;
		}

		private void PreProcess()
		{
			// A one-element array, so each cache call loads data for this SKU only.
			string[] skuId = new string[1] { _dto.SKU_ID };
			_ownerInfo.CacheOutboundSkuInfos(_dto.OWNER_ID, skuId);
			_ownerInfo.AddSkuUdfs(_dto.OWNER_ID, skuId);
			_ownerInfo.AddSkuAlias(_dto.OWNER_ID, skuId);
			_ownerInfo.AddSkuBarcodes(_dto.OWNER_ID, skuId);
			// The check runs after the caching calls, so GetSku looks in a filled cache; an
			// unknown SKU throws BusinessException naming the SKU.
			CheckSku();
		}

		private void CheckSku()
		{
			if (_ownerInfo.GetSku(_dto.OWNER_ID, _dto.SKU_ID, false) == null)
			{
				throw new BusinessException("货品" + _dto.SKU_ID + "不存在");
			}
		}

		public void Init(string key)
		{
			// The key argument is not used; Init only runs PreProcess.
			PreProcess();
		}

		public ReceiptEditDTO GetReceiptProcessData()
		{
			return new ReceiptEditDTO
			{
				OWNER_ID = _dto.OWNER_ID,
				SKU_OWNER_ID = _dto.OWNER_ID,
				R_UDF13 = _dto.R_UDF13,
				RECEIPT_TYPE_SC = _dto.RECEIPT_TYPE_SC
			};
		}

		public List<ReceiptDetailHistoryEditDTO> GetReceiptDetailHistoryProcessData()
		{
			// Returns null, so this process adds no history lines.
			return null;
		}

		public List<ReceiptDetailLpnEditDTO> GetReceiptDetailLpnProcessData()
		{
			List<receipt_detail> details = _relatedData.GetDetails();
			// Each detail is mapped to its EXPECTED_QTY, with null counted as 0. For example,
			// details expecting 10 and null become {d1: 10, d2: 0}.
			_generatePalletDataProcessor.Init(details.ToDictionary((receipt_detail x) => x, (receipt_detail x) => x.EXPECTED_QTY ?? 0));
			return _generatePalletDataProcessor.Generate();
		}

		public List<ReceiptDetailEditDTO> GetReceiptDetailProcessData()
		{
			// ORIGINAL_QTY copies EXPECTED_QTY as a nullable value, and every line is marked
			// SKU_PROPERTY "OK".
			ReceiptDetailEditDTO detailDto = new ReceiptDetailEditDTO
			{
				OWNER_ID = _dto.OWNER_ID,
				SKU_OWNER_ID = _dto.OWNER_ID,
				SKU_ID = _dto.SKU_ID,
				EXPECTED_QTY = _dto.EXPECTED_QTY,
				ORIGINAL_QTY = new decimal?(_dto.EXPECTED_QTY),
				SKU_PROPERTY = "OK"
			};
			// The substitution runs after the DTO is built, so it can rewrite SKU_ID and SKU_NAME.
			this.SkuReplacePrcocess(detailDto);
			return new List<ReceiptDetailEditDTO> { detailDto };
		}

		/// <summary>
		/// When the SKU rule names a SUBSTITUTE_CODE_GROUP, it loads that sku_replace row. If the
		/// requested SKU matches a slot from SKU_ID2 to SKU_ID10, the detail is switched to the
		/// slot-1 SKU and name. For example, with SKU_ID1="A" and SKU_ID3="B", requesting "B" gives
		/// SKU_ID "A" and RD_UDF3 "B".
		/// </summary>
		private void SkuReplacePrcocess(ReceiptDetailEditDTO detailDto)
		{
			sku skuInfo = _ownerInfo.GetSku(_dto.OWNER_ID, _dto.SKU_ID, false);
			string substituteCodeGroup = _ownerInfo.GetSkuRule(_dto.OWNER_ID, _dto.SKU_ID)?.SUBSTITUTE_CODE_GROUP;
			if (!string.IsNullOrEmpty(substituteCodeGroup))
			{
				sku_replace skuReplace = _repo.GetByID<sku_replace>(substituteCodeGroup);
				if (skuReplace.SKU_ID2 == _dto.SKU_ID || skuReplace.SKU_ID2 == _dto.SKU_ID || skuReplace.SKU_ID3 == _dto.SKU_ID || skuReplace.SKU_ID4 == _dto.SKU_ID || skuReplace.SKU_ID5 == _dto.SKU_ID || skuReplace.SKU_ID6 == _dto.SKU_ID || skuReplace.SKU_ID7 == _dto.SKU_ID || skuReplace.SKU_ID8 == _dto.SKU_ID || skuReplace.SKU_ID9 == _dto.SKU_ID || skuReplace.SKU_ID10 == _dto.SKU_ID)
				{
					// The original SKU id and name go into RD_UDF3 and RD_UDF4 before SKU_ID is
					// overwritten, so these two lines must stay first.
					detailDto.RD_UDF3 = detailDto.SKU_ID;
					detailDto.RD_UDF4 = skuInfo.SKU_NAME;
					detailDto.SKU_ID = skuReplace.SKU_ID1;
					detailDto.SKU_NAME = skuReplace.SKU_NAME1;
				}
			}
		}

		/// <summary>
		/// Returns the first validation-in rule detail, newest UPDATED_DATE first, whose receipt,
		/// receipt-detail and SKU filters all match. A line with no filters of a kind skips that
		/// test, so a line with no filters at all matches. It logs and returns null when the SKU
		/// has no rule or when no line matches.
		/// </summary>
		private validation_in_rule_detail GetRuleDetail(receipt_detail detail)
		{
			_ownerInfo.RegisterSku(detail.OWNER_ID, detail.SKU_ID);
			sku_rule skuRule = _ownerInfo.GetSkuRule(detail.OWNER_ID, detail.SKU_ID);
			if (string.IsNullOrEmpty(skuRule?.VALIDATION_IN_RULE_ID))
			{
				Quantum.FrameWorkCore.Log.LogEx.LogError("入库单" + detail.RECEIPT_ID + "货品" + detail.SKU_ID + "未维护收货验证规则");
				return null;
			}
			// The line is registered before BuildDTO and BuilDetaildDTO, so the built DTOs
			// describe this detail.
			_relatedData.RegisterDetail(detail.LINE_ID);
			ReceiptEditDTO receiptEditDTO = _relatedData.BuildDTO();
			ReceiptDetailEditDTO receiptDetailEditDTO = _relatedData.BuilDetaildDTO();
			SkuEditDTO skuEditDTO = _ownerInfo.BuildDTO();
			List<validation_in_rule_detail> ruleDetails = (from x in _ownerInfo.GetValidationRuleDetails(skuRule.VALIDATION_IN_RULE_ID)
				orderby x.UPDATED_DATE descending
				select x).ToList();
			List<validation_in_rule_o_filter> orderFilters = (from o in _ownerInfo.GetValidationRuleOFilters(skuRule.VALIDATION_IN_RULE_ID)
				orderby o.SEQ_NO
				select o).ToList();
			List<validation_in_rule_sku_filter> skuFilters = (from o in _ownerInfo.GetValidationRuleSkuFilters(skuRule.VALIDATION_IN_RULE_ID)
				orderby o.SEQ_NO
				select o).ToList();
			foreach (validation_in_rule_detail ruleDetail in ruleDetails)
			{
				List<validation_in_rule_o_filter> lineFilters = (from x in orderFilters
					where x.LINE_ID == ruleDetail.LINE_ID
					select x).ToList();
				List<validation_in_rule_o_filter> orderSettingfilter = (from x in lineFilters
					where x.FILTER_TABLE == "RECEIPT"
					select x).ToList();
				if (!orderSettingfilter.IsEmpty())
				{
					string ruleSetStr = GenerateRuleSetValue(orderSettingfilter);
					// The filter is turned into a condition string and run as a dynamic Where over
					// a one-element list; if nothing is left, the header fails and the next rule
					// line is tried.
					if (!new List<ReceiptEditDTO> { receiptEditDTO }.Where(ruleSetStr).Any())
					{
						continue;
					}
				}
				List<validation_in_rule_o_filter> orderSettingfilter2 = (from x in lineFilters
					where x.FILTER_TABLE == "RECEIPT_DETAIL"
					select x).ToList();
				if (!orderSettingfilter2.IsEmpty())
				{
					string ruleSetStr = GenerateRuleSetValue(orderSettingfilter2);
					if (!new List<ReceiptDetailEditDTO> { receiptDetailEditDTO }.Where(ruleSetStr).Any())
					{
						continue;
					}
				}
				List<validation_in_rule_sku_filter> ruleSkufilterList = (from x in skuFilters
					where x.LINE_ID == ruleDetail.LINE_ID
					select x).ToList();
				if (!ruleSkufilterList.IsEmpty())
				{
					string ruleSetStr = GenerateSkuRuleSetValue(ruleSkufilterList);
					if (!new List<SkuEditDTO> { skuEditDTO }.Where(ruleSetStr).Any())
					{
						continue;
					}
				}
				return ruleDetail;
			}
			LogEx.LogError($"入库单{detail.RECEIPT_ID}行号{detail.LINE_ID}未匹配到收货验证规则明细");
			return null;
		}

		/// <summary>
		/// Turns each filter into RuleSetValue items, expands each item through AdjustSpecailOp,
		/// and builds one where-condition string from the result.
		/// </summary>
		private string GenerateRuleSetValue(List<validation_in_rule_o_filter> orderSettingfilter)
		{
			return orderSettingfilter.ToRuleSetValue().SelectMany((RuleSetValue n) => n.AdjustSpecailOp()).ToList()
				.BuildSqlWhereByRule()
				.ToString();
		}

		private string GenerateSkuRuleSetValue(List<validation_in_rule_sku_filter> ruleSkufilterList)
		{
			return (from ruleItem in ruleSkufilterList
				select new RuleSetValue
				{
					FiledValue = ruleItem.FILTER_FIELD,
					Group = ruleItem.GROUP,
					Logic = ruleItem.LOGIC,
					Op = ruleItem.OPERATOR,
					Val = ruleItem.FILTER_VALUE,
					SortId = DataConver.GetInt(ruleItem.LINE_ID)
				}).ToList().BuildSqlWhereByRule()
				.ToString();
		}
	}
}
