/*
 * Builds customs-declaration receipt orders from vendor receipt lines, either as new receipts or
 * by rebuilding an existing receipt whose header UDF marks it Exception or Unknown. To rebuild,
 * the caller registers the receipt with SetReceiptId, and BuildReceiptInfos turns its stored lines
 * into FlexVendorReceiptDTO rows and loads matching electronic-book rows. Each row then goes
 * through GenerateDetail, which validates it, picks an electronic_book and records the generated
 * detail in dataMap and ebookMap. Exceute reads those maps by detail instance, groups details by
 * owner, vendor and carrier, and applies default rules and header flags. It then saves one
 * ReceiptEditDTO per group in a single database transaction, deleting the old receipt first when
 * rebuilding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.RoliExpression;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Repository;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache.CacheHandler;
using SCM.WMS7.Service.Common.InOutbound;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.DataDefaultRule;
using SCM.WMS7.Service.Exceptions;
using SCM.WMS7.Proxy.CustomsDeclaration;
using SCM.WMS7.DTO.Query;
using Dapper;
using Microsoft.EntityFrameworkCore.Storage;

namespace SCM.WMS7.Service.Common.Processor.Customized.TorleRo
{
	public partial class CreateReceiptProcessor : IRequestProcessor<List<ReceiptDetailEditDTO>>
	{
		IWmsWorkContext unity;
		CacheOwnerInfo ownerInfo;
		CrudRepositoryBase crud;
		CacheSysSetting sysSetting;
		CacheTradePartner traderPartnerInfo;
		/// <summary>
		/// Set only by BuildReceiptInfos, to the existing receipt's owner when that receipt is
		/// flagged Exception; otherwise it stays null, and SetEBookSkuIds and MatchProjectInfos
		/// then apply no owner filter.
		/// </summary>
		string ownerId;
		List<SCM.WMS7.Model.Models.vendor> vendors;
		List<SCM.WMS7.Model.Models.carrier> carriers;
		/// <summary>
		/// Keyed by the detail objects GenerateDetail returns, so Exceute must receive those same
		/// instances; it reads the source row's CARRIER_ID for grouping, and GenerateReceipt reads
		/// it for each group's first detail.
		/// </summary>
		Dictionary<ReceiptDetailEditDTO, FlexVendorReceiptDTO> dataMap;
		/// <summary>
		/// Electronic-book data per generated detail, handed to the default-rule processor in
		/// Exceute.
		/// </summary>
		Dictionary<ReceiptDetailEditDTO, ElectronicBookEditDTO> ebookMap;
		/// <summary>
		/// Links each row built by BuildReceiptInfos to its stored receipt_detail, so a rebuilt
		/// Exception receipt can keep its original LINE_ID.
		/// </summary>
		Dictionary<FlexVendorReceiptDTO, receipt_detail> orgDataMap;
		SCM.RoleManage.DTO.WHConfigQueryDTO _whModel;

		/// <summary>
		/// Candidate electronic-book rows for the SKUs being processed; GenerateDetail chooses from
		/// this list by SKU.
		/// </summary>
		List<SCM.WMS7.Model.Models.electronic_book> EBooks { get; set; }
		SCM.WMS7.Model.Models.electronic_book _flexEbook;
		/// <summary>
		/// Fallback electronic book that carries only the FLEX owner id. It is created once and
		/// reused, so the reference comparison in GenerateDetail's catch block can tell whether the
		/// fallback was chosen. GenerateDetail checks that the FLEX owner exists before its first
		/// read here.
		/// </summary>
		SCM.WMS7.Model.Models.electronic_book FlexEbook
		{
			get
			{
				if (_flexEbook == null)
				{
					_flexEbook = new SCM.WMS7.Model.Models.electronic_book
					{
						OWNER_ID = FlexOwner.OWNER_ID
					};
				}
				return _flexEbook;
			}
		}

		public string CreateMode { get; set; }

		List<FlexOpoInfoDTO> _opoInfos;
		/// <summary>
		/// Never returns null: an unset list reads as empty, so OPO lookups simply find nothing.
		/// </summary>
		public List<FlexOpoInfoDTO> OpoInfos
		{
			get
			{
				if (_opoInfos == null)
				{
					_opoInfos = new List<FlexOpoInfoDTO>();
				}
				return _opoInfos;
			}

			set
			{
				_opoInfos = value;
			}
		}

		List<FlexProjectInfoDTO> _projectnfos;
		public List<FlexProjectInfoDTO> ProjectInfos
		{
			get
			{
				if (_projectnfos == null)
				{
					_projectnfos = new List<FlexProjectInfoDTO>();
				}
				return _projectnfos;
			}
			// Keeps only entries with at least one of the seven PO prefixes, because
			// MatchProjectInfos can match a PO only through those prefixes. For example, an entry
			// with only PO_PREFIX3 set is kept, and one with all seven blank is dropped.
			set
			{
				_projectnfos = value.Where(n => !string.IsNullOrEmpty(n.PO_PREFIX1) ||
													!string.IsNullOrEmpty(n.PO_PREFIX2) ||
													!string.IsNullOrEmpty(n.PO_PREFIX3) ||
													!string.IsNullOrEmpty(n.PO_PREFIX4) ||
													!string.IsNullOrEmpty(n.PO_PREFIX5) ||
													!string.IsNullOrEmpty(n.PO_PREFIX6) ||
													!string.IsNullOrEmpty(n.PO_PREFIX7))
													.ToList();
			}
		}

		/// <summary>
		/// Id shared by the default owner and the default customer.
		/// </summary>
		const String flexId = "FLEX";
		SCM.WMS7.DTO.Other.ReceiptRelatedData relatedData;
		/// <summary>
		/// Suffix counter that GetReceiptId uses when one rebuilt receipt splits into several
		/// groups.
		/// </summary>
		int splitIndex;

		public CreateReceiptProcessor(IWmsWorkContext unity)
		{
		    this.unity = unity;
		    this.crud = unity.Resolve<CrudRepositoryBase>();
		    this.ownerInfo = unity.Resolve<CacheOwnerInfo>();
		    this.sysSetting = unity.Resolve<CacheSysSetting>();
		    this.traderPartnerInfo = unity.Resolve<CacheTradePartner>();
		    this._whModel = CommonMethod.GetWh(unity);
		    // Loads and caches the rows of the receipt registered through SetReceiptId; every
		    // Receipt* property reads from it.
		    this.relatedData = new SCM.WMS7.DTO.Other.ReceiptRelatedData(this.crud);
		}

		/// <summary>
		/// Read through the owner cache on every access; null when no owner has the FLEX id.
		/// </summary>
		public owner FlexOwner
		{
			get
			{
				return this.ownerInfo.GetOwner(flexId);
			}
		}

		/// <summary>
		/// Loaded by primary key and kept in flexCustomer; a null result is queried again on the
		/// next read.
		/// </summary>
		public customer FlexCustomer
		{
			get
			{
				if (flexCustomer == null)
				{
					flexCustomer = crud.GetByID<customer>(new object[] { flexId });
				}
				return flexCustomer;
			}
		}

		List<string> _validPOPrefixs;
		/// <summary>
		/// Comma-separated prefixes from setting SYS-WS-10001, read once. A missing or empty value
		/// gives an empty list, and IsValidPOPrefix is then always false. Entries are not trimmed,
		/// so "4500, 4600" yields "4500" and " 4600".
		/// </summary>
		public List<string> ValidPOPrefixs
		{
			get
			{
				if (_validPOPrefixs == null)
				{
					var settingInfo = sysSetting.GetSetting("SYS-WS-10001");
					_validPOPrefixs = (settingInfo != null && !string.IsNullOrEmpty(settingInfo.VALUE)) ? settingInfo.VALUE.Split(',').ToList() : new List<string>();
					LogEx.LogInfo("设置前缀信息：" + JsonConvert.JsonSerializer(_validPOPrefixs));
				}
				return _validPOPrefixs;
			}
		}

		/// <summary>
		/// True when rebuilding an existing receipt; CheckDeliveryDate then skips the delivery-date
		/// comparison.
		/// </summary>
		public bool IsNotNeedMatchDeliveryDate
		{
			get
			{
				return Receipt != null;
			}
		}

		public bool IsCreateReceipt
		{
			get
			{
				return Receipt == null;
			}
		}

		/// <summary>
		/// True only when rebuilding a receipt flagged Exception; GenerateReceiptDetail then keeps
		/// each line's original LINE_ID.
		/// </summary>
		public bool SupportReceived
		{
			get
			{
				return !IsCreateReceipt && IsExceptionReceipt();
			}
		}

		private const string SMTFlag = "SMT";

		/// <summary>
		/// Null until SetReceiptId registers an existing receipt; IsCreateReceipt and the
		/// create-versus-rebuild branches throughout the class depend on this value.
		/// </summary>
		public SCM.WMS7.Model.Models.receipt Receipt
		{
			get
			{
				return this.relatedData.GetOrder();
			}
		}

		public SCM.WMS7.Model.Models.receipt_udf ReceiptUdf
		{
			get
			{
				return this.relatedData.GetUdf();
			}
		}

		public SCM.WMS7.Model.Models.receipt_transport ReceiptTransport
		{
			get
			{
				return this.relatedData.GetTransports();
			}
		}

		public SCM.WMS7.Model.Models.receipt_trade_partner ReceiptTradePartner
		{
			get
			{
				return this.relatedData.GetPartner();
			}
		}

		public SCM.WMS7.Model.Models.receipt_arrival ReceiptArrival
		{
			get
			{
				return this.relatedData.GetReceiptArrival();
			}
		}

		/// <summary>
		/// Replaces EBooks with every electronic-book row whose SKU_ID is in the list, across all
		/// owners.
		/// </summary>
		public void SetEBookSkuIds(List<string> skuIds)
		{
			EBooks = crud.GetByQuery<SCM.WMS7.Model.Models.electronic_book>(n => skuIds.Contains(n.SKU_ID));
		}

		/// <summary>
		/// An empty owner falls back to the all-owner query; otherwise only rows of that owner are
		/// loaded.
		/// </summary>
		public void SetEBookSkuIds(string ownerId, List<string> skuIds)
		{
			if (string.IsNullOrEmpty(ownerId))
			{
				SetEBookSkuIds(skuIds);
				return;
			}
			EBooks = crud.GetByQuery<SCM.WMS7.Model.Models.electronic_book>(n => n.OWNER_ID == ownerId && skuIds.Contains(n.SKU_ID));
		}

		/// <summary>
		/// Creates fresh dataMap and ebookMap, the only places those maps are created;
		/// GenerateDetail adds to them and Exceute reads them.
		/// </summary>
		private void Reset()
		{
			ebookMap = new Dictionary<ReceiptDetailEditDTO, ElectronicBookEditDTO>();
			dataMap = new Dictionary<ReceiptDetailEditDTO, FlexVendorReceiptDTO>();
		}

		public ReceiptDetailEditDTO GenerateDetail(FlexVendorReceiptDTO receiptInfo)
		{
			// The checks run in this order, and the first failure throws; a duplicate vendor
			// invoice is rejected before any electronic book is chosen.
			CheckDefaultFLEXOwnerExist();
			CheckDefaultFLEXCustomerExist();
			CheckQty(receiptInfo);
			CheckVendorExists(receiptInfo.VENDOR_ID);
			CheckCarrierExists(receiptInfo.CARRIER_ID);
			CheckVendorInvoiceUnqiue(receiptInfo.VENDOR_ID, receiptInfo.LOT_ATTR07);
			SCM.WMS7.Model.Models.electronic_book ebook = null;
			FlexProjectInfoDTO projectInfo = null;
			FlexOpoInfoDTO opoInfo = null;

			// Matches electronic books by SKU, ignoring case. Exactly one match is used directly.
			// Several matches go to project disambiguation. No match falls to the FLEX fallback
			// when creating a receipt, or to an error when rebuilding one.
			var result = EBooks.Where(n => n.SKU_ID.ToUpper() == receiptInfo.SKU_ID.ToUpper()).ToList();
			if (result.Count == 1)
			{
				ebook = result.First();
			}
			else if (result.Count > 1)
			{
				// ownerId is null on create, so project infos of every segment are considered.
				var projectInfos = MatchProjectInfos(receiptInfo, ownerId);
				if (projectInfos.Count == 1)
				{
					var projectInfo2 = projectInfos.First();
					//项目名称不能为空，如果为空，则无法判断org由谁来决定，所以需要排除此种情况
					if (!string.IsNullOrEmpty(projectInfo2.FLEX_PROJECT_NAME))
					{
						// Requires the book's owner to equal the project's SEGMENT and
						// EBOOK_PROJECT to equal FLEX_PROJECT_NAME, ignoring case. For example,
						// books for SKU "A1" under owners X and Y, with project segment "Y" and
						// name "P", select Y's book if its project is "p". Any count other than
						// one leaves ebook null.
						var tempResult = result.Where(n => n.OWNER_ID.ToUpper() == projectInfo2.SEGMENT.ToUpper() &&
						!string.IsNullOrEmpty(n.EBOOK_PROJECT) &&
						n.EBOOK_PROJECT.ToUpper() == projectInfo2.FLEX_PROJECT_NAME.ToUpper()).ToList();
						if (tempResult.Count == 1)
						{
							ebook = tempResult.First();
						}
					}
				}
			}
			LogEx.LogInfo("查询EBook：" + JsonConvert.JsonSerializer(ebook));
			if (ebook != null)
			{

				// A PO number is required unless the receipt's R_UDF4 holds the value
				// GenerateReceipt writes for no-PO receipts, or the row itself is marked
				// NO_PO_IMPORTED "Y".
				if (!"是".Equals(ReceiptUdf?.R_UDF4)
					&& receiptInfo.NO_PO_IMPORTED != "Y")
				{
					if (string.IsNullOrEmpty(receiptInfo.EXTERNAL_RECEIPT_ID?.Trim()))
					{
						throw new BusinessException(C.R("PO限制不能为空"));
					}
				}

				if (!string.IsNullOrEmpty(receiptInfo.EXTERNAL_RECEIPT_ID))
				{
					// Looks up the OPO line by SKU and PO number, ignoring case and skipping
					// entries with a blank item code or order.
					opoInfo = OpoInfos.Where(w => !string.IsNullOrEmpty(w.OPO_ITEM_CODE) && !string.IsNullOrEmpty(w.OPO_ORDER)).FirstOrDefault(n =>
													 n.OPO_ITEM_CODE.ToUpper() == receiptInfo.SKU_ID.ToUpper() &&
													 n.OPO_ORDER.ToUpper() == receiptInfo.EXTERNAL_RECEIPT_ID.ToUpper());
					bool flag = true;
					// When the existing receipt has any R_UDF4 value and no OPO line matched, the
					// PO-prefix check is skipped.
					if (!string.IsNullOrEmpty(ReceiptUdf?.R_UDF4) && opoInfo == null)
					{
						flag = false;
					}
					if (receiptInfo.NO_PO_IMPORTED != "Y" && flag)
					{
						CheckOpoInfo(receiptInfo, opoInfo);
					}

					// Runs even for NO_PO_IMPORTED rows; it returns at once when no OPO line
					// matched.
					CheckDeliveryDate(receiptInfo, opoInfo);
				}
			}
			else if (IsCreateReceipt)
			{
				// New receipt with no matching electronic book: the line goes to the FLEX owner
				// with no project or OPO data.
				ebook = FlexEbook;
				opoInfo = null;
				projectInfo = null;
			}
			else
			{
				// Rebuild with no matching electronic book: the error names the owner when one is
				// known, then the SKU.
				string info = null;

				if (!string.IsNullOrEmpty(ownerId))
				{
					info = $"{C.R("OWNER_ID")}[{ownerId}]";
				}
				else
				{
					info = string.Empty;
				}

				info += string.Format(C.R("Processor_Customized_Jalvovik_000015"), C.R("SKU_ID"), receiptInfo.SKU_ID);

				throw new BusinessException(info);

			}

			CheckOwnerExist(ebook.OWNER_ID);
			try
			{
				CheckSkuExist(ebook.OWNER_ID, receiptInfo.SKU_ID);
			}
			catch (BusinessException ex)
			{
				// Only the FLEX fallback on a new receipt may auto-create a missing SKU; any other
				// missing SKU rethrows the original error.
				if (ebook == FlexEbook && IsCreateReceipt && ownerInfo.GetSku(ebook.OWNER_ID, receiptInfo.SKU_ID) == null)
				{
					receiptInfo = CreateSku(receiptInfo);
					ex = null;
				}
				if (ex != null)
				{
					throw ex;
				}
			}
			// GenerateReceiptDetail returns a new instance each time, so these Add calls cannot
			// collide on keys.
			var result2 = GenerateReceiptDetail(receiptInfo, ebook, projectInfo, opoInfo);
			dataMap.Add(result2, receiptInfo);
			ebookMap.Add(result2, WmsAutoMapper.Mapper.Map<SCM.WMS7.Model.Models.electronic_book, ElectronicBookEditDTO>(ebook));
			LogEx.LogInfo("组织订单明细：" + JsonConvert.JsonSerializer(result2));
			return result2;
		}

		/// <summary>
		/// Creates the missing SKU under the FLEX owner (SkuService.SaveSku with its defaults, named
		/// by its id) and makes it known to the owner cache; a rejected save is a business error.
		/// </summary>
		private FlexVendorReceiptDTO CreateSku(FlexVendorReceiptDTO receiptInfo)
		{
			var ownerId = FlexEbook.OWNER_ID;
			var errors = unity.Resolve<SCM.WMS7.Service.IService.ISkuService>().SaveSku(new List<SkuEditDTO>
			{
				new SkuEditDTO { OWNER_ID = ownerId, SKU_ID = receiptInfo.SKU_ID, SKU_NAME = receiptInfo.SKU_ID }
			});
			if (errors != null && errors.Count > 0)
			{
				// The message is the last item of each error entry that is a List<object>, joined
				// by commas.
				throw new BusinessException(string.Join(",", errors.OfType<List<object>>().Select(n => n.LastOrDefault())));
			}
			// Registers the SKU in the owner cache, so later GetSku calls in this run find it.
			ownerInfo.AddSkus(ownerId, new[] { receiptInfo.SKU_ID });
			return receiptInfo;
		}

		private void CheckVendorInvoiceUnqiue(string vendorId, string invoice)
		{
			if (string.IsNullOrEmpty(invoice))
			{
				//没有发票号，则无需检查唯一性
				return;
			}
			LogEx.LogInfo($"检查vendorId & invoice");
			List<receipt_detail_lot> lots = null;
			// When rebuilding, lots of the receipt being replaced are excluded, so its own invoice
			// does not count as a duplicate.
			if (Receipt == null)
			{
				lots = crud.GetByQuery<receipt_detail_lot>(n => n.LOT_ATTR07 == invoice);
			}
			else
			{
				lots = crud.GetByQuery<receipt_detail_lot>(n => n.LOT_ATTR07 == invoice && n.RECEIPT_ID != Receipt.RECEIPT_ID);
			}

			if (lots.Count > 0)
			{
				// Builds a search over the (RECEIPT_ID, LINE_ID) pairs of the lots that have the
				// same invoice.
				var searchParams = CommonMethod.BuildKeyOrGroupSearchParameters(lots, (string field, receipt_detail_lot d) =>
				{
					if (field == "RECEIPT_ID")
					{
						return d.RECEIPT_ID;
					}
					return d.LINE_ID;
				}, false, "RECEIPT_ID", "LINE_ID");
				searchParams.QueryModel.Items.Add(new ConditionItem
				{
					Field = "VENDOR_ID",
					Value = vendorId
				});
				// Only existence matters, so a single row is fetched; a hit names that receipt and
				// line in the error.
				searchParams.PageInfo.PageSize = 1;
				var detail = crud.GetByPage<receipt_detail>(searchParams).ToList().FirstOrDefault();
				if (detail != null)
				{
					throw new BusinessException(string.Format(C.R("Processor_Customized_TorleRo_000016"), C.R("VENDOR_ID"), vendorId, C.R("INVOICE_NO"), invoice, C.R("RECEIPT_ID"), detail.RECEIPT_ID, C.R("LINE_ID"), detail.LINE_ID));
				}
			}
		}

		public List<FlexVendorReceiptDTO> BuildReceiptInfos()
		{
			// The receipt must exist, be flagged Exception or Unknown, and have status New or
			// Arrival before its lines are read.
			CheckExistReceipt();
			CheckReceiptType();
			CheckReceiptStatus();
			var details = this.relatedData.GetDetails();
			var config_ReceiptModeSettings = this.relatedData.GetDetails();
			var partner = this.relatedData.GetPartner();
			var dataSouce = new List<FlexVendorReceiptDTO>();
			this.orgDataMap = new Dictionary<FlexVendorReceiptDTO, receipt_detail>();
			var allSkuIds = new List<string>();
			foreach (var item in details)
			{
				var lotDetail = relatedData.GetDetailLot(item.LINE_ID);
				var udf = relatedData.GetDetailUdf(item.LINE_ID);
				// Vendor and carrier come from the header trade partner and are the same for every
				// line.
				var mapData = new FlexVendorReceiptDTO
				{
					EXTERNAL_RECEIPT_ID = item.EXTERNAL_RECEIPT_ID,
					SKU_ID = item.SKU_ID,
					EXPECTED_QTY = item.EXPECTED_QTY,
					UNIT_PRICE = item.UNIT_PRICE,
					VENDOR_ID = partner.VENDOR_ID,
					CARRIER_ID = partner.CARRIER_ID
				};
				if (lotDetail != null)
				{
					// The lot's LOT_ATTR15 becomes EXTERNAL_RECEIPT_ID2, the reverse of the
					// mapping in GenerateReceiptDetail.
					mapData.EXTERNAL_RECEIPT_ID2 = lotDetail.LOT_ATTR15;
					mapData.LOT_ATTR07 = lotDetail.LOT_ATTR07;
					mapData.LOT_ATTR13 = lotDetail.LOT_ATTR13;
				}
				if (udf != null)
				{
					mapData.RD_UDF4 = udf.RD_UDF4;
					mapData.RD_UDF6 = udf.RD_UDF6;
					mapData.RD_UDF7 = udf.RD_UDF7;
					mapData.RD_UDF8 = udf.RD_UDF8;
					mapData.RD_UDF9 = udf.RD_UDF9;
				}
				dataSouce.Add(mapData);
				orgDataMap.Add(mapData, item);
				if (!allSkuIds.Contains(item.SKU_ID))
				{
					allSkuIds.Add(item.SKU_ID);
				}
			}

			// Only Exception receipts restrict electronic books to their own owner; Unknown
			// receipts (FLEX-owned, per Exceute) search all owners.
			if (IsExceptionReceipt())
			{
				ownerId = Receipt.OWNER_ID;
			}

			SetEBookSkuIds(ownerId, allSkuIds);
			return dataSouce;
		}

		public void SetReceiptId(string receiptId)
		{
			// Registering an id that exists makes Receipt non-null, which switches the processor
			// to rebuild mode.
			relatedData.Register(receiptId, null, null, null);
		}

		public void Exceute(List<ReceiptDetailEditDTO> vendorReceiptDetails)
		{
			// An empty list returns without opening a transaction or saving anything.
			if (vendorReceiptDetails == null || vendorReceiptDetails.Count == 0)
			{
				return;
			}
			var defaultRuleSettings = new Dictionary<ReceiptDetailEditDTO, List<data_default_rule_setting>>();
			var ownerDetailDic = new Dictionary<string, List<ReceiptDetailEditDTO>>();
			var skuIds = vendorReceiptDetails.Select(n => n.SKU_ID).ToArray();
			// Replaces EBooks with rows for these SKUs across all owners, dropping any owner
			// filter applied earlier.
			EBooks = crud.GetByQuery<SCM.WMS7.Model.Models.electronic_book>(n => skuIds.Contains(n.SKU_ID));
			LogEx.LogInfo($"Ebooks明细：{JsonConvert.JsonSerializer(EBooks)}");
			var skuDic = new Dictionary<string, List<string>>();
			var vendorIds = new HashSet<string>();
			// Runs before grouping, so LOT_ATTR01 is filled before SMTSetting inspects it.
			SetSMTHTInfo(vendorReceiptDetails);
			foreach (var item in vendorReceiptDetails)
			{
				// A group is owner, upper-cased vendor and the source row's carrier. For example,
				// vendors "v1" and "V1" with the same owner and carrier land in one group and
				// become one receipt. A detail not produced by GenerateDetail has no dataMap entry
				// and throws.
				var key = CommonMethod.GenerateUniqueKey(item.OWNER_ID, item.VENDOR_ID.ToUpper(), dataMap[item].CARRIER_ID);
				if (!ownerDetailDic.ContainsKey(key))
				{
					ownerDetailDic.Add(key, new List<ReceiptDetailEditDTO>());
				}
				ownerDetailDic[key].Add(item);
				//处理字段
				if (!skuDic.ContainsKey(item.OWNER_ID))
				{
					skuDic.Add(item.OWNER_ID, new List<string>());
				}
				if (!skuDic[item.OWNER_ID].Contains(item.SKU_ID))
				{
					skuDic[item.OWNER_ID].Add(item.SKU_ID);
				}

				if (!vendorIds.Contains(item.VENDOR_ID))
				{
					vendorIds.Add(item.VENDOR_ID);
				}
			}

			//获取供应商信息
			if (vendorIds.Count > 0)
			{
				// Loaded here because GenerateReceipt matches each group's vendor against this
				// list, ignoring case.
				this.vendors = crud.GetByQuery<SCM.WMS7.Model.Models.vendor>(n => vendorIds.Contains(n.VENDOR_ID));
			}

			LogEx.LogInfo("组织保存订单自定义信息");
			var ownerIds = skuDic.Keys.ToArray();
			// Loads owner settings and SKU, rule and UDF data into the owner cache before the
			// per-detail lookups below read them.
			ownerInfo.AddOwnerRpSettings(ownerIds);
			ownerInfo.AddOwnerOpSettings(ownerIds);
			foreach (var skuItem in skuDic)
			{
				ownerInfo.AddSkus(skuItem.Key, skuItem.Value.ToArray());
				ownerInfo.AddSkuRules(skuItem.Key, skuItem.Value.ToArray());
				ownerInfo.AddSkuUdfs(skuItem.Key, skuItem.Value.ToArray());
			}
			var orders = new List<ReceiptEditDTO>();
			var defalutRuleProcessor = unity.Resolve<DataDefaultRuleInboundDetailProcessor>();
			var owners = new List<SCM.WMS7.Model.Models.owner>();
			foreach (var ownerId in ownerIds)
			{
				owners.Add(ownerInfo.GetOwner(ownerId));
			}
			foreach (var item in ownerDetailDic)
			{
				var ownerId = item.Value.First().OWNER_ID;
				var ownerInfo2 = ownerInfo.GetOwner(ownerId);
				// Default rules are set up per group for that owner and the CUSTOMSDECLARATION
				// scope, limited to the three listed tables.
				defalutRuleProcessor.Init(ownerId, "CUSTOMSDECLARATION");

				defalutRuleProcessor.SetConstraintsTableNames(new List<string> { "SKU", "RECEIPT_DETAIL", "ELECTRONIC_BOOK" });

				foreach (var vendorReceiptDetail in item.Value)
				{
					SkuEditDTO sku = null;
					//总闸Sku
					var mastarSku = ownerInfo.GetSku(vendorReceiptDetail.OWNER_ID, vendorReceiptDetail.SKU_ID);
					if (mastarSku != null)
					{
						sku = WmsAutoMapper.Mapper.Map<SCM.WMS7.Model.Models.sku, SkuEditDTO>(mastarSku);
						var master_sku_rule = ownerInfo.GetSkuRule(vendorReceiptDetail.OWNER_ID, vendorReceiptDetail.SKU_ID);
						if (master_sku_rule != null)
						{
							WmsAutoMapper.Mapper.Map(master_sku_rule, sku);
						}

						var master_sku_udf = ownerInfo.GetSkuUdf(vendorReceiptDetail.OWNER_ID, vendorReceiptDetail.SKU_ID);
						if (master_sku_udf != null)
						{
							WmsAutoMapper.Mapper.Map(master_sku_udf, sku);
						}
					}

					defalutRuleProcessor.SetEBookData(ebookMap[vendorReceiptDetail]);
					defalutRuleProcessor.SetSkuData(sku);
					defalutRuleProcessor.SetReceiptDetailData(vendorReceiptDetail);
					// The settings are computed from the e-book, SKU and detail data given just
					// above, then applied to the detail in place.
					defaultRuleSettings.Add(vendorReceiptDetail, defalutRuleProcessor.GetDefaultSetting());
					CommonMethod.SetDataDefault(vendorReceiptDetail, defaultRuleSettings[vendorReceiptDetail]);
				}

				BargeSetting(item.Value);
				// SMTSetting only aligns RD_UDF2 and RD_UDF3 and returns null, so udf is created
				// on demand by each flag below.
				var udf = SMTSetting(item.Value);
				var errorstr = string.Empty;
				// FLEX-owned groups are flagged Unknown; any other group missing required fields
				// is flagged Exception. A group never gets both flags here, and these are the two
				// flags CheckReceiptType accepts for a later rebuild.
				if (ownerId == FlexOwner.OWNER_ID)
				{
					if (udf == null)
					{
						udf = new UDFSettingDTO();
					}

					udf.UDF20 = UnknownFlag;
				}
				else if (IsExceptionReceipt(item.Value, out errorstr))
				{
					if (udf == null)
					{
						udf = new UDFSettingDTO();
					}
					udf.UDF19 = $"Exception:{errorstr}";
					// The Exception text is capped at 500 characters.
					if (udf.UDF19.Length > 500)
					{
						udf.UDF19 = udf.UDF19.Substring(0, 500);
					}
				}
				if (IsInventoryReceipt(item.Value))
				{
					if (udf == null)
					{
						udf = new UDFSettingDTO();
					}
					udf.UDF14 = "Inventory";
				}
				// Distinct non-empty PO numbers become the header remark, capped at 300
				// characters; for example, P1, P1 and P2 give "P1,P2".
				var remarkInfos = item.Value.Select(n => n.EXTERNAL_RECEIPT_ID).Where(n => !string.IsNullOrEmpty(n)).Distinct().ToList();
				if (remarkInfos.Count > 0)
				{
					if (udf == null)
					{
						udf = new UDFSettingDTO();
					}
					udf.REMARK = string.Join(",", remarkInfos);

					if (udf.REMARK.Length > 300)
					{
						udf.REMARK = udf.REMARK.Substring(0, 300);
					}
				}
				var rdRemarkInfos = item.Value.Select(n => n.RD_REMARK).Where(n => !string.IsNullOrEmpty(n)).Distinct().ToList();
				if (rdRemarkInfos.Count > 0)
				{
					// Line remarks are moved into header UDF10, capped at 100 characters, and
					// cleared on every line of the group.
					item.Value.ForEach(n => n.RD_REMARK = null);
					if (udf == null)
					{
						udf = new UDFSettingDTO();
					}
					udf.UDF10 = string.Join(",", rdRemarkInfos);
					if (udf.UDF10.Length > 100)
					{
						udf.UDF10 = udf.UDF10.Substring(0, 100);
					}
				}

				if (!IsCreateReceipt)
				{
					if (udf == null)
					{
						udf = new UDFSettingDTO();
					}
					// An old R_UDF19 that already contains "(" is appended after the new text, and
					// the result is cut to 100 characters.
					if (!string.IsNullOrEmpty(ReceiptUdf.R_UDF19) && ReceiptUdf.R_UDF19.Contains("("))
					{
						udf.UDF19 = $"{udf.UDF19};{ReceiptUdf.R_UDF19}";
						if (udf.UDF19.Length > 100)
						{
							udf.UDF19 = udf.UDF19.Substring(0, 100);
						}
					}
					else
					{
						if (string.IsNullOrEmpty(udf.UDF19))
						{
							// Otherwise, old R_UDF14, R_UDF20 and R_UDF19 are joined in
							// parentheses, followed by the current month, day, hour and minute.
							// This part is capped at 100 characters, and the whole of UDF19 at
							// 500.
							udf.UDF19 = string.Format(MergeUdf(100, "(", $") {DateTime.Now.ToString("MMddHHmm")}", ReceiptUdf.R_UDF14, ReceiptUdf.R_UDF20, ReceiptUdf.R_UDF19));
						}
						else
						{
							udf.UDF19 = $"{udf.UDF19};{string.Format(MergeUdf(100, "(", $") {DateTime.Now.ToString("MMddHHmm")}", ReceiptUdf.R_UDF14, ReceiptUdf.R_UDF20, ReceiptUdf.R_UDF19))}";
						}
						if (udf.UDF19.Length > 500)
						{
							udf.UDF19 = udf.UDF19.Substring(0, 500);
						}
					}
					// The old header UDF is copied with R_UDF14, R_UDF19, R_UDF20 and RECEIPT_ID
					// blanked, since those fields are folded into UDF19 above, and then combined
					// with udf by CommonMethod.MapData using the R_ prefix.
					var orgUdf = WmsAutoMapper.Mapper.Map<receipt_udf, ReceiptUdfEditDTO>(ReceiptUdf);
					orgUdf.R_UDF14 = null;
					orgUdf.R_UDF19 = null;
					orgUdf.R_UDF20 = null;
					orgUdf.RECEIPT_ID = null;
					udf = CommonMethod.MapData(orgUdf, udf, null, "R_", true);
				}

				var order = GenerateReceipt(udf, item.Value);
				orders.Add(order);
			}

			LogEx.LogInfo("组织保存订单自定义信息结束");
			var unitOfWork = unity.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
			// Deletions, saves and the arrival step all run inside this one transaction; any
			// exception rolls all of it back.
			var transaction = unitOfWork.DataContext.Database.BeginTransaction();
			var service = unity.Resolve<InboundInfoService>();
			try
			{
				if (!IsCreateReceipt)
				{
					LogEx.LogInfo($"开始保存订单");
					// Child rows go first and the receipt header last, after a separate Commit;
					// both Commits happen inside the transaction opened above.
					crud.Delete<receipt_arrival>(new object[] { Receipt.RECEIPT_ID });
					crud.Delete<receipt_transport>(new object[] { Receipt.RECEIPT_ID });
					crud.Delete<receipt_trade_partner>(new object[] { Receipt.RECEIPT_ID });
					crud.Delete<receipt_udf>(new object[] { Receipt.RECEIPT_ID });
					crud.Delete<receipt_process>(new object[] { Receipt.RECEIPT_ID });

					foreach (var detail in relatedData.GetDetails())
					{
						var udf = relatedData.GetDetailUdf(detail.LINE_ID);
						if (udf != null)
						{
							crud.Delete(udf);
						}

						var detailLot = relatedData.GetDetailLot(detail.LINE_ID);
						if (detailLot != null)
						{
							crud.Delete(detailLot);
						}
						crud.Delete(detail);
					}

					foreach (var process in   relatedData.GetAllProcess())
					{
						crud.Delete(process);
					}
					unitOfWork.Commit();
					crud.Delete<SCM.WMS7.Model.Models.receipt>(new object[] { Receipt.RECEIPT_ID });
					unitOfWork.Commit();
					// Rebuilt receipts keep the original creator and creation date.
					service.CreateOperateInfo = new OperateInfo { UserId = Receipt.CREATED_BY, Date = Receipt.CREATED_DATE.GetValueOrDefault() };
					service.SkuCountByDetails = true;
				}
				var result = service.SaveReceipt("", orders.Cast<object>().ToList(), unity);
				if (result.Count > 0)
				{
					// SaveReceipt reports failures as lists; the second item of the first list is
					// used as the error message.
					var strings = result[0] as List<object>;
					throw new BusinessException(strings[1].ToString());
				}

				// A replaced receipt that was already in Arrival status is moved to arrival again,
				// one key per comma-separated part of its id.
				if (!IsCreateReceipt && Receipt.RECEIPT_STATUS_SC == ReceiptStatus.Arrival)
				{
					var receiptIds = Receipt.RECEIPT_ID.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList().Select(s => new object[] { s }).ToList();
					var arrivalMessage = service.ArrivalReceipt(receiptIds, unity);
					if (!string.IsNullOrEmpty(arrivalMessage))
					{
						throw new BusinessException(arrivalMessage);
					}
				}
				LogEx.LogInfo("保存订单结束");
				transaction.Commit();
				//自动分配定时作业，发消息给adapter
				AppServiceCommon.SendMessage(unity);
				return;
			}
			catch (Exception ex)
			{
				transaction.Rollback();
				throw ex;
			}
			finally
			{
				if (transaction != null)
				{
					transaction.Dispose();
				}
			}
		}

		private void SetSMTHTInfo(List<ReceiptDetailEditDTO> details)
		{
			if (details == null || !details.Any())
			{
				return;
			}
			LogEx.LogInfo("设置SMTHT");
			// Only lines with a blank LOT_ATTR01 are considered, and only if their owner has
			// OWNER_UDF1 "SMT".
			var skus = details.Where(w => string.IsNullOrEmpty(w.LOT_ATTR01)).ToList();
			if (!skus.Any())
				return;

			var ownerids = skus.Select(s => s.OWNER_ID).Distinct().ToList();
			this.ownerInfo.AddOwners(ownerids.ToArray());
			ownerids = this.ownerInfo.GetOwners(ownerids).Where(w => w.OWNER_UDF1 == SMTFlag).Select(s => s.OWNER_ID).ToList();
			if (ownerids.Any())
			{
				var host = string.Empty;
				SCM.WMS7.Model.Models.owner_work_setting host_setting = CacheMethod.GetSetting("SYS-WS-10002", null, this.unity);
				if (host_setting != null && !string.IsNullOrEmpty(host_setting.VALUE))
				{
					host = host_setting.VALUE;
				}
				// The remote host from SYS-WS-10002 is mandatory once any SMT owner is involved; a
				// missing host throws a plain Exception.
				if (string.IsNullOrEmpty(host))
				{
					throw new Exception(C.R("Processor_Customized_TorleRo_000017"));
				}

				skus = skus.Where(w => ownerids.Contains(w.OWNER_ID)).ToList();
				var partnos = skus.Select(s => s.SKU_ID).Distinct().ToList();

				var queryParam = new SearchParameters();
				queryParam.QueryModel.Items.Add(new ConditionItem { Field = "PN", Method = QueryMethod.In, Value = partnos.ToArray() });
				queryParam.QueryModel.Items.Add(new ConditionItem { Field = "Segment", Method = QueryMethod.In, Value = ownerids.ToArray() });

				// A single remote query covers all part numbers and SMT owners; its results are
				// matched back to lines by PN.
				var query_result = WSClient.GetInstance(host).SearchSMTHTDatas(queryParam, _whModel);

				foreach (var item in skus)
				{
					if (string.IsNullOrEmpty(item.LOT_ATTR01))
					{
						var infoes = query_result.Where(f => f.PN == item.SKU_ID).ToList();
						if (infoes != null && infoes.Any())
						{
							//   (SMT SMT HT)  (SMT HT UDF1 SMT HT UDF2 SMT HT UDF3 SMT HT UDF4 SMT HT UDF5)
							var smt_ht_udf = string.Format("{0} {1} {2} {3} {4} {5} {6}"
																	, string.Join(" ", infoes.Select(s => s.SMT).Distinct().OrderBy(o => o).ToArray())
																	, string.Join(" ", infoes.Select(s => s.HT).Distinct().OrderBy(o => o).ToArray())
																	, string.Join(" ", infoes.Select(s => s.SMT_HT_UDF1).Distinct().OrderBy(o => o).ToArray())
																	, string.Join(" ", infoes.Select(s => s.SMT_HT_UDF2).Distinct().OrderBy(o => o).ToArray())
																	, string.Join(" ", infoes.Select(s => s.SMT_HT_UDF3).Distinct().OrderBy(o => o).ToArray())
																	, string.Join(" ", infoes.Select(s => s.SMT_HT_UDF4).Distinct().OrderBy(o => o).ToArray())
																	, string.Join(" ", infoes.Select(s => s.SMT_HT_UDF5).Distinct().OrderBy(o => o).ToArray())).Trim();
							if (!string.IsNullOrEmpty(smt_ht_udf))
							{
								if (smt_ht_udf.Length > 50)
								{
									smt_ht_udf = smt_ht_udf.Substring(0, 50);
								}

								item.LOT_ATTR01 = smt_ht_udf;
							}
						}
					}
				}
			}

			LogEx.LogInfo("设置SMTHT完成");

		}

		private string MergeUdf(int maxLength, string prefix, string suffix, params string[] subStr)
		{
			// Returns an empty string, without prefix or suffix, when all parts are empty.
			var subStrs = subStr.Where(n => !string.IsNullOrEmpty(n)).ToList();
			if (subStrs.Count == 0)
			{
				return string.Empty;
			}
			if (prefix == null)
			{
				prefix = string.Empty;
			}
			if (suffix == null)
			{
				suffix = string.Empty;
			}
			// The prefix and suffix count toward the limit. For example, with 100, "(" and the
			// 10-character suffix built in Exceute, at most 89 characters of joined text remain.
			maxLength = maxLength - (prefix.Length + suffix.Length);
			var info = string.Join(",", subStrs);
			if (info.Length > maxLength)
			{
				info = info.Substring(0, maxLength);
			}
			return prefix + info + suffix;
		}

		const string ExceptionFlag = "Exception";
		const string UnknownFlag = "Unknown";
		/// <summary>
		/// True when R_UDF19 contains "Exception" anywhere, as in the "Exception:..." text written
		/// by Exceute.
		/// </summary>
		private bool IsExceptionReceipt()
		{
			var udf19 = ReceiptUdf?.R_UDF19;
			return !string.IsNullOrEmpty(udf19) && udf19.IndexOf(ExceptionFlag) >= 0;
		}

		private bool IsUnknownReceipt()
		{
			var r_udf20 = ReceiptUdf?.R_UDF20;
			// The test is reversed: R_UDF20 must be a non-empty substring of "Unknown", so
			// "Unknown" and "Unk" both pass.
			return !string.IsNullOrEmpty(r_udf20) && UnknownFlag.IndexOf(r_udf20) >= 0;
		}

		private bool IsExceptionReceipt(List<ReceiptDetailEditDTO> details, out string errorstr)
		{
			errorstr = string.Empty;
			//RD_UDF4不能为空 LOTATTR13不能为空 LOTATTR=07不能为空 UnitPrice不能为空 ExternalReceiptID不能为空
			if (details.Any(n => string.IsNullOrEmpty(n.LOT_ATTR13) || string.IsNullOrEmpty(n.LOT_ATTR07) || !n.UNIT_PRICE.HasValue || string.IsNullOrEmpty(n.EXTERNAL_RECEIPT_ID) || string.IsNullOrEmpty(n.RD_UDF4)))
			{
				if (details.Any(n => string.IsNullOrEmpty(n.LOT_ATTR13)))
				{
					errorstr += C.R("Processor_Customized_TorleRo_000018");
				}

				if (details.Any(n => string.IsNullOrEmpty(n.LOT_ATTR07)))
				{
					errorstr += C.R("Processor_Customized_TorleRo_000019");
				}

				if (details.Any(n => !n.UNIT_PRICE.HasValue && n.UNIT_PRICE.GetValueOrDefault() == 0))
				{
					errorstr += C.R("Processor_Customized_TorleRo_000020");
				}

				if (details.Any(n => string.IsNullOrEmpty(n.EXTERNAL_RECEIPT_ID)))
				{
					errorstr += C.R("Processor_Customized_TorleRo_000021");
				}

				if (details.Any(n => string.IsNullOrEmpty(n.RD_UDF4)))
				{
					errorstr += C.R("Processor_Customized_TorleRo_000022");
				}

				// The message is cut at its last comma.
				errorstr = errorstr.Substring(0, errorstr.LastIndexOf(','));
				return true;
			}
			else
			{
				return false;
			}
		}

		private bool IsInventoryReceipt(List<ReceiptDetailEditDTO> details)
		{
			// True when any line lacks one of RD_UDF1, RD_UDF2 or RD_UDF3.
			return details.Any(n => string.IsNullOrEmpty(n.RD_UDF1) || string.IsNullOrEmpty(n.RD_UDF2) || string.IsNullOrEmpty(n.RD_UDF3));
		}

		private UDFSettingDTO SMTSetting(List<ReceiptDetailEditDTO> details)
		{
			UDFSettingDTO result = null;
			// Lines whose LOT_ATTR01 is blank or lacks "SMT". Only a group that mixes them with
			// SMT lines gets the first such line's RD_UDF2 and RD_UDF3 copied to every line. For
			// example, in three lines with one non-SMT line, all three take that line's values.
			var ok = details.Where(n => string.IsNullOrEmpty(n.LOT_ATTR01) || !n.LOT_ATTR01.Contains(SMTFlag)).ToList();
			if (ok.Count > 0 && ok.Count != details.Count)
			{
				var first = ok.First();
				foreach (var item in details)
				{
					item.RD_UDF2 = first.RD_UDF2;
					item.RD_UDF3 = first.RD_UDF3;
				}
			}

			return result;
		}

		private void BargeSetting(List<ReceiptDetailEditDTO> details)
		{
			var barage = "Barge";
			// One line with RD_UDF1 exactly "Barge" marks every line of the group as Barge.
			if (details.Any(n => n.RD_UDF1 == barage))
			{
				foreach (var item in details)
				{
					item.RD_UDF1 = barage;
				}
			}
		}

		private void CheckVendorExists(string vendorId)
		{
			LogEx.LogInfo("检查VENDOR_ID");
			// Vendors are checked against the database; carriers are checked in the trade-partner
			// cache and are optional.
			var result = crud.GetByQuery<vendor>(n => n.VENDOR_ID == vendorId);
			if (result == null || !result.Any())
			{
				throw new BusinessException(string.Format(C.R("Processor_Customized_Jalvovik_000005"), C.R("VENDOR_ID"), vendorId));
			}
		}

		private void CheckCarrierExists(string carrierId)
		{
			if (string.IsNullOrEmpty(carrierId))
			{
				return;
			}
			LogEx.LogInfo("检查CARRIER_ID");
			var carrier = traderPartnerInfo.GetCarrier(carrierId);
			if (carrier == null)
			{
				throw new BusinessException(string.Format(C.R("Processor_Customized_Jalvovik_000005"), C.R("CARRIER_ID"), carrierId));
			}
		}

		private void CheckExistReceipt()
		{
			if (Receipt == null)
			{
				throw new BusinessException(string.Format(C.R("Processor_Customized_Jalvovik_000005"), C.R("RECEIPT_ID"), relatedData.OrderId));
			}
		}

		private void CheckSkuExist(string ownerId, string skuId)
		{
			LogEx.LogInfo($"检查货品：{ownerId},{skuId}");
			var result = ownerInfo.GetSku(ownerId, skuId);
			if (result == null)
			{
				throw new BusinessException(string.Format(C.R("Processor_Customized_Jalvovik_000004"), C.R("OWNER_ID"), ownerId, C.R("SKU_ID"), skuId));
			}
		}

		private void CheckOwnerExist(params string[] ownerIds)
		{
			LogEx.LogInfo($"检查货主：{JsonConvert.JsonSerializer(ownerIds)}");
			foreach (var item in ownerIds)
			{
				var result = ownerInfo.GetOwner(item);
				if (result == null)
				{
					throw new BusinessException(string.Format(C.R("Processor_Customized_TorleRo_000023"), C.R("OWNER_ID"), item));
				}
			}
		}

		private void CheckOpoInfo(FlexVendorReceiptDTO receiptInfo, FlexOpoInfoDTO opoInfo)
		{
			LogEx.LogInfo($"检查OPO：{JsonConvert.JsonSerializer(opoInfo)}");
			LogEx.LogInfo($"检查外部单号前缀：{receiptInfo.EXTERNAL_RECEIPT_ID.ToUpper()}");
			// A PO passes with a matching OPO line or, failing that, with one of the configured
			// prefixes.
			if (opoInfo == null && !IsValidPOPrefix(receiptInfo.EXTERNAL_RECEIPT_ID.ToUpper()))
			{
				throw new BusinessException(C.R("Processor_Customized_TorleRo_000024"));
			}
		}

		private void CheckDeliveryDate(FlexVendorReceiptDTO receiptInfo, FlexOpoInfoDTO opoInfo)
		{
			if (opoInfo == null)
			{
				return;
			}
			if (IsNotNeedMatchDeliveryDate)
			{
				//更新订单的情形
				return;
			}
			LogEx.LogInfo($"检查无效日期，承运商：{receiptInfo.CARRIER_ID}");
			// A carrier with CARRIER_UDF1 "Y" skips the date check; GenerateDetail has already
			// checked that the carrier exists.
			if (!string.IsNullOrEmpty(receiptInfo.CARRIER_ID))
			{
				var carrier = traderPartnerInfo.GetCarrier(receiptInfo.CARRIER_ID);
				if ("Y".Equals(carrier.CARRIER_UDF1))
				{
					//自提不用比较送货日期
					return;
				}
			}
			DateTime deliveryDate = DateTime.Now;
			// RD_UDF8 must parse as a date, and the reference date is OPO_REQ_ETA, or
			// OPO_NEED_DATE when no ETA is set.
			if (!DateTime.TryParse(receiptInfo.RD_UDF8, out deliveryDate))
			{
				throw new BusinessException(string.Format(C.R("Processor_Customized_TorleRo_000025"), C.R("RD_UDF8"), receiptInfo.RD_UDF8));
			}
			if (!opoInfo.OPO_REQ_ETA.HasValue)
			{
				if (!opoInfo.OPO_NEED_DATE.HasValue)
				{
					throw new BusinessException(string.Format(C.R("Processor_Customized_TorleRo_000026"), C.R("opoInfo.OPO_NEED_DATE")));
				}
			}

			//送货日期不能早于请求配送日期
			if (!IsVaildDeliveryDate(deliveryDate, opoInfo.OPO_REQ_ETA.HasValue ? opoInfo.OPO_REQ_ETA.Value : opoInfo.OPO_NEED_DATE.Value))
			{
				throw new BusinessException(string.Format(C.R("Processor_Customized_TorleRo_000027"), opoInfo.OPO_REQ_ETA.HasValue ? C.R("OPO_REQ_ETA") : C.R("OPO_NEED_DATE")));
			}
		}

		private bool IsVaildDeliveryDate(DateTime deliveryDate, DateTime reqDate)
		{
			// Delivery may be up to three days early, counted from midnight: a request at 15:00 on
			// day D accepts anything from 00:00 on day D-3.
			return deliveryDate >= reqDate.AddDays(-3).Date;
		}

		private bool IsValidPOPrefix(string externalReceiptId)
		{
			// The PO is upper-cased but the prefixes are not, so a lower-case prefix in the
			// setting never matches.
			return ValidPOPrefixs.Any(n => externalReceiptId.StartsWith(n));
		}

		private ReceiptEditDTO GenerateReceipt(UDFSettingDTO udf, List<ReceiptDetailEditDTO> details)
		{
			var firstItem = details.First();
			var orgData = dataMap[firstItem];
			var result2 = new ReceiptEditDTO();
			//如果RP_SETTING里面有配置多个状态为Y的，则默认取第一个
			owner_rp_setting setting = ownerInfo.GetOwnerRpSettings(firstItem.OWNER_ID).FirstOrDefault(n => n.IS_ACTIVE == "Y");
			if (setting == null)
			{
				throw new BusinessDataException(string.Format(C.R("Processor_Customized_TorleRo_000028"), C.R("OWNER_ID"), firstItem.OWNER_ID, C.R("SKU_ID")), orgData);
			}

			// On rebuild, the old trade-partner and arrival data are copied onto the new header
			// first, so the vendor and carrier lookups below apply only when those left the fields
			// empty.
			if (ReceiptTradePartner != null)
			{
				result2.Extend(ReceiptTradePartner);
			}
			if (ReceiptArrival != null)
			{
				result2.Extend(ReceiptArrival);
			}

			if (string.IsNullOrEmpty(result2.VENDOR_ID) && !string.IsNullOrEmpty(firstItem.VENDOR_ID))
			{
				// The vendor is matched ignoring case, and its stored spelling is written back to
				// the header and to every detail.
				var vendor = vendors.FirstOrDefault(n => n.VENDOR_ID.Equals(firstItem.VENDOR_ID, StringComparison.OrdinalIgnoreCase));
				if (vendor != null)
				{
					result2.VENDOR_ID = vendor.VENDOR_ID;
					details.ForEach(d =>
					{
						d.VENDOR_ID = vendor.VENDOR_ID;
					});
					result2.Extend(vendor);
				}
			}

			if (string.IsNullOrEmpty(result2.CARRIER_ID) && !string.IsNullOrEmpty(orgData.CARRIER_ID))
			{
				var carrier = traderPartnerInfo.GetCarrier(orgData.CARRIER_ID);
				if (carrier != null)
				{
					result2.Extend(carrier);
				}
			}

			result2.WH_ID = CommonMethod.GetWhGid(unity);
			result2.RECEIPT_FROM_SC = CreateMode;

			result2.RECEIPT_TYPE_SC = setting.RECEIPT_TYPE_SC;
			result2.OWNER_ID = firstItem.OWNER_ID;
			result2.SKU_OWNER_ID = firstItem.SKU_OWNER_ID;
			result2.SKU_COUNT = details.Select(n => n.SKU_ID).Distinct().Count();
			result2.ReceiptDetailList = details;
			if (udf != null)
			{
				result2.Extend(udf, "R_");
			}
			// Rebuilt receipts reuse the old id; new ones leave it null.
			result2.RECEIPT_ID = GetReceiptId();

			if (IsCreateReceipt)
			{
				// A new receipt gets the no-PO marker when any line was imported without a PO; a
				// rebuild keeps the old R_UDF4.
				var result3 = details.Any(x => x.NO_PO_IMPORTED == "Y") ? "是" : "";
				result2.R_UDF4 = result3;
			}
			else
			{
				result2.R_UDF4 = ReceiptUdf?.R_UDF4;
			}

			return result2;
		}

		private string GetReceiptId()
		{
			if (IsCreateReceipt)
			{
				return null;
			}
			// The first group reuses the original id and later groups get "-1", "-2" and so on;
			// splitIndex is not reset between calls.
			var result = splitIndex == 0 ? Receipt.RECEIPT_ID : $"{Receipt.RECEIPT_ID}-{splitIndex}";
			splitIndex++;
			return result;
		}

		private void CheckAmount(FlexVendorReceiptDTO vendorReceiptDetail)
		{
			if (vendorReceiptDetail.UNIT_PRICE.HasValue && vendorReceiptDetail.TOTAL_AMOUNT.HasValue)
			{
				// When both price and total are given, price times expected quantity must equal
				// the total exactly.
				var calcAmount = vendorReceiptDetail.UNIT_PRICE * vendorReceiptDetail.EXPECTED_QTY;
				if (calcAmount != vendorReceiptDetail.TOTAL_AMOUNT)
				{
					var udtDetail = vendorReceiptDetail;
					throw new BusinessDataException(string.Format(C.R("Processor_Customized_TorleRo_000029"), C.R("EXTERNAL_RECEIPT_ID"), udtDetail.EXTERNAL_RECEIPT_ID, C.R("SKU_ID"), udtDetail.SKU_ID, C.R("EXPECTED_QTY"), udtDetail.EXPECTED_QTY, C.R("UNIT_PRICE"), udtDetail.UNIT_PRICE, C.R("TOTAL_AMOUNT"), udtDetail.TOTAL_AMOUNT)
						, udtDetail);
				}
			}
		}

		private ReceiptDetailEditDTO GenerateReceiptDetail(FlexVendorReceiptDTO detail, electronic_book ebook, FlexProjectInfoDTO projectInfo, FlexOpoInfoDTO opoInfo)
		{


			var result2 = new ReceiptDetailEditDTO
			{
				WH_ID = CommonMethod.GetWhGid(unity),
				SKU_ID = detail.SKU_ID,
				SKU_NAME = detail.SKU_ID,
				EXTERNAL_RECEIPT_ID = detail.EXTERNAL_RECEIPT_ID,
				LOT_ATTR15 = detail.EXTERNAL_RECEIPT_ID2,
				EXPECTED_QTY = detail.EXPECTED_QTY.GetValueOrDefault(),
				UNIT_PRICE = detail.UNIT_PRICE > 0 ? detail.UNIT_PRICE : 0,
				VENDOR_ID = detail.VENDOR_ID,
				LOT_ATTR07 = detail.LOT_ATTR07,
				LOT_ATTR13 = detail.LOT_ATTR13,
				RD_UDF4 = detail.RD_UDF4,
				RD_UDF6 = detail.RD_UDF6,
				RD_UDF7 = detail.RD_UDF7,
				RD_UDF8 = detail.RD_UDF8,
				RD_UDF9 = detail.RD_UDF9,
				RD_UDF10 = detail.RD_UDF10,
				RD_REMARK = detail.R_UDF10,

				OWNER_ID = ebook.OWNER_ID,
				SKU_OWNER_ID = ebook.OWNER_ID,
				LOT_ATTR08 = ebook.EBOOK_PROJECT,
				LOT_ATTR11 = ebook.EBOOK_SEQNO,
				LOT_ATTR12 = ebook.SUPERVISORY_TERM,
				LOT_ATTR14 = ebook.EBOOK_NO,
				LOT_ATTR02 = ebook.EBKOOK_UDF3,
				LOT_ATTR10 = ebook.EBKOOK_UDF2,
			};
			// A missing or zero total is computed from price and quantity; for example, price 2.5
			// and quantity 4 give 10.
			if (detail.UNIT_PRICE.HasValue && (detail.TOTAL_AMOUNT == null || detail.TOTAL_AMOUNT == 0))
			{
				result2.TOTAL_AMOUNT = detail.UNIT_PRICE.Value * result2.EXPECTED_QTY;
			}
			else
			{
				result2.TOTAL_AMOUNT = detail.TOTAL_AMOUNT;
			}

			if (opoInfo != null)
			{
				// OPO data fills LOT_ATTR01, which SetSMTHTInfo later fills from the SMT service
				// only if it is still blank.
				result2.LOT_ATTR01 = opoInfo.OPO_SMT;
				result2.LOT_ATTR03 = ebook.GENERAL_TRADE;
				result2.LOT_ATTR05 = opoInfo.OPO_NEED_DATE?.ToDate();
				result2.LOT_ATTR06 = opoInfo.OPO_MPN;
				result2.LOT_ATTR09 = opoInfo.OPO_REQ_ETA == null || opoInfo.OPO_REQ_ETA == DateTime.MinValue ? string.Empty : (opoInfo.OPO_REQ_ETA.Value).ToString("yyyy-MM-dd");
			}

			// SKU_NAME starts as the SKU id and is replaced by the cached SKU's name when one
			// exists.
			var sku = ownerInfo.GetSku(result2.OWNER_ID, result2.SKU_ID);
			if (sku != null)
			{
				result2.SKU_NAME = sku.SKU_NAME;
			}

			if (!IsCreateReceipt && SupportReceived)
			{
				// Here detail must be a row built by BuildReceiptInfos, since only those rows have
				// orgDataMap entries.
				result2.LINE_ID = orgDataMap[detail].LINE_ID;
			}
			result2.NO_PO_IMPORTED = detail.NO_PO_IMPORTED;
			return result2;
		}

		private void CheckEntityUnique(FlexVendorReceiptDTO detail, string entity, FlexProjectInfoDTO projectInfo)
		{
			// An empty entity passes; otherwise it must equal the project's ENTITY, ignoring case.
			if (!string.IsNullOrEmpty(entity) && !entity.ToUpper().Equals(projectInfo.ENTITY.ToUpper()))
			{
				throw new BusinessDataException(string.Format(C.R("Processor_Customized_TorleRo_000031"), C.R("EXTERNAL_RECEIPT_ID"), detail.EXTERNAL_RECEIPT_ID, C.R("SKU_ID"), detail.SKU_ID, C.R("ENTITY"), entity, projectInfo.ENTITY), detail);
			}
		}

		customer flexCustomer;

		private void CheckDefaultFLEXOwnerExist()
		{
			LogEx.LogInfo("检测FlexOwner");
			if (FlexOwner == null)
			{
				throw new BusinessException(string.Format(C.R("Processor_Customized_Jalvovik_000005"), C.R("OWNER_ID"), flexId));
			}
		}

		private void CheckDefaultFLEXCustomerExist()
		{
			LogEx.LogInfo("检测FlexCustomer");
			if (FlexCustomer == null)
			{
				throw new BusinessException(string.Format(C.R("Processor_Customized_Jalvovik_000005"), C.R("CUSTOMER_ID"), flexId));
			}
		}

		private List<FlexProjectInfoDTO> MatchProjectInfos(FlexVendorReceiptDTO detail, string ownerId)
		{
			string validPO = string.IsNullOrEmpty(detail.EXTERNAL_RECEIPT_ID) ? detail.EXTERNAL_RECEIPT_ID : detail.EXTERNAL_RECEIPT_ID.ToUpper();
			// Projects must belong to ownerId's segment (any segment when ownerId is empty), and
			// the SKU must start with PART_NO_PREFIX, ignoring case.
			var result = ProjectInfos.Where(n => (string.IsNullOrEmpty(ownerId) || n.SEGMENT.ToUpper() == ownerId.ToUpper()) &&
				detail.SKU_ID.ToUpper().StartsWith(n.PART_NO_PREFIX.ToUpper())).ToList();

			// With a PO, a project is kept when any of its seven prefixes starts the PO, ignoring
			// case; for example, "ab123" matches prefix "AB". Without a PO, every SKU match is
			// kept.
			if (result.Count > 0 && !string.IsNullOrEmpty(validPO))
			{
				result = result.Where(n => (!string.IsNullOrEmpty(n.PO_PREFIX1) && validPO.StartsWith(n.PO_PREFIX1.ToUpper()))
											|| (!string.IsNullOrEmpty(n.PO_PREFIX2) && validPO.StartsWith(n.PO_PREFIX2.ToUpper()))
											|| (!string.IsNullOrEmpty(n.PO_PREFIX3) && validPO.StartsWith(n.PO_PREFIX3.ToUpper()))
											|| (!string.IsNullOrEmpty(n.PO_PREFIX4) && validPO.StartsWith(n.PO_PREFIX4.ToUpper()))
											|| (!string.IsNullOrEmpty(n.PO_PREFIX5) && validPO.StartsWith(n.PO_PREFIX5.ToUpper()))
											|| (!string.IsNullOrEmpty(n.PO_PREFIX6) && validPO.StartsWith(n.PO_PREFIX6.ToUpper()))
											|| (!string.IsNullOrEmpty(n.PO_PREFIX7) && validPO.StartsWith(n.PO_PREFIX7.ToUpper()))).ToList();
			}

			return result;
		}

		private void CheckQty(FlexVendorReceiptDTO vendorReceiptDetail)
		{
			//检查预期数量
			LogEx.LogInfo($"检查EXPECTED_QTY");
			// A missing or non-positive expected quantity is rejected.
			if (vendorReceiptDetail.EXPECTED_QTY.GetValueOrDefault() <= 0)
			{
				var udtDetail = vendorReceiptDetail;
				throw new BusinessDataException(string.Format(C.R("Processor_Customized_TorleRo_000032"), C.R("EXTERNAL_RECEIPT_ID"), udtDetail.EXTERNAL_RECEIPT_ID, C.R("SKU_ID"), udtDetail.SKU_ID, C.R("EXPECTED_QTY")), udtDetail);
			}
		}

		private void CheckReceiptType()
		{
			// Only receipts flagged Exception or Unknown may be rebuilt.
			if (!IsExceptionReceipt() && !IsUnknownReceipt())
			{
				throw new BusinessException(string.Format(C.R("Processor_Customized_TorleRo_000033"), C.R("RECEIPT_ID"), Receipt.RECEIPT_ID, ExceptionFlag, UnknownFlag));
			}
		}

		const string ReceiptStatusNotAllowToUpdate = "Processor_Customized_TorleRo_000035";
		private void CheckReceiptStatus()
		{
			var receiptSatus = new SysCodeSetting(SysCodeSetting.RECEIPT_STATUS, unity);

			// Only New or Arrival receipts may be rebuilt; the resource key itself, not its text,
			// is passed into the message.
			if (Receipt.RECEIPT_STATUS_SC != ReceiptStatus.New && Receipt.RECEIPT_STATUS_SC != ReceiptStatus.Arrival)
			{
				throw new BusinessException(string.Format(C.R("Processor_Customized_TorleRo_000034"), C.R("RECEIPT_ID"), Receipt.RECEIPT_ID, ReceiptStatusNotAllowToUpdate));
			}
		}
	}
}
