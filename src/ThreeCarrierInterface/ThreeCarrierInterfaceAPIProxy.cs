/*
 * Drives one carrier's electronic-waybill request from stored carrier-interface settings and the
 * current shipping order, leaving signing, body fields and response parsing to subclasses. Init
 * loads the interface settings and optional print point, and registers the order in the cache.
 * GetWayBill then validates the request and builds the lazy replacement objects. It fills the
 * shared args (HTTP info, settings parsed from key=value pairs, timestamp, template data with
 * @object.property@ placeholders replaced, signature) and posts them. It finally turns the parsed
 * waybill into a CarrierInterfaceResponse with print details. Init must run before GetWayBill,
 * because the settings, the order registration and Request all come from it.
 */
using SCM.WMS7.Proxy.ApiClientEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.ThreeCarrierInterface.Sign;
using SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encode;
using SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encrypt;
using SCM.WMS7.Service.ThreeCarrierInterface.TS;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    public abstract partial class ThreeCarrierInterfaceAPIProxy : IThreeCarrierInterfaceRemoteProxy
    {
        /// <summary>
        /// Work context from which the repository, unit of work and warehouse are resolved.
        /// </summary>
        protected IWmsWorkContext unity;
        protected CrudRepositoryBase repo;
        /// <summary>
        /// Serves the order, trade partner, transport and udf records of the order registered in
        /// Init; OwnerId, the receiver check and the replacement objects all read from it.
        /// </summary>
        protected CacheShippingOrderRelatedData orderCache;
        protected CacheOwnerInfo ownerInfoCache;
        private CacheParterData parterCache;
        /// <summary>
        /// Kept only to name the interface in error messages when its record or the receiver record
        /// is missing.
        /// </summary>
        private string carrierInterfaceId;
        /// <summary>
        /// Interface settings loaded in Init; CheckExist rejects a null value before anything reads
        /// its URL, template or flags.
        /// </summary>
        private CarrierInterfaceEditDTO carrierInterface;
        /// <summary>
        /// Set only when the request carries a PRINT_ID; GetWayBill attaches PrintInfo to the
        /// response only when it is non-null.
        /// </summary>
        private PrintPointDetailEditDTO printPointDetailEditDTO;
        private CarrierEditDTO carrier;
        protected ThreeCarrierInterfaceDTO interfaceRequest;

        /// <summary>
        /// Upper-cased object names used in placeholders, mapped to Lazy loaders, so a record is
        /// fetched only when a placeholder first names it and is then reused for later
        /// placeholders.
        /// </summary>
        protected Dictionary<string, Lazy<object>> replaceObjs;

        private static Dictionary<string, Func<string>> replaceFuncs = new Dictionary<string, Func<string>>
        {
            { "CurrentDate".ToUpper(), CommonMethod.GetCurrentDate },
        };

        /// <summary>
        /// Rebuilt from scratch by BuildArgs, BuildAuthArgs and BuildArgsByData, then read by
        /// MakeSign, BuilderBodyParam and GetWebResponse; the SETTING replacement object reads
        /// args.Common only when first used.
        /// </summary>
        protected Args args;
        /// <summary>
        /// Response of the current call; GetWayBill and SetCarrierInterfaceResponse replace it,
        /// AppendPrintInfo and GetWayBill amend it.
        /// </summary>
        protected CarrierInterfaceResponse resResponse;
        /// <summary>
        /// May stay null; exposed as the MULTI_PLATFORM replacement object and supplies the
        /// printing URL passed to BuilderRequestPrintStr.
        /// </summary>
        private MultiPlatformEditDTO _multiPlatform;
        protected UnitOfWork<scmwmsContext> unitOfWork;

        /// <summary>
        /// Backing cache for WhModel, filled on its first read.
        /// </summary>
        protected SCM.RoleManage.DTO.WHConfigQueryDTO ahrj;

        /// <summary>
        /// The warehouse of the work context, resolved on first use.
        /// </summary>
        protected SCM.RoleManage.DTO.WHConfigQueryDTO WhModel => ahrj ?? (ahrj = unity.Resolve<SCM.RoleManage.DTO.WHConfigQueryDTO>());

        /// <summary>
        /// Set from args.Common.IsUat only by InitIsUat in BuildArgs; the auth and data-based
        /// builds leave it at its previous value.
        /// </summary>
        protected bool isUat;
        /// <summary>
        /// Used in place of the built-in @...@ scanner whenever IsUsingParseTemplate is true.
        /// </summary>
        protected ParseTemplateData parseTemplateData;

        /// <summary>
        /// Picks the encryption that MakeSign applies to the original sign string before encoding.
        /// </summary>
        protected abstract EncryptType EncryptType { get; }

        /// <summary>
        /// Picks the encoding applied to the encrypted sign string; MakeSign encrypts first, then
        /// encodes.
        /// </summary>
        protected abstract EncodeType EncodeType { get; }

        /// <summary>
        /// Picks the timestamp generator TSFactory creates in GenerateTS.
        /// </summary>
        protected abstract TSType TSType { get; }

        /// <summary>
        /// Builds the plain text to be signed; by then args already holds Common, TS and Data, and
        /// its AppSecret is masked only in the log.
        /// </summary>
        protected abstract string GetOriginalSignStr(Args args);
        public abstract void Print();
        /// <summary>
        /// Form fields sent to the carrier; called after the args build, so args is complete, and
        /// each pair is also written to the log.
        /// </summary>
        protected abstract Dictionary<string, string> BuilderBodyParam(Args args);

        /// <summary>
        /// A result with flag false makes GetWebResponse throw a BusinessException with its msg;
        /// otherwise data becomes the waybill.
        /// </summary>
        protected abstract Result<string> ParseWebResponse(string response);

        #region 申报相关

        /// <summary>
        /// When true, BuildData delegates to parseTemplateData and the replacement objects are
        /// registered there as well.
        /// </summary>
        protected virtual bool IsUsingParseTemplate
        {
            get { return false; }
        }

        #endregion

        /// <summary>
        /// Resolves the repository and unit of work once; the order cache shares the same unit of
        /// work through a wrapper.
        /// </summary>
        protected ThreeCarrierInterfaceAPIProxy(IWmsWorkContext unity)
        {
            this.unity = unity;
            repo = unity.Resolve<CrudRepositoryBase>();
            unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            orderCache = new CacheShippingOrderRelatedData(repo, new SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<scmwmsContext>(unity, unitOfWork));
            ownerInfoCache = new CacheOwnerInfo(unity);
            parterCache = new CacheParterData(unity);
            parseTemplateData = new ParseTemplateData();
        }

        /// <summary>
        /// Print data for a carrier's customised print area; null (no such area) unless a carrier
        /// overrides it.
        /// </summary>
        protected virtual CustomizeAreaPrintInfo GetCustomizeAreaPrintInfo()
        {
            return null;
        }

        /// <summary>
        /// Created empty on first read so property access before Init does not dereference null;
        /// Init replaces it with the caller's DTO.
        /// </summary>
        public ThreeCarrierInterfaceDTO Request
        {
            get
            {
                if (interfaceRequest == null)
                {
                    interfaceRequest = new ThreeCarrierInterfaceDTO();
                }
                return interfaceRequest;
            }
        }

        /// <summary>
        /// 特殊字符串列表
        /// </summary>
        protected virtual List<string> SpecialChars
        {
            // A new list on each read; when non-empty, BuildData passes these strings to
            // ReplaceString with an empty replacement after placeholders are filled.
            get { return new List<string>(); }
        }


        protected string OwnerId
        {
            // Reads the order registered in Init, so it needs Init to have run first.
            get { return orderCache.GetOrder().OWNER_ID; }
        }

        public carrier Carrier
        {
            get { return parterCache.GetCarrier(Request.CARRIER_ID); }
        }

        protected List<ShippingPackingDetailListQueryDTO> ShippingPackingDetailList
        {
            get
            {
                // Packing lines from the request win; otherwise they are queried by packing id and
                // carton number, and the result is not stored back, so each read with a null list
                // queries again.
                var packingList = Request.PackingDetailList;
                if (packingList == null)
                {
                    packingList = AutoMapperTool.Map<List<shipping_packing_detail_list>, List<ShippingPackingDetailListQueryDTO>>(
                        repo.GetByQuery<shipping_packing_detail_list>(n =>
                            n.SHIPPING_PACKING_ID == Request.SHIPPING_PACKING_ID && n.CARTON_NO == Request.CARTON_NO, true, false));
                }
                return packingList;
            }
        }

        protected CarrierInterfaceEditDTO CarrierInterface { get => carrierInterface; set => carrierInterface = value; }

        public void InitReplaceObjs()
        {
            // Merges order, partner, transport and udf into one DTO; later maps overwrite
            // same-named properties set by earlier ones.
            var orderDto = new ShippingOrderEditDTO();
            AutoMapperTool.Map<shipping_order, ShippingOrderEditDTO>(orderCache.GetOrder(), orderDto);
            AutoMapperTool.Map<shipping_trade_partner, ShippingOrderEditDTO>(orderCache.GetParter(), orderDto);
            AutoMapperTool.Map<shipping_transport, ShippingOrderEditDTO>(orderCache.GetTransport(), orderDto);
            AutoMapperTool.Map<shipping_udf, ShippingOrderEditDTO>(orderCache.GetUdf(), orderDto);

            // Keys are upper-cased because GetData upper-cases the object part; SHIPPING_ORDER,
            // SHIPPING_UDF and SHIPPING_TRADE_PARTNER all yield the same merged DTO, and
            // detail-type entries prefer request data over a repository lookup.
            replaceObjs = new Dictionary<string, Lazy<object>>
            {
                {
                    "owner".ToUpper(), new Lazy<object>(() =>
                    AutoMapperTool.Map<owner, OwnerEditDTO>(ownerInfoCache.GetOwner(OwnerId, false)))
                },
                {
                    "carrier".ToUpper(), new Lazy<object>(() =>
                    AutoMapperTool.Map<carrier, CarrierEditDTO>(parterCache.GetCarrier(Request.CARRIER_ID)))
                },
                {
                    "shipping_order".ToUpper(), new Lazy<object>(() =>
                    orderDto)
                },
                {
                    "shipping_udf".ToUpper(), new Lazy<object>(() =>
                    orderDto)
                },
                {
                    "shipping_trade_partner".ToUpper(), new Lazy<object>(() =>
                    orderDto)
                },
                {
                    "shipping_order_detail".ToUpper(), new Lazy<object>(() =>
                    Request.ShippingDetailList?.FirstOrDefault()
                    ?? AutoMapperTool.Map<shipping_order_detail, ShippingOrderDetailQueryDTO>(
                        repo.Get<shipping_order_detail>(p => p.SHIPPING_ORDER_ID == orderDto.SHIPPING_ORDER_ID, false)))
                },
                {
                    "shipping_packing_detail".ToUpper(), new Lazy<object>(() =>
                    Request.PackingDetail
                    ?? AutoMapperTool.Map<shipping_packing_detail, ShippingPackingDetailQueryDTO>(
                        repo.GetByID<shipping_packing_detail>(Request.SHIPPING_PACKING_ID, Request.CARTON_NO)))
                },
                {
                    "shipping_packing_detail_list".ToUpper(), new Lazy<object>(() =>
                    Request.PackingDetailList?.FirstOrDefault()
                    ?? AutoMapperTool.Map<shipping_packing_detail_list, ShippingPackingDetailListQueryDTO>(
                        repo.Get<shipping_packing_detail_list>(
                        n => n.SHIPPING_PACKING_ID == Request.SHIPPING_PACKING_ID && n.CARTON_NO == Request.CARTON_NO, false)))
                },
                {
                    "WHConfigQueryDTO".ToUpper(), new Lazy<object>(() => CommonMethod.GetWh(unity))
                },
                {
                    "UDFSettingDTO".ToUpper(), new Lazy<object>(() => Request.ReportValueInfo)
                },
                {"SETTING", new Lazy<object>(() => args.Common)},
                {"PARAM", new Lazy<object>(() => Request)},
                {
                    "multi_platform".ToUpper(), new Lazy<object>(() => _multiPlatform)
                },
            };

            // Hands the whole dictionary to the template parser so both lookup paths see the same
            // objects.
            if (IsUsingParseTemplate)
            {
                parseTemplateData.SetReplaceObjs(replaceObjs);
            }
        }

        /// <summary>
        /// First registration wins: an existing key is left unchanged and silently ignored;
        /// InitReplaceObjs must run first, and keys should be upper-case to be found by GetData.
        /// </summary>
        protected void AddReplaceObjs(string key, Lazy<object> obj)
        {
            if (replaceObjs.ContainsKey(key))
            {
                return;
            }
            replaceObjs.Add(key, obj);

            if (IsUsingParseTemplate)
            {
                parseTemplateData.RegisterParseData(key, obj);
            }
        }

        /// <summary>
        /// An unknown object name throws, unlike an unknown property, which GetData turns into an
        /// empty string.
        /// </summary>
        private object GetReplaceObj(string objName)
        {
            if (replaceObjs.ContainsKey(objName))
            {
                return replaceObjs[objName].Value;
            }

            throw new ArgumentException($"@{objName}@配置错误");
        }

        /// <summary>
        /// Loads settings by id, adopts the request, optionally loads the print point, then
        /// registers the order so the cache-backed properties work.
        /// </summary>
        public void Init(string carrierInterfaceId, ThreeCarrierInterfaceDTO request)
        {
            this.carrierInterfaceId = carrierInterfaceId;
            carrierInterface = AutoMapperTool.Map<carrier_interface, CarrierInterfaceEditDTO>(Get(carrierInterfaceId));

            interfaceRequest = request;

            // GetPrintPointDetail returns only an active WAYBILL print setting for this carrier
            // and print point.
            if (!string.IsNullOrEmpty(request.PRINT_ID))
            {
                printPointDetailEditDTO = AutoMapperTool.Map<print_point_detail, PrintPointDetailEditDTO>(
                    GetPrintPointDetail(request.CARRIER_ID, request.PRINT_ID));
            }

            // Request now returns the caller's DTO, so the order id registered is
            // request.SHIPPING_ORDER_ID.
            orderCache.Register(Request.SHIPPING_ORDER_ID);

        }

        /// <summary>
        /// Must be called before GetWayBill for the printing URL and the MULTI_PLATFORM
        /// placeholders to see the value.
        /// </summary>
        public void SetMultiPlatform(MultiPlatformEditDTO multiPlatform)
        {
            _multiPlatform = multiPlatform;
        }

        /// <summary>
        /// Returns this only when the concrete class implements the auth interface, after filling
        /// args with HTTP info, settings and timestamp but no data or signature; otherwise returns
        /// null.
        /// </summary>
        public IThreeCarrierECommercePlatformAuth CreateECommercePlatAuth()
        {
            var p = this as IThreeCarrierECommercePlatformAuth;
            if (p != null)
            {
                BuildAuthArgs();
                return p;
            }
            return null;
        }

        /// <summary>
        /// Overridable source of the interface settings record, by primary key.
        /// </summary>
        protected virtual carrier_interface Get(string carrierInterfaceId)
        {
            return repo.GetByID<carrier_interface>(carrierInterfaceId);
        }

        /// <summary>
        /// Overridable lookup of the active waybill print setting for a carrier and print point.
        /// </summary>
        protected virtual print_point_detail GetPrintPointDetail(string carrierId, string printId)
        {
            return repo.Get<print_point_detail>(ppd =>
                ppd.CARRIER_ID == carrierId && ppd.PRINT_POINT_ID == printId && ppd.PRINT_TYPE_SC == "WAYBILL" &&
                ppd.IS_ACTIVE == "Y", false);
        }

        #region 获取电子面单相关

        /// <summary>
        /// Subclass Check runs before the interface, request and receiver checks; each check throws
        /// BusinessException, so a failure stops before any HTTP call.
        /// </summary>
        public CarrierInterfaceResponse GetWayBill()
        {
            Check();

            CheckExist();
            CheckRequiredRequest();
            CheckHasReceived();

            // Must precede BuildArgs, since BuildData resolves every placeholder through
            // replaceObjs.
            InitReplaceObjs();

            BuildArgs();

            // Read before the request; it is attached to the response unchanged at the end.
            var customArea = GetCustomizeAreaPrintInfo();
            // The hook receives the current URL and its return value is appended; the default
            // empty string leaves it unchanged, while a return of "&a=1" yields the base URL plus
            // "&a=1".
            args.HttpInfo.Url += AppendRequestParams(args.HttpInfo.Url);
            // Throws when the parsed response has flag false, so no response or print info is
            // built for a failed call.
            var wayBill = GetWebResponse(args, BuilderBodyParam(args));


            resResponse = BuildResponse(wayBill);

            // Printing happens only when the interface supports it; auto-print calls the subclass
            // Print, otherwise the print report id is appended to the result.
            if (carrierInterface.IS_SUPPORT_PRINT == "Y")
            {
                if (carrierInterface.IS_AUTO_PRINT == "Y")
                    Print();
                else
                    AppendPrintInfo();
            }

            if (printPointDetailEditDTO != null)
            {
                resResponse.Print = new PrintInfo
                {
                    PrintTemplate = BuilderRequestPrintStr(printPointDetailEditDTO.PRINTER_NAME, _multiPlatform?.PRINTING_URL, resResponse.WayBill, resResponse.PrintInfo),
                    WaybillPrintType = PrintType,
                    Port= Port,
                    PrintName = printPointDetailEditDTO.PRINTER_NAME
                };
            }
            // Null when the request has no ReportValueInfo.
            resResponse.CustomArea = interfaceRequest.ReportValueInfo?.SUB_ORDER;
            resResponse.CustomizePrintInfo = customArea;
            return resResponse;
        }
        #region 菜鸟面单相关配置
        /// <summary>
        /// 菜鸟面单相关配置 需要在此处处理
        /// 1.打印协议
        /// 2.证件类型
        /// 3.是否开启物流服务
        /// 4.运费付款方式
        /// 5.揽件码
        /// 6.虚拟面单
        /// </summary>
        /// <returns></returns>
        protected virtual string AppendRequestParams(string url)
        {
            // Default adds nothing to the URL.
            return string.Empty;
        }

        #endregion

        /// <summary>
        /// For waybill "SF1", IS_WAVE false and PRINT_REPORT_ID "R1", the result data becomes
        /// "SF1,R1"; an empty report id leaves just "SF1". WayBill itself is not changed.
        /// </summary>
        private void AppendPrintInfo()
        {
            var result = resResponse.WayBill;
            var printReportId = Request.IS_WAVE ? CarrierInterface.PRINT_REPORT_ID2 : CarrierInterface.PRINT_REPORT_ID;
            if (!string.IsNullOrEmpty(printReportId)) result += $",{printReportId}";


            resResponse.WayBillResult = new Result<string>
            {
                flag = true,
                data = result
            };
        }

        /// <summary>
        /// Lets a caller set the response a later Print works from; GetWayBill overwrites it with
        /// its own result.
        /// </summary>
        public void SetCarrierInterfaceResponse(CarrierInterfaceResponse carrierInterfaceResponse)
        {
            resResponse = carrierInterfaceResponse;
        }

        /// <summary>
        /// Wraps the waybill in a successful result and carries the report values along.
        /// </summary>
        protected virtual CarrierInterfaceResponse BuildResponse(string wayBill)
        {
            var res = new CarrierInterfaceResponse
            {
                CarrierInterfaceId = carrierInterface.CARRIER_INTERFACE_ID,
                WayBill = wayBill,
                UdfSetingDto = Request.ReportValueInfo,
                WayBillResult = new Result<string>
                {
                    flag = true,
                    data = wayBill
                }
            };
            return res;
        }

        /// <summary>
        /// Default returns an empty print template string.
        /// </summary>
        protected virtual string BuilderRequestPrintStr(string printName, string printTemplateUrl, string wayBill,
            string printInfo)
        {
            return string.Empty;
        }


        #endregion

        #region 构建请求所需参数
        /// <summary>
        /// Lighter build for platform auth: no InitIsUat, no data and no signature.
        /// </summary>
        private void BuildAuthArgs()
        {
            args = new Args();
            args.HttpInfo = SetHttpInfo();
            args.Common = BuildCommonArgs();

            // 每次请求都生成新的时间戳
            args.TS = GenerateTS();
        }

        /// <summary>
        /// Common must exist before InitIsUat, BuildData and MakeSign read it. The signature is
        /// made last so GetOriginalSignStr sees Data, TS and Common.
        /// </summary>
        public void BuildArgs()
        {
            args = new Args();
            args.HttpInfo = SetHttpInfo();

            // 填充公共参数
            args.Common = BuildCommonArgs();
            InitIsUat();

            // 每次请求都生成新的时间戳
            args.TS = GenerateTS();

            // 对数据进行替换
            PrepareOtherInfo(args);
            // The configured request template with its placeholders filled in.
            args.Data = BuildData(carrierInterface.CARRIER_INTERFACE_REQUEST);
            ConvertOtherInfo(args);

            // 生成签名
            args.Sign = MakeSign();
        }

        protected virtual void InitIsUat()
        {
            // Only the exact value "Y" enables UAT; "y", "N" or a missing setting leave it false.
            isUat = !string.IsNullOrWhiteSpace(args.Common.IsUat) && args.Common.IsUat == "Y";
        }

        protected virtual void PrepareOtherInfo(Args args)
        {

        }

        protected virtual void ConvertOtherInfo(Args args)
        {

        }

        /// <summary>
        /// Default posts to the configured interface URL; the remaining HTTP defaults come from the
        /// HttpBaseInfo constructor.
        /// </summary>
        protected virtual HttpBaseInfo SetHttpInfo()
        {
            return new HttpBaseInfo
            {
                Url = carrierInterface.CARRIER_INTERFACE_URL,
                Method = HttpMethod.Post
            };
        }


        /// <summary>
        /// Called between creating and using the encryptor and encoder, so an override can
        /// configure them, for example with keys from args.
        /// </summary>
        protected virtual void InitSign(IEncrypt encrypt, IEncode encode)
        {

        }

        /// <summary>
        /// First step of GetWayBill and GetThreeInterfaceResult; the default does nothing.
        /// </summary>
        protected virtual void Check()
        {

        }

        /// <summary>
        /// 生成签名
        /// </summary>
        /// <returns></returns>
        protected virtual string MakeSign()
        {
            // Every occurrence of a non-empty AppSecret is replaced by *** in the logged text; the
            // signed text itself is unchanged.
            var originSign = GetOriginalSignStr(args);
            LogEx.LogInfo("获取运单签名原报文:" + (string.IsNullOrEmpty(args.Common?.AppSecret) ? originSign : originSign?.Replace(args.Common.AppSecret, "***")));
            var encrypt = SignBuilder.CreateEncrypt(EncryptType);
            var encode = SignBuilder.CreateEncode(EncodeType);

            InitSign(encrypt, encode);

            // Encrypts first, then encodes the encrypted output.
            return encode.Encode(encrypt.Encrypt(originSign));
        }

        /// <summary>
        /// When true, GenerateTS returns an empty string.
        /// </summary>
        protected virtual bool IsIgnoreTS
        {
            get { return false; }
        }

        protected virtual string GenerateTS()
        {
            if (IsIgnoreTS)
            {
                return string.Empty;
            }
            // TS is null when the factory returns no generator for TSType.
            return TSFactory.CreateInstance(TSType)?.Generate();
        }

        /// <summary>
        /// 构建请求数据
        /// </summary>
        protected virtual string BuildData(string orgData)
        {
            // The template parser path returns early, so SpecialChars are not removed there.
            if (IsUsingParseTemplate)
            {
                return parseTemplateData.Parse(orgData);
            }

            // Scans for pairs of @ marks; "a=@owner.NAME@&d=@CurrentDate@" becomes "a=" + owner
            // NAME + "&d=" + current date.
            var index = 0;
            var builder = new StringBuilder();
            var keyFlag = "@";
            while (index < orgData.Length)
            {
                var start = orgData.IndexOf(keyFlag, index);
                if (start < 0)
                {
                    builder.Append(orgData.Substring(index));
                    break;
                }

                // An unpaired @ ends the scan and the rest is copied as-is, so "x@y" stays "x@y".
                var end = orgData.IndexOf(keyFlag, start + 1);
                if (end < 0)
                {
                    builder.Append(orgData.Substring(index));
                    break;
                }

                // "@@" gives an empty placeholder, which GetData maps to an empty string, so the
                // pair disappears.
                var placeholder = orgData.Substring(start + 1, end - start - 1);

                var data = GetData(placeholder);
                builder.Append(orgData.Substring(index, start - index));
                builder.Append(data);

                // Skips past the closing @ so it is not reused as the next opening mark.
                index = end + 1;
            }

            var result = builder.ToString();
            // Removes carrier-specific characters from the finished data.
            if (SpecialChars != null && SpecialChars.Any())
            {
                result = result.ReplaceString("", SpecialChars.ToArray());
            }
            return result;
        }

        /// <summary>
        /// 获取数据
        /// </summary>
        private string GetData(string placeholder)
        {
            // Splits at the first dot only: "owner.a.b" looks up a property named "a.b", finds
            // none and yields an empty string.
            var index = placeholder.IndexOf(".");
            if (index < 0)
            {
                // No dot means a function placeholder; an unknown name yields an empty string.
                if (replaceFuncs.ContainsKey(placeholder.ToUpper()))
                {
                    return replaceFuncs[placeholder.ToUpper()].Invoke();
                }

                return string.Empty;
            }

            // A trailing dot, as in "owner.", yields an empty string.
            if (index == placeholder.Length - 1)
            {
                return string.Empty;
            }

            // The object name is matched case-insensitively via ToUpper, but GetProperty matches
            // the property name case-sensitively.
            var objName = placeholder.Substring(0, index).ToUpper();
            var propName = placeholder.Substring(index + 1);
            // Throws ArgumentException when the object name is not registered.
            var obj = GetReplaceObj(objName);
            if (obj == null)
            {
                return string.Empty;
            }
            var prop = obj.GetType().GetProperty(propName);
            if (prop == null)
            {
                return string.Empty;
            }
            var value = prop.GetValue(obj);
            // Non-string class values such as lists are serialized to JSON; other values go
            // through Convert.ToString, which turns null into an empty string.
            if (value != null && !prop.PropertyType.IsString() && prop.PropertyType.IsClass)
            {
                return value.JsonSerializer();
            }

            return Convert.ToString(value);
        }

        /// <summary>
        /// Parses "AppKey=k1,AppSecret=s1" into the matching properties, ignoring case. Values are
        /// split at the first '=', so "AuthUrl=a=b" gives "a=b". Only the value is trimmed, so keys
        /// must have no surrounding spaces. Items with no '=' or nothing after it are skipped,
        /// unknown keys are ignored, and a repeated key keeps its last value.
        /// </summary>
        private CommonArgs BuildCommonArgs()
        {
            var commonArgs = CreateCommonArgs();
            var arr = carrierInterface.CARRIER_INTERFACE_SETTING.Split(',');
            // Uses the runtime type, so properties added by a CreateCommonArgs override can also
            // be filled.
            var propertyInfos = commonArgs.GetType().GetProperties();
            foreach (var item in arr)
            {
                string propName;
                var index = item.IndexOf('=');
                if (index < 0 || index + 1 == item.Length)
                {
                    continue;
                }

                propName = item.Substring(0, index);
                var value = item.Substring(index + 1).Trim();
                var propInfo = propertyInfos.FirstOrDefault(n => n.Name.Equals(propName, StringComparison.OrdinalIgnoreCase));
                if (propInfo != null)
                {
                    propInfo.SetValue(commonArgs, value);
                }
            }

            return commonArgs;
        }

        /// <summary>
        /// Override to return a derived settings type with extra string properties.
        /// </summary>
        protected virtual CommonArgs CreateCommonArgs()
        {
            return new CommonArgs();
        }

        /// <summary>
        /// Packing data is needed only when IsCaseGetWayBill is true. It passes when PackingDetail
        /// and a non-empty list are both present, or when both carton number and packing id are
        /// set. A zero weight is allowed.
        /// </summary>
        private void CheckRequiredRequest()
        {
            if (string.IsNullOrEmpty(Request.SHIPPING_ORDER_ID))
                throw new BusinessException(C.R("订单号不能为空"));

            // PackingDetail set with an empty list, CARTON_NO "C1" and an empty
            // SHIPPING_PACKING_ID throws when IsCaseGetWayBill is true.
            if ((Request.PackingDetail == null ||
                 Request.PackingDetailList == null || Request.PackingDetailList.Count == 0)
                && (string.IsNullOrEmpty(Request.CARTON_NO) || string.IsNullOrEmpty(Request.SHIPPING_PACKING_ID))
                && Request.IsCaseGetWayBill)
            {
                throw new BusinessException(C.R("装箱信息不能为空"));
            }

            if (Request.CARTON_WEIGHT < 0)
                throw new BusinessException(C.R("装箱重量必须大于等于0"));
        }

        public void CheckExist()
        {
            if (carrierInterface == null)
            {
                throw new BusinessException(C.R("快递接口[" + carrierInterfaceId + "]不存在或已删除"));
            }
        }

        /// <summary>
        /// Needs the order registered in Init; a missing trade-partner record stops the call.
        /// </summary>
        private void CheckHasReceived()
        {
            if (orderCache.GetParter() == null)
            {
                throw new BusinessException(C.R("订单[" + Request.SHIPPING_ORDER_ID + "]收货信息[" + carrierInterfaceId + "]不存在或已删除"));
            }
        }

        /// <summary>
        /// Requires at least one of CUSTOMER_PHONE and CUSTOMER_FAX to be non-blank on the
        /// receiver.
        /// </summary>
        private void CheckReceivedPhoneRequired()
        {
            shipping_trade_partner receiver = orderCache.GetParter();
            if (string.IsNullOrWhiteSpace(receiver.CUSTOMER_PHONE) && string.IsNullOrWhiteSpace(receiver.CUSTOMER_FAX))
            {
                throw new BusinessException("收件人-电话与手机,必填一个!");
            }
        }

        #endregion

        #region 获取物流公司接口返回结果
        /// <summary>
        /// Skips request, receiver and replacement-object steps; a non-empty targerUrl overrides
        /// the configured URL, and the parsed data is returned.
        /// </summary>
        public string GetThreeInterfaceResult(List<object> data, string targerUrl)
        {
            Check();

            CheckExist();

            BuildArgsByData(data);

            return GetWebResponse(args, BuilderBodyParam(args), targerUrl);
        }
        /// <summary>
        /// Same order as BuildArgs, except that Data is the JSON of the given list and InitIsUat is
        /// not called.
        /// </summary>
        private void BuildArgsByData(List<object> data)
        {
            args = new Args();
            args.HttpInfo = SetHttpInfo();

            // 填充公共参数
            args.Common = BuildCommonArgs();

            // 每次请求都生成新的时间戳
            args.TS = GenerateTS();

            // 对数据进行替换
            PrepareOtherInfo(args);
            // The list is serialized as a whole; no placeholders are replaced.
            args.Data = data.JsonSerializer();
            ConvertOtherInfo(args);

            // 生成签名
            args.Sign = MakeSign();

        }

        #endregion
        /// <summary>
        /// Default print type when a subclass does not override it.
        /// </summary>
        protected virtual WaybillPrintType PrintType
        {
            get { return WaybillPrintType.NO_NEEDED_CLIENT; }
        }
        /// <summary>
        /// Default is an empty port.
        /// </summary>
        protected virtual string Port
        {
            get { return ""; }
        }
        /// <summary>
        /// Returns ParseWebResponse data or throws BusinessException with its msg. Only
        /// HttpMethod.Post sends a POST flag of true; any other method passes false.
        /// </summary>
        protected virtual string GetWebResponse(Args args, Dictionary<string, string> bodyParam, string url = "")
        {
            var name = carrierInterface.CARRIER_INTERFACE_NAME;
            url = string.IsNullOrEmpty(url) ? args.HttpInfo.Url : url;
            LogEx.LogInfo(name + "接口地址:" + url);
            StringBuilder paraStr = new StringBuilder();
            foreach (var keyValuePair in bodyParam)
            {
                // Each pair is logged as "key=value,", so the logged text ends with a comma.
                paraStr.Append(keyValuePair.Key + "=" + keyValuePair.Value + ",");
            }
            LogEx.LogInfo(name + "接口参数:" + paraStr.ToString());
            var res = string.Empty;
            res = HttpRequestHelper.GetWebResponse(url, bodyParam, args.HttpInfo.Method == HttpMethod.Post,
                args.HttpInfo.NeedEncodeURI, args.HttpInfo.ContentType, args.HttpInfo.HeaderDic);
            
            LogEx.LogInfo(name + "接口返回数据:" + res);

            var wayBillInfo = ParseWebResponse(res);

            if (!wayBillInfo.flag)
            {
                throw new BusinessException(wayBillInfo.msg);
            }

            return wayBillInfo.data;
        }

        /// <summary>
        /// Same request and logging as GetWebResponse, but returns the raw body without
        /// ParseWebResponse, so a failed call is not turned into an exception here.
        /// </summary>
        protected virtual string GetPrintWebResponse(Args args, Dictionary<string, string> bodyParam, string url = "")
        {
            var name = carrierInterface.CARRIER_INTERFACE_NAME;
            url = string.IsNullOrEmpty(url) ? args.HttpInfo.Url : url;
            LogEx.LogInfo(name + "接口地址:" + url);
            StringBuilder paraStr = new StringBuilder();
            foreach (var keyValuePair in bodyParam)
            {
                paraStr.Append(keyValuePair.Key + "=" + keyValuePair.Value + ",");
            }
            LogEx.LogInfo(name + "接口参数:" + paraStr.ToString());
            var res = string.Empty;
            res = HttpRequestHelper.GetWebResponse(url, bodyParam, args.HttpInfo.Method == HttpMethod.Post,
                args.HttpInfo.NeedEncodeURI, args.HttpInfo.ContentType, args.HttpInfo.HeaderDic);

            LogEx.LogInfo(name + "接口返回数据:" + res);

            return res;
        }

        #region 打印相关类
        /// <summary>
        /// Print job shape: a task names a printer and holds documents, each of which holds
        /// contents.
        /// </summary>
        public class PrintTask
        {
            public string taskID { get; set; }
            public string printer { get; set; }
            public string config { get; set; }
            public List<PrintDocuments> documents { get; set; }
        }

        public class PrintDocuments
        {
            public string documentID { get; set; }
            public List<PrintContents> contents { get; set; }
        }


        public class PrintContents
        {
            /// <summary>
            /// Written with @ because params is a C# keyword; the property name is params.
            /// </summary>
            public string @params { get; set; }
            public string signature { get; set; }
            public string encryptedData { get; set; }

            public string templateURL { get; set; }
            public PrintAddData addData { get; set; }
            public PrintConfig config { get; set; }
            public CustomUdfPrintData CustomUdf { get; set; }
        }
        public class CustomUdfPrintData
        {
            public CustomUdfPrintDataBody data { get; set; }
            public string templateURL { get; set; }
        }

        public class CustomUdfPrintDataBody
        {
            public string sku_name { get; set; }
            public string sku_xn { get; set; }
            public string sku_remark { get; set; }
            public string sku_num { get; set; }
        }
        #endregion

        /// <summary>
        /// Per-request state filled step by step by the build methods and read by signing, body
        /// building and sending.
        /// </summary>
        protected class Args
        {
            public HttpBaseInfo HttpInfo { get; set; }
            /// <summary>
            /// 公共参数
            /// </summary>
            public CommonArgs Common { get; set; }
            /// <summary>
            /// The request payload: a filled template in BuildArgs, a JSON list in BuildArgsByData,
            /// unset in BuildAuthArgs.
            /// </summary>
            public string Data { get; set; }
            public string Sign { get; set; }
            /// <summary>
            /// 时间戳
            /// </summary>
            public string TS { get; set; }

            /// <summary>
            /// 一些特殊字段
            /// </summary>
            public object Tag { get; set; }
            public Args() { }
        }
        /// <summary>
        /// http请求基础信息
        /// </summary>
        protected class HttpBaseInfo
        {
            /// <summary>
            /// 构造函数重设默认值
            /// </summary>
            public HttpBaseInfo()
            {
                // Defaults are encoded URI, POST, an empty header map and form-urlencoded UTF-8;
                // SetHttpInfo sets Url and Method again.
                NeedEncodeURI = true;
                Method = HttpMethod.Post;
                HeaderDic = new Dictionary<string, object>();
                ContentType = "application/x-www-form-urlencoded;charset=utf-8";
            }

            /// <summary>
            /// 请求地址
            /// </summary>
            public string Url { get; set; }
            /// <summary>
            /// 请求方式
            /// </summary>
            public HttpMethod Method { get; set; }
            /// <summary>
            /// 是否需要对url编码
            /// </summary>
            public bool NeedEncodeURI { get; set; }
            /// <summary>
            /// 内容类型
            /// </summary>
            public string ContentType { get; set; }
            /// <summary>
            /// headr节点信息
            /// </summary>
            public Dictionary<string, object> HeaderDic { get; set; }
        }

        /// <summary>
        /// Every property is a string so BuildCommonArgs can fill any of them from the settings
        /// text; IsUat is read by InitIsUat and AppSecret is masked in the sign log.
        /// </summary>
        protected class CommonArgs
        {
            public string AppId { get; set; }
            public string AppKey { get; set; }
            public string CustomerName { get; set; }
            public string CustomerPwd { get; set; }
            public string CustomerType { get; set; }
            public string SendSite { get; set; }
            public string MonthCode { get; set; }
            public string TemplateURL { get; set; }
            public string TemplateSize { get; set; }
            public string PayType { get; set; }
            public string AppSecret { get; set; }
            public string AccessToken { get; set; }
            public string Code { get; set; }
            public string DivisionCode { get; set; }
            public string MerchantAccount { get; set; }
            public string IsUat { get; set; }
            public string AuthUrl { get; set; }
            public string Version { get; set; }
            /// <summary>
            /// 打印接口入口url
            /// </summary>
            public string PrintUrl { get; set; }
            /// <summary>
            /// 承运商的物流商代码
            /// e.g 顺丰的物流商代码：CP0066
            /// </summary>
            public string PlatformCarrierCode { get; set; }
            /// <summary>
            /// 是否需要后续处理打印信息 Y/N
            /// </summary>
            public string IsProcessPrintInfo { get; set; }
        }
    }
}
