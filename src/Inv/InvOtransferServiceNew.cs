/*
 * Creates owner-transfer orders (inv_otransfer) with their step rows and lines, and can allocate
 * and confirm an order's open lines in one call. Create works on the edit DTO given to SetParam;
 * call BuildDuplicateFields first if the duplicate check is wanted. Create numbers the order,
 * checks both owners and duplicates, fills defaults, maps the DTO to the entity, derives SKU
 * owners and status, builds steps from the owner setting or a default list, then inserts, logs and
 * commits. CreateDetails adds lines to the order from Create or SetOrder: it validates them,
 * preloads caches once per instance, defaults each line and numbers it after the highest stored
 * LINE_ID. The order, lines and steps are held in fields shared by all calls, and Reset drops the
 * cached lines and steps.
 */
using System.Collections.Generic;
using System;
using Quantum.FrameWorkCore;
using System.Linq.Expressions;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.Utility;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Tools;
using System.Linq;
using System.Reflection;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common.EFEx;


namespace SCM.WMS7.Service.Inv
{
    public partial class InvOtransferServiceNew
    {
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;
        private UnitOfWorkWrap<scmwmsContext> unitofWork;
        private InvCommonMethod invCommonMethod;
        private CacheOwnerInfo ownerInfo;
        private InvTransRecord invTransRecord;
        private InvFunction invFunction;
        /// <summary>
        /// Given through SetOptions; while it is null the same-owner-same-SKU line check is
        /// enforced, and the step processors also receive null.
        /// </summary>
        private InvOTransferOptions options;
        /// <summary>
        /// Set by SetRelatedData, or resolved on first use by OneClickConfirm; the allocate and
        /// confirm processors share it, so confirmation sees the picks allocation made.
        /// </summary>
        private CacheInvOtransferRelatedData _relatedData;

        /// <summary>
        /// Only Create sets this, to true, and it stays true for the instance; while true,
        /// GetMaxLineId returns 0 and CheckOrderCanEdit skips its status checks.
        /// </summary>
        private bool isCreate;
        private InvOtransferEditDTO _invOtransferEditDTO;
        private inv_otransfer _invOtransfer;
        private NextNumGenService _nextNumberGenService;
        /// <summary>
        /// Read once in the constructor; it feeds order numbering and each line's WH_ID.
        /// </summary>
        private WHConfigQueryDTO _whConfig;
        /// <summary>
        /// Filled by Create with the steps it builds, or loaded lazily by InvOtransferStatuss.
        /// </summary>
        private List<inv_otransfer_status> _allProcess;

        private IOperationLogProcessor _operationLogProcessor;

        private MessageTool _message;
        /// <summary>
        /// Starts empty, which turns off CheckDuplicate and makes GetUniqueKey return an empty
        /// string until BuildDuplicateFields adds a field.
        /// </summary>
        private List<string> _uniqueKeyFields;
        /// <summary>
        /// Builds the key from the DTO's values for the unique-key fields through
        /// CommonMethod.GenerateUniqueKey, so SetParam must have been called.
        /// </summary>
        public string GetUniqueKey()
        {
            if (!_uniqueKeyFields.Any())
            {
                return string.Empty;
            }
            return CommonMethod.GenerateUniqueKey<InvOtransferEditDTO>(_invOtransferEditDTO, _uniqueKeyFields.ToArray());
        }
        public void SetRelatedData(CacheInvOtransferRelatedData relatedData)
        {
            _relatedData = relatedData;
        }
        #region Order
        private Dictionary<string, vinventory> allInvs;
        private CacheLocationData locData;
        private CacheParterData parterData;
        /// <summary>
        /// Holds one current pack: every read of EAPack, HasPack or GetPackByUom follows an Init
        /// for the pack it means.
        /// </summary>
        private ISkuPackService skuPackService;
        private CacheLotData lotData;
        private Dictionary<string, decimal> invUseds;

        /// <summary>
        /// Both owners are required, and either one being blank raises the same message.
        /// </summary>
        private void CheckRequired()
        {
            if (string.IsNullOrEmpty(_invOtransferEditDTO.OWNER_ID) || string.IsNullOrEmpty(_invOtransferEditDTO.TO_OWNER_ID))
            {
                throw new BusinessException(string.Format(C.R("InvInfoService_000454")));
            }

        }

        /// <summary>
        /// Looks in the owner cache; RegistOwner loads both owners beforehand so this check needs
        /// no query of its own.
        /// </summary>
        private void CheckOwnerExist(string ownerId)
        {
            var owner = ownerInfo.GetOwner(ownerId, false);
            if (owner is null)
            {
                throw new BusinessException(string.Format(C.R("InvInfoService_000455"), ownerId));
            }
        }
        public void SetOptions(InvOTransferOptions options)
        {
            this.options = options;
        }

        /// <summary>
        /// Must run before Create, BuildDuplicateFields and GetUniqueKey, which all read this DTO.
        /// </summary>
        public void SetParam(InvOtransferEditDTO dto)
        {
            _invOtransferEditDTO = dto;
        }
        /// <summary>
        /// 检查重复，UniqueKey有效的情况下瑟取消默认的检查
        /// </summary>
        public void CheckDuplicate()
        {
            // No unique-key fields means no duplicate check at all, so calling this before
            // BuildDuplicateFields checks nothing.
            if (_uniqueKeyFields == null || !_uniqueKeyFields.Any())
                return;
            // Each unique-key field must be a property of inv_otransfer; the first that is not
            // raises an error naming it.
            var allProperties = typeof(inv_otransfer).GetProperties().ToList();
            var allFields = allProperties.Select(p => p.Name).ToList();
            var notExistfield = _uniqueKeyFields.FirstOrDefault(p => !allFields.Contains(p));
            if (!string.IsNullOrEmpty(notExistfield))
            {
                throw new BusinessException(C.R("InvOtransferServiceNew_00001").FormatStr(notExistfield));
            }
            var fieldProperties = allProperties.Where(p => _uniqueKeyFields.Contains(p.Name)).ToList();
            // The base filter leaves out cancelled and voided orders, so a key used by one of them
            // can be used again.
            var exp = new DefaultLambdaExpression<inv_otransfer>(p => p.OTRANSFER_STATUS_SC != CommonStatus.Cancelled && p.OTRANSFER_STATUS_SC != InvOtransferStatus.Voided);
            var fieldDictionary = new Dictionary<string, string>();
            foreach (var item in fieldProperties)
            {
                // The value is read from the DTO property of the same name; a blank value adds no
                // condition and is left out of the message.
                var value = typeof(InvOtransferEditDTO).GetProperty(item.Name)?.GetValue(_invOtransferEditDTO, null);
                if (value != null && !value.ToString().CheckIsNull())
                {
                    exp.Append(item.Name, value);
                    fieldDictionary.Add(item.Name, value.ToString());
                }
            }
            // Only the first match is used. Example: EXTERNAL_OTRANSFER_ID "X1" becomes a query
            // for non-cancelled, non-voided orders whose EXTERNAL_OTRANSFER_ID is X1.
            var existModel = repo.GetQueryableByQuery(exp.GetExpression(), false).FirstOrDefault();
            if (existModel != null)
            {
                // A match with the same order number and external number is the order itself, so
                // saving it again does not count as a duplicate.
                if (_invOtransferEditDTO != null && _invOtransferEditDTO.OTRANSFER_ID == existModel.OTRANSFER_ID && _invOtransferEditDTO.EXTERNAL_OTRANSFER_ID == existModel.EXTERNAL_OTRANSFER_ID)
                {
                    return;
                }
                // Message lists each checked field as label:value, then the existing order's
                // number, under code INVOTRANSFER000001.
                var msg = string.Empty;
                foreach (var item in fieldDictionary)
                {
                    msg += C.R(item.Key) + ":" + item.Value + ",";
                }

                msg += string.Format(C.R("Inbound_000197"), existModel.OTRANSFER_ID);
                throw new BusinessException(msg, "INVOTRANSFER000001");
            }
        }
        /// <summary>
        /// Maps into a new entity, so DTO changes made after this point do not reach the order; for
        /// that reason SetDefaultValue runs before it.
        /// </summary>
        private void GenerateOrder()
        {
            _invOtransfer = WmsAutoMapper.Mapper.Map<InvOtransferEditDTO, inv_otransfer>(_invOtransferEditDTO);
        }
        /// <summary>
        /// Each SKU owner comes from the owner cache and falls back to the owner itself: if owner A
        /// has SKU_OWNER_ID B, then B is used; an owner C without one gives C. The same rule
        /// applies to the target owner.
        /// </summary>
        private void FillingDto()
        {
            var owner = ownerInfo.GetOwner(_invOtransfer.OWNER_ID, false);
            if (owner == null || string.IsNullOrEmpty(owner.SKU_OWNER_ID))
                _invOtransfer.SKU_OWNER_ID = _invOtransfer.OWNER_ID;
            else
                _invOtransfer.SKU_OWNER_ID = owner.SKU_OWNER_ID;
            owner = ownerInfo.GetOwner(_invOtransfer.TO_OWNER_ID, false);
            if (owner == null || string.IsNullOrEmpty(owner.SKU_OWNER_ID))
                _invOtransfer.TO_SKU_OWNER_ID = _invOtransfer.TO_OWNER_ID;
            else
                _invOtransfer.TO_SKU_OWNER_ID = owner.SKU_OWNER_ID;
            // A status of 0 means the caller set none, and it becomes New.
            if (_invOtransfer.OTRANSFER_STATUS_SC == 0)
                _invOtransfer.OTRANSFER_STATUS_SC = InvOtransferStatus.New;
            CommonMethod.AutoFillModelData(_invOtransfer, unity, true, true);
            CommonMethod.ConvertNULL(_invOtransfer);
            // Read after AutoFillModelData and ConvertNULL, so a blank transfer date takes the
            // CREATED_DATE the entity holds at that point.
            if (!_invOtransfer.OTRANSFER_DATE.HasValue)
                _invOtransfer.OTRANSFER_DATE = _invOtransfer.CREATED_DATE;
        }
        /// <summary>
        /// 获取货权转移参数
        /// </summary>
        /// <returns></returns>
        private owner_inv_setting GetOwnerInvSetting()
        {
            //当前订单类型 对应的信息，没有就按当前业务类型仓库下的缺省配置取
            owner_inv_setting ownerOrderSettingmodel = null;
            // Only active settings of the SKU owner are read, for business type OwnerTransfer and
            // this order type; if there are several, ReturnSettngFilter picks one, and if there
            // are none the result is null.
            var ownerOrderSettingmodels = repo.GetByQuery<owner_inv_setting>(d => d.OWNER_ID == _invOtransfer.SKU_OWNER_ID && d.BUSINESS_TYPE_SC.Equals("OwnerTransfer") && d.ORDER_TYPE_SC == _invOtransfer.OTRANSFER_TYPE_SC && d.IS_ACTIVE.Equals("Y"));
            if (ownerOrderSettingmodels != null && ownerOrderSettingmodels.Count > 0)
            {
                ownerOrderSettingmodel = invCommonMethod.ReturnSettngFilter<inv_otransfer>(unity, _invOtransfer, ownerOrderSettingmodels);
            }
            return ownerOrderSettingmodel;
        }

        /// <summary>
        /// 按照业务流程产生流程状态
        /// </summary>
        /// <param name="ownerInvSetting"></param>
        /// <param name="ownerInvSettingDetails"></param>
        private List<inv_otransfer_status> GenerateStatusByOwnerSetting(owner_inv_setting ownerInvSetting, List<owner_inv_setting_list> ownerInvSettingDetails)
        {
            // Makes one step row per setting detail in the given order (sorted by SEQ_NO in
            // Create), taking SEQ_NO and status code from the detail.
            var userInfo = UserContext.GetLoginUser();
            var ownerProcesses = new List<inv_otransfer_status>();
            var whGid = CommonMethod.GetWhGid(unity);
            var statusDict = CommonMethod.GetSysCodeDictonary("OtransferStatus", unity);
            foreach (var item in ownerInvSettingDetails)//当前货主订单流程详细
            {
                var invOtransferStatus = new inv_otransfer_status();
                invOtransferStatus.GUID = Guid.NewGuid().ToString("N");//流程唯一索引
                invOtransferStatus.ORDER_ID = _invOtransfer.OTRANSFER_ID;//货权转移单号
                invOtransferStatus.SEQ_NO = item.SEQ_NO;//执行顺序
                invOtransferStatus.STATUS = item.EXECUTE_STEP_SC;//执行状态值
                invOtransferStatus.STATUS_NAME = item.EXECUTE_STEP_DESCR;
                // The name from the OtransferStatus system codes takes precedence over the
                // setting's own description.
                if (statusDict.ContainsKey(item.EXECUTE_STEP_SC.ToString()))
                {
                    invOtransferStatus.STATUS_NAME = statusDict[item.EXECUTE_STEP_SC.ToString()];
                }

                invOtransferStatus.WH_ID = whGid;//仓库号
                // Steps at or below the order's current status are marked done by the current user
                // at the current time; later steps stay blank.
                if (item.EXECUTE_STEP_SC <= _invOtransfer.OTRANSFER_STATUS_SC)
                {
                    invOtransferStatus.EXECUTE_BY = userInfo.UserID;
                    invOtransferStatus.EXECUTE_B_DATE = DateTime.Now;
                    invOtransferStatus.EXECUTE_E_DATE = DateTime.Now;

                }//流程开始时间
                CommonMethod.AutoFillModelData(invOtransferStatus, unity, true, true);
                ownerProcesses.Add(invOtransferStatus);
            }
            return ownerProcesses;
        }

        /// <summary>
        /// Used when the owner has no setting: it reads the InvOtransferStatus constants by
        /// reflection and makes one step per constant that has a TransferStatus system code.
        /// </summary>
        private List<inv_otransfer_status> GenerateStatusByDefault()
        {
            var userInfo = UserContext.GetLoginUser();
            var whGid = CommonMethod.GetWhGid(unity);
            var defaultOwnerProcesses = new List<inv_otransfer_status>();
            var fields = typeof(InvOtransferStatus).GetFields();
            var sysCodes = CommonMethod.GetSysCodeDictonary("TransferStatus", unity);
            decimal index = 10;
            foreach (var field in fields)
            {
                // Constants whose name contains "Part" are skipped, as are values with no system
                // code, and neither uses up a sequence number.
                if (field.Name.Contains("Part"))
                {
                    continue;
                }
                var sysCodeValue = field.GetValue(field.Name).ToString();
                if (!sysCodes.ContainsKey(sysCodeValue))
                {
                    continue;
                }
                var invOtransferStatus = new inv_otransfer_status();
                invOtransferStatus.GUID = CommonMethod.GenerateGUID();//流程唯一索引
                invOtransferStatus.ORDER_ID = _invOtransfer.OTRANSFER_ID;//货权转移单号
                invOtransferStatus.SEQ_NO = index;//执行顺序
                invOtransferStatus.STATUS = int.Parse(field.GetValue(field.Name).ToString());//执行状态值
                invOtransferStatus.STATUS_NAME = sysCodes[sysCodeValue];
                invOtransferStatus.WH_ID = whGid;//仓库号


                //流程状态为当前状态显示已执行过的时间及执行人
                if (int.Parse(field.GetValue(field.Name).ToString()) <= _invOtransfer.OTRANSFER_STATUS_SC)
                {
                    invOtransferStatus.EXECUTE_BY = userInfo.UserID;
                    invOtransferStatus.EXECUTE_B_DATE = DateTime.Now;//流程开始时间
                    invOtransferStatus.EXECUTE_E_DATE = DateTime.Now;
                }
                CommonMethod.AutoFillModelData(invOtransferStatus, unity, true, true);
                defaultOwnerProcesses.Add(invOtransferStatus);
                // Sequence numbers go up by 10 only for kept steps: three kept constants give 10,
                // 20 and 30.
                index = index + 10;
            }
            return defaultOwnerProcesses;
        }
        /// <summary>
        /// Loads the owner and the target owner into the owner cache in one query, before they
        /// are checked.
        /// </summary>
        private void RegistOwner()
        {
            ownerInfo.AddOwners(new[] { _invOtransferEditDTO.OWNER_ID, _invOtransferEditDTO.TO_OWNER_ID });
        }

        /// <summary>
        /// On create, blank mode, reason, type and source take the defaults the other transfer
        /// orders use (Normal / FromManual), so the owner setting checks can read them.
        /// </summary>
        private void SetDefaultValue(bool isCreate)
        {
            // On update the DTO fields are kept as the caller gave them.
            if (!isCreate)
            {
                return;
            }
            if (string.IsNullOrEmpty(_invOtransferEditDTO.OTRANSFER_MODE_SC))
            {
                _invOtransferEditDTO.OTRANSFER_MODE_SC = "Normal";
            }
            if (string.IsNullOrEmpty(_invOtransferEditDTO.OTRANSFER_REASON_SC))
            {
                _invOtransferEditDTO.OTRANSFER_REASON_SC = "Normal";
            }
            if (string.IsNullOrEmpty(_invOtransferEditDTO.OTRANSFER_TYPE_SC))
            {
                _invOtransferEditDTO.OTRANSFER_TYPE_SC = "Normal";
            }
            if (string.IsNullOrEmpty(_invOtransferEditDTO.ORDER_FROM_SC))
            {
                _invOtransferEditDTO.ORDER_FROM_SC = "FromManual";
            }
        }

        /// <summary>
        /// A number the caller supplied is kept; otherwise the next number of the INV_OTRANSFER
        /// sequence is drawn for this warehouse. Create calls this first so the duplicate
        /// self-match and the step rows use the number.
        /// </summary>
        private void GeneralOtransferId()
        {
            if (string.IsNullOrEmpty(_invOtransferEditDTO.OTRANSFER_ID))
            {
                _invOtransferEditDTO.OTRANSFER_ID = _nextNumberGenService.GenNextNumStr("INV_OTRANSFER", _whConfig);
            }
        }


        /// <summary>
        /// 检查货权转移参数
        /// </summary>
        /// <param name="ownerInvSettingmodel"></param>
        /// <param name="ownerInvSettingDetails"></param>
        private void CheckOwnerInvSetting(owner_inv_setting ownerInvSettingmodel, List<owner_inv_setting_list> ownerInvSettingDetails)
        {
            // On create a blank source has already become FromManual, so a setting with IS_MANUL
            // "N" rejects such orders.
            if (ownerInvSettingmodel.IS_MANUL.Equals("N") && _invOtransfer.ORDER_FROM_SC.Equals("FromManual"))
            {
                throw new BusinessException(C.R("BaseInfoService_000010") + _invOtransfer.OWNER_ID +
                    "," + C.R("TRANSFER_TYPE_SC") + ":" + _invOtransfer.OTRANSFER_TYPE_SC +
                    C.R("InboundInfoService_000009")
                );
            }
            if (ownerInvSettingmodel.IS_SO.Equals("N") && _invOtransfer.ORDER_FROM_SC.Equals("FromSo"))
            {
                throw new BusinessException(C.R("BaseInfoService_000010") + _invOtransfer.OWNER_ID +
                    "," + C.R("TRANSFER_TYPE_SC") + ":" + _invOtransfer.OTRANSFER_TYPE_SC +
                    C.R("InboundInfoService_000010") + "SO");
            }
            if (ownerInvSettingmodel.IS_OMS.Equals("N") && _invOtransfer.ORDER_FROM_SC.Equals("FromOms"))
            {
                throw new BusinessException(C.R("BaseInfoService_000010") + _invOtransfer.OWNER_ID +
                    "," + C.R("TRANSFER_TYPE_SC") + ":" + _invOtransfer.OTRANSFER_TYPE_SC +
                    C.R("InboundInfoService_000010") + "OMS");
            }
            if (ownerInvSettingmodel.IS_EDI.Equals("N") && _invOtransfer.ORDER_FROM_SC.Equals("FromEdi"))
            {
                throw new BusinessException(C.R("BaseInfoService_000010") + _invOtransfer.OWNER_ID +
                    "," + C.R("TRANSFER_TYPE_SC") + ":" + _invOtransfer.OTRANSFER_TYPE_SC +
                    C.R("InboundInfoService_000010") + C.R("InboundInfoService_000011"));
            }
            if (ownerInvSettingmodel.IS_IMPORT.Equals("N") && _invOtransfer.ORDER_FROM_SC.Equals("FromImport"))
            {
                throw new BusinessException(C.R("BaseInfoService_000010") + _invOtransfer.OWNER_ID +
                    "," + C.R("TRANSFER_TYPE_SC") + ":" + _invOtransfer.OTRANSFER_TYPE_SC + C.R("InvInfoService_000458"));
            }
            if (!ownerInvSettingDetails.Any())
            {
                throw new BusinessException(C.R("BaseInfoService_000010") + _invOtransfer.OWNER_ID +
                    "," + C.R("TRANSFER_TYPE_SC") + ":" + _invOtransfer.OTRANSFER_TYPE_SC + C.R("InboundInfoService_000013"));
            }
        }
        /// <summary>
        /// 生成订单
        /// </summary>
        /// <returns></returns>
        public string Create()
        {
            // From here on, line numbering starts at 0 and edit checks are skipped for this
            // instance.
            isCreate = true;
            //产生单号；检查必填项；检查（长度，数据特征，数据来源）检验主数据是否存在；检查重复
            GeneralOtransferId();
            // Required check comes first so RegistOwner is never asked to load blank owners.
            CheckRequired(); RegistOwner();
            CheckOwnerExist(_invOtransferEditDTO.OWNER_ID);
            CheckOwnerExist(_invOtransferEditDTO.TO_OWNER_ID);
            CheckDuplicate();
            // Defaults have to be set before GenerateOrder so they reach the entity, and before
            // GetOwnerInvSetting, which filters on OTRANSFER_TYPE_SC.
            SetDefaultValue(true);
            GenerateOrder();
            // FillingDto sets SKU_OWNER_ID, which GetOwnerInvSetting needs to find the setting.
            FillingDto();

            /*预处理逻辑*/
            var ownerInvSetting = GetOwnerInvSetting();
            List<inv_otransfer_status> allProcess = null;
            if (ownerInvSetting != null)
            {
                // The steps are sorted by SEQ_NO, so the step rows follow the configured order.
                var ownerInvSettingList = repo.GetQueryableByQuery<owner_inv_setting_list>(d => d.INV_PS_GUID == ownerInvSetting.INV_PS_GUID, false).OrderBy(o => o.SEQ_NO).ToList();
                CheckOwnerInvSetting(ownerInvSetting, ownerInvSettingList);//检查有效性
                allProcess = GenerateStatusByOwnerSetting(ownerInvSetting, ownerInvSettingList);
            }
            else
            {
                allProcess = GenerateStatusByDefault();
            }
            _allProcess = allProcess;
            // An empty INV_PS_GUID marks an order that uses the default step list.
            _invOtransfer.INV_PS_GUID = ownerInvSetting != null ? ownerInvSetting.INV_PS_GUID : "";
            _invOtransfer.INV_OTRANSFER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(_invOtransfer.OTRANSFER_ID, _invOtransfer.INV_OTRANSFER_OPERATION_FLOW, allProcess, "INVOTRANSFER", true);
            /*后处理逻辑*/

            unitofWork.Insert(_invOtransfer);
            // The order and its steps are only queued here; the Commit at the end writes them
            // together.
            unitofWork.Insert(allProcess);

            this.Operation(SCM.WMS7.Service.OperationLog.Operation.New);
            //保存创建消息
            SaveCreateMessage();
            unitofWork.Commit();
            return _invOtransfer.OTRANSFER_ID;
        }

        /// <summary>
        /// Maps the filled entity back to a DTO, so the message carries derived values such as SKU
        /// owners and defaults, and not only the raw input.
        /// </summary>
        private void SaveCreateMessage()
        {
            _message.SaveUdfPostEventLog(C.R("货权转移新建"), WmsAutoMapper.Mapper.Map<inv_otransfer, InvOtransferEditDTO>(_invOtransfer, new InvOtransferEditDTO()), _invOtransfer.OTRANSFER_ID);
        }
        private void Operation(Operation operation)
        {
            _operationLogProcessor.Log(new OperationInfo
            {
                BussnessId = _invOtransfer.OTRANSFER_ID,
                OperationModule = OperationModule.OTRANSFER,
                Operation = operation,
            });
        }
        /// <summary>
        /// The way to attach a stored order before CreateDetails; on a new instance isCreate is
        /// still false, so line ids continue from the stored lines and the edit checks apply.
        /// </summary>
        public void SetOrder(inv_otransfer invOtransfer)
        {
            _invOtransfer = invOtransfer;
        }
        /// <summary>
        /// Replaces _details with only the new lines, so Details then returns just these until
        /// Reset is called.
        /// </summary>
        public void CreateDetails(List<InvOtransferDetailEditDTO> detailDtos)
        {
            CheckExist();
            CheckOrderCanEdit();
            DetailsValidate(detailDtos);
            LoadDataInfo(detailDtos);
            GenerateDetails(detailDtos);
            unitofWork.Insert(_details);
            this.Operation(SCM.WMS7.Service.OperationLog.Operation.NewDetail);
            unitofWork.Commit();
        }
        /// <summary>
        /// Target SKU, location, LPN and case default to the source values. Owner fields always
        /// come from the header; DetailsValidate has already rejected any line value that differs
        /// from it.
        /// </summary>
        private void SetDefault(inv_otransfer_detail detail)
        {
            if (string.IsNullOrEmpty(detail.TO_SKU_ID))
            {
                detail.TO_SKU_ID = detail.SKU_ID;
            }
            if (string.IsNullOrEmpty(detail.TO_LOC))
            {
                detail.TO_LOC = detail.LOC;
            }
            if (detail.TO_LPN_ID.CheckIsNull())
            {
                detail.TO_LPN_ID = detail.LPN_ID;
            }
            if (detail.TO_CASE_ID.CheckIsNull())
            {
                detail.TO_CASE_ID = detail.CASE_ID;
            }
            detail.SKU_OWNER_ID = _invOtransfer.SKU_OWNER_ID;
            detail.OWNER_ID = _invOtransfer.OWNER_ID;
            detail.TO_SKU_OWNER_ID = _invOtransfer.TO_SKU_OWNER_ID;
            detail.TO_OWNER_ID = _invOtransfer.TO_OWNER_ID;

            // The target SKU is looked up under the target goods owner TO_SKU_OWNER_ID.
            var sku = ownerInfo.GetSku(detail.SKU_OWNER_ID, detail.SKU_ID, false);
            // SKU_NAME and a default PACK_ID come from the source SKU under SKU_OWNER_ID; if the
            // SKU is not found, the mapped values stay.
            if (sku != null)
            {
                detail.SKU_NAME = sku.SKU_NAME;
                if (string.IsNullOrEmpty(detail.PACK_ID))
                    detail.PACK_ID = sku.PACK_ID;
            }
            // The target SKU is looked up under TO_SKU_OWNER_ID, which gives TO_SKU_NAME and a
            // default TO_PACK_ID.
            sku = ownerInfo.GetSku(detail.TO_SKU_OWNER_ID, detail.TO_SKU_ID, false);
            if (sku != null)
            {
                detail.TO_SKU_NAME = sku.SKU_NAME;
                if (string.IsNullOrEmpty(detail.TO_PACK_ID))
                    detail.TO_PACK_ID = sku.PACK_ID;
            }
            //默认包装
            if (!string.IsNullOrEmpty(detail.PACK_ID))
            {
                skuPackService.Init(detail.PACK_ID);
                // A blank UOM takes the pack's each-level UOM; otherwise the given UOM is looked
                // up in this pack.
                var pack = detail.UOM_ID.IsEmpty() ? skuPackService.EAPack : skuPackService.GetPackByUom(detail.UOM_ID);
                if (pack != null)
                {
                    detail.UOM_ID = pack.UOM_ID;
                    // If the pack has no each-level entry, the chosen UOM is used as the each UOM.
                    detail.EA_UOM_ID = skuPackService.EAPack?.UOM_ID ?? pack.UOM_ID;
                    detail.PACK_QTY = pack.PACK_QTY;
                }
            }
            // This runs after the source block, so UOM_ID is usually filled by now. Example: blank
            // UOM with both packs set takes the source EA UOM, then looks that UOM up in
            // TO_PACK_ID and, if found, overwrites UOM, EA UOM and PACK_QTY; if not found, the
            // source values stay.
            if (!string.IsNullOrEmpty(detail.TO_PACK_ID))
            {
                skuPackService.Init(detail.TO_PACK_ID);
                var pack = detail.UOM_ID.IsEmpty() ? skuPackService.EAPack : skuPackService.GetPackByUom(detail.UOM_ID);
                if (pack != null)
                {
                    detail.UOM_ID = pack.UOM_ID;
                    detail.EA_UOM_ID = skuPackService.EAPack?.UOM_ID ?? pack.UOM_ID;
                    detail.PACK_QTY = pack.PACK_QTY;
                }
            }
            detail.OTRANSFER_ID = _invOtransfer.OTRANSFER_ID;
            detail.OTRANSFER_STATUS_SC = InvOtransferStatus.New;
            CommonMethod.AutoFillModelData(detail, unity, true, true);
            // Set after AutoFillModelData, so the warehouse from the config is the one kept.
            detail.WH_ID = _whConfig.WH_GID;
            // ORIGINAL_QTY keeps the requested quantity as given at creation.
            detail.ORIGINAL_QTY = detail.OTRANSFER_QTY;

            CommonMethod.ConvertNULL(detail);
        }

        /// <summary>
        /// Runs once per instance because of IsLoadData; a later call with other lines registers
        /// none of their ids.
        /// </summary>
        private void LoadDataInfo(List<InvOtransferDetailEditDTO> detailDtos)
        {
            if (IsLoadData)
            {
                return;
            }
            var locIds = detailDtos.Select(s => s.LOC).ToList();
            var toLocIds = detailDtos.Select(s => s.TO_LOC).ToList();
            // Source and target locations are merged and nulls removed, so each location is
            // registered once.
            locIds = locIds.Union(toLocIds).RemoveNull().ToList();
            var skuIds = detailDtos.Select(s => s.SKU_ID).RemoveNull().ToArray();
            var toSkuIds = detailDtos.Select(s => s.TO_SKU_ID).RemoveNull().ToArray();
            var packIds = detailDtos.Select(s => s.PACK_ID).RemoveNull().ToList();
            var toPackIds = detailDtos.Select(s => s.TO_PACK_ID).RemoveNull().ToList();
            packIds = packIds.Union(toPackIds).ToList();

            locData.RegisterIds(locIds);
            ownerInfo.GetOwner(_invOtransfer.OWNER_ID, false);
            // Source SKUs are registered under OWNER_ID and target SKUs under TO_OWNER_ID, each
            // with its SKU rules.
            ownerInfo.AddSkus(_invOtransfer.OWNER_ID, skuIds);
            ownerInfo.AddSkus(_invOtransfer.TO_OWNER_ID, toSkuIds);

            ownerInfo.AddSkuRules(_invOtransfer.OWNER_ID, skuIds);
            ownerInfo.AddSkuRules(_invOtransfer.TO_OWNER_ID, toSkuIds);
            skuPackService.Register2(packIds);
            IsLoadData = true;
        }

        /// <summary>
        /// Checks every line before any line is built, so one bad line rejects the whole batch with
        /// its order number and LINE_ID.
        /// </summary>
        private void DetailsValidate(List<InvOtransferDetailEditDTO> detailDtos)
        {
            var ownerId = _invOtransfer.OWNER_ID;
            var toOwnerId = _invOtransfer.TO_OWNER_ID;
            foreach (var detail in detailDtos)
            {
                // A line owner is compared with the header only when both are given; a blank line
                // owner passes.
                if (!string.IsNullOrEmpty(ownerId) && !string.IsNullOrEmpty(detail.OWNER_ID) && !detail.OWNER_ID.Equals(ownerId))
                {
                    throw new BusinessException(string.Format("{0},{1}," + C.R("Processor_000053") + ",{2},{3}," + C.R("Inv_000179")
                        , detail.OTRANSFER_ID, detail.LINE_ID.ToString(), detail.OWNER_ID, ownerId));
                }
                if (!string.IsNullOrEmpty(toOwnerId) && !string.IsNullOrEmpty(detail.TO_OWNER_ID) && !detail.TO_OWNER_ID.Equals(toOwnerId))
                {
                    throw new BusinessException(string.Format("{0},{1}," + C.R("Processor_000053") + ",{2},{3}," + C.R("Inv_000180")
                        , detail.OTRANSFER_ID, detail.LINE_ID.ToString(), detail.TO_OWNER_ID, toOwnerId));
                }
                // Blank line owners are replaced by the header owners before comparing. Example: A
                // to A with SKU S to S is rejected unless options.IsNotCheckSaveOwnerSku is set; A
                // to B with S to S passes.
                if ((string.IsNullOrEmpty(detail.OWNER_ID) ? ownerId : detail.OWNER_ID) == (string.IsNullOrEmpty(detail.TO_OWNER_ID) ? toOwnerId : detail.TO_OWNER_ID) && detail.SKU_ID == detail.TO_SKU_ID)
                {
                    if (options == null || !options.IsNotCheckSaveOwnerSku)
                    {
                        throw new BusinessException(string.Format(C.R("Inv_000181"), detail.OWNER_ID, detail.TO_OWNER_ID, detail.SKU_ID, detail.TO_SKU_ID));
                    }
                }
                if (!string.IsNullOrEmpty(detail.SKU_OWNER_ID) && !detail.SKU_OWNER_ID.Equals(_invOtransfer.SKU_OWNER_ID))
                {
                    throw new BusinessException(string.Format("{0},{1}," + C.R("Processor_000053") + ",{2},{3}," + C.R("Inv_000182")
                        , detail.OTRANSFER_ID, detail.LINE_ID.ToString(), detail.SKU_OWNER_ID, _invOtransfer.SKU_OWNER_ID));
                }
                if (!string.IsNullOrEmpty(detail.TO_SKU_OWNER_ID) && !detail.TO_SKU_OWNER_ID.Equals(_invOtransfer.TO_SKU_OWNER_ID))
                {
                    throw new BusinessException(string.Format("{0},{1}," + C.R("Processor_000053") + ",{2},{3}," + C.R("Inv_000183")
                        , detail.OTRANSFER_ID, detail.LINE_ID.ToString(), detail.TO_SKU_OWNER_ID, _invOtransfer.TO_SKU_OWNER_ID));
                }
                // Quantity must be positive and pack factor must not be negative.
                if (detail.OTRANSFER_QTY.GetDecValue() <= 0)
                {
                    throw new BusinessException(string.Format("{0},{1}," + C.R("Inv_000162"), detail.OTRANSFER_ID, detail.LINE_ID.ToString()));
                }
                if (detail.PACK_FACTOR.GetDecValue() < 0)
                {
                    throw new BusinessException(string.Format("{0},{1}," + C.R("Inv_000184"), detail.OTRANSFER_ID, detail.LINE_ID.ToString()));
                }
                if (!string.IsNullOrEmpty(detail.SKU_ID))
                {
                    // The source SKU is checked under the line's SKU owner, or under the line
                    // owner when that is blank.
                    var ownerId2 = string.IsNullOrEmpty(detail.SKU_OWNER_ID) ? detail.OWNER_ID : detail.SKU_OWNER_ID;
                    CheckSku(ownerId2, detail.SKU_ID);
                }
                if (!string.IsNullOrEmpty(detail.TO_SKU_ID))
                {
                    var ownerId2 = string.IsNullOrEmpty(detail.TO_SKU_OWNER_ID) ? detail.TO_OWNER_ID : detail.TO_SKU_OWNER_ID;
                    CheckSku(ownerId2, detail.TO_SKU_ID);
                }
                // Each given pack must exist in the pack service; the error reports the source SKU
                // for both packs.
                if (!string.IsNullOrEmpty(detail.PACK_ID))
                {
                    skuPackService.Init(detail.PACK_ID);
                    if (!skuPackService.HasPack)
                    {
                        throw new BusinessException(string.Format("{0},{1},{2}," + C.R("Inv_000186") + "," + C.R("Inv_000166"), detail.OTRANSFER_ID, detail.LINE_ID.ToString(), detail.SKU_ID));
                    }
                }
                if (!string.IsNullOrEmpty(detail.TO_PACK_ID))
                {
                    skuPackService.Init(detail.TO_PACK_ID);
                    if (!skuPackService.HasPack)
                    {
                        throw new BusinessException(string.Format("{0},{1},{2}," + C.R("Inv_000187") + "," + C.R("Inv_000166"), detail.OTRANSFER_ID, detail.LINE_ID.ToString(), detail.SKU_ID));
                    }
                }
                detail.ToValidate(true, 3);
            }
        }

        public inv_otransfer Order => _invOtransfer;
        /// <summary>
        /// Rejects a SKU that is not in the owner cache, and a SKU whose IS_ACTIVE is not "Y".
        /// </summary>
        private void CheckSku(string ownerId, string skuId)
        {
            var sku = ownerInfo.GetSku(ownerId, skuId, false);
            if (sku is null)
            {
                throw new BusinessException(string.Format("{0},{1},{2}," + C.R("Inv_000165") + "," + C.R("Inv_000166"), _invOtransfer.OTRANSFER_ID, ownerId, skuId));
            }
            if ("Y" != sku.IS_ACTIVE)
            {
                throw new BusinessException(C.R("OWNER_ID") + ownerId + "," + C.R("SKU_ID") + skuId + ",未启用");
            }
        }
        /// <summary>
        /// New line ids continue from the highest stored LINE_ID in steps of 10: with a stored
        /// maximum of 30, two new lines get 40 and 50, and on create they start at 10.
        /// </summary>
        private void GenerateDetails(List<InvOtransferDetailEditDTO> detailDtos)
        {
            decimal maxLineId = GetMaxLineId();
            _details = new List<inv_otransfer_detail>();
            foreach (var invOtransferDetailEditDto in detailDtos)
            {
                var invDetail = WmsAutoMapper.Mapper.Map<InvOtransferDetailEditDTO, inv_otransfer_detail>(invOtransferDetailEditDto);
                SetDefault(invDetail);
                _details.Add(invDetail);
            }

            _details.ForEach(detail => {
                detail.LINE_ID = maxLineId + 10;
                maxLineId += 10;
            });
        }

        /// <summary>
        /// Reads the stored lines, not _details, so lines queued but not yet committed are not
        /// counted.
        /// </summary>
        private decimal GetMaxLineId()
        {
            decimal maxLineId = 0;
            if (isCreate)
            {
                return maxLineId;
            }
            var originalDetails = repo.GetByQuery<inv_otransfer_detail>(n => n.OTRANSFER_ID == _invOtransfer.OTRANSFER_ID);
            if (originalDetails.Any())
            {
                maxLineId = originalDetails.Max(n => n.LINE_ID);
            }
            return maxLineId;
        }

        private void CheckLocExist(string locId)
        {
            locData.Register(locId);
            var loc = locData.GetLocation();
            if (loc == null)
            {
                throw new BusinessException(C.R("InvOtransferServiceNew_00002").FormatStr(C.R("LOC"), locId));
            }
            if (loc.IS_ACTIVE != "Y")
            {
                throw new BusinessException(C.R("InvOtransferServiceNew_00003").FormatStr(C.R("LOC"), locId));
            }
        }
        /// <summary>
        /// A closed order cannot be edited. Orders of type InvMove may take lines in any other
        /// status, while all other types must still be New.
        /// </summary>
        private void CheckOrderCanEdit()
        {
            if (isCreate)
            {
                return;
            }
            if (_invOtransfer.OTRANSFER_STATUS_SC.Equals(InvTransferStatus.Closed))
            {
                throw new BusinessException(C.R("InvOtransferServiceNew_00004").FormatStr(C.R("OTRANSFER_ID"), _invOtransfer.OTRANSFER_ID));
            }
            if (_invOtransfer.OTRANSFER_TYPE_SC != "InvMove")
            {
                if (!_invOtransfer.OTRANSFER_STATUS_SC.Equals(InvTransferStatus.New))
                {
                    throw new BusinessException(C.R("InvOtransferServiceNew_00005").FormatStr(C.R("OTRANSFER_ID"), _invOtransfer.OTRANSFER_ID));
                }
            }
        }
        /// <summary>
        /// Needs an order set by Create or SetOrder before any line is added.
        /// </summary>
        private void CheckExist()
        {
            if (_invOtransfer == null)
            {
                throw new BusinessException(C.R("InvOtransferServiceNew_00006").FormatStr(C.R("OTRANSFER_ID"), string.Empty));
            }
        }
        /// <summary>
        /// Loads the order's steps once and caches them; Reset clears them so the next read queries
        /// again.
        /// </summary>
        public List<inv_otransfer_status> InvOtransferStatuss
        {
            get
            {
                if (_allProcess == null)
                {
                    _allProcess = repo.GetByQuery<inv_otransfer_status>(n => n.ORDER_ID == _invOtransfer.OTRANSFER_ID);
                }
                return _allProcess;
            }
        }
        private List<inv_otransfer_detail> _details;
        /// <summary>
        /// Loads the stored lines once; after CreateDetails it holds only the lines just added.
        /// </summary>
        public List<inv_otransfer_detail> Details
        {
            get
            {
                if (_details == null)
                {
                    _details = repo.GetByQuery<inv_otransfer_detail>(n => n.OTRANSFER_ID == _invOtransfer.OTRANSFER_ID);
                }
                return _details;
            }
        }
        public void Reset()
        {
            this._allProcess = null;
            this._details = null;
        }

        /// <summary>
        /// Set by LoadDataInfo after its first run so the caches are filled once.
        /// </summary>
        private bool IsLoadData;
        #endregion

        /// <summary>
        /// The services and caches the members above read (none of them was assigned anywhere), resolved from the work context
        /// as InvMoveServiceNew resolves its own.
        /// </summary>
        public InvOtransferServiceNew(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.unitofWork = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            this.invCommonMethod = unity.Resolve<InvCommonMethod>();
            this.ownerInfo = unity.Resolve<CacheOwnerInfo>();
            this.invTransRecord = unity.Resolve<InvTransRecord>();
            this.invFunction = unity.Resolve<InvFunction>();
            this._nextNumberGenService = unity.Resolve<NextNumGenService>();
            // The warehouse config is read once here and used for numbering and for line WH_ID.
            this._whConfig = CommonMethod.GetWh(unity);
            this._operationLogProcessor = unity.Resolve<IOperationLogProcessor>();
            this._message = unity.Resolve<MessageTool>();
            this.locData = unity.Resolve<CacheLocationData>();
            this.parterData = unity.Resolve<CacheParterData>();
            this.skuPackService = unity.Resolve<ISkuPackService>();
            this.lotData = unity.Resolve<CacheLotData>();
            this._uniqueKeyFields = new List<string>();
        }

        /// <summary>
        /// 查重字段: the order's upstream number (EXTERNAL_OTRANSFER_ID) when the order carries one - an upstream owner transfer
        /// sent twice is the duplicate CheckDuplicate and GetUniqueKey guard against; no field (no check) otherwise.
        /// </summary>
        public void BuildDuplicateFields()
        {
            // The list is rebuilt on each call, so a DTO without an external number clears any
            // field added before.
            _uniqueKeyFields = new List<string>();
            if (!string.IsNullOrEmpty(_invOtransferEditDTO?.EXTERNAL_OTRANSFER_ID))
            {
                _uniqueKeyFields.Add("EXTERNAL_OTRANSFER_ID");
            }
        }

        /// <summary>
        /// 一键确认: allocates the order's open lines and confirms the picks that makes, through the step processors as
        /// InvOtransferAppService.AutoAllocateAsPossible and AutoConfirmAsPossible run them, on the order of the related
        /// data: the steps, lines and picks of an order just created (OneKeyConfirm) as the caller attached them, those
        /// of another order loaded by otransferId. The first failure stops it; isCommit false
        /// leaves the commit to the caller.
        /// </summary>
        public void OneClickConfirm(string otransferId, bool isCommit = true)
        {
            // Registering the order loads its lines and picks into the shared related data that
            // both processors read.
            _relatedData ??= unity.Resolve<CacheInvOtransferRelatedData>();
            _relatedData.Register(otransferId);
            var allocate = OnRelatedData(unity.Resolve<Common.Processor.OrderProcessor.InvOtransfer.AllocateProcessor>());
            // Only lines with open quantity are passed on: OTRANSFER_QTY 10 with 4 allocated and 3
            // confirmed is included, while 10 with 6 and 4 is not.
            allocate.SetProcessData(_relatedData.GetDetails().Where(n => n.OTRANSFER_QTY > n.OTRANSFER_ALLOCATED_QTY + n.OTRANSFER_CONFIRM_QTY).ToList());
            allocate.Exceute(otransferId);
            // The picks and stock of the allocation go to the context, where the lots the confirmation makes are saved
            // at once (CommonMethod.GetOrGenerateLot) with what it holds.
            unitofWork.OnlyCommitToUnitOfWork();
            var confirm = OnRelatedData(unity.Resolve<Common.Processor.OrderProcessor.InvOtransfer.ConfirmProcessor>());
            // Only picks still in status New are confirmed, which includes the picks the
            // allocation step just made.
            confirm.SetProcessData(_relatedData.GetPicks().Where(n => n.OTRANSFER_STATUS_SC == InvOtransferStatus.New).ToList());
            confirm.Exceute(otransferId);
            // With isCommit false, allocation and confirmation stay in the unit of work for the
            // caller to commit.
            if (isCommit)
            {
                unitofWork.Commit();
            }
        }

        /// <summary>A step processor on the related data, the order's status taken from those lines, saved by the caller.</summary>
        private T OnRelatedData<T>(T processor) where T : Common.Processor.OrderProcessor.InvOtransfer.InvOtransferFlowAbstratorProcessor
        {
            // Options may be null here when SetOptions was not called.
            processor.SetOptions(options);
            // Auto commit is turned off so that the commit is done by OneClickConfirm or its
            // caller, and with update-order ignored the processor does not save the order itself.
            processor.SetIsAutoCommit(false);
            processor.SetIgnoreUpdateOrder(true);
            // Both processors get the same related data, so the allocate step's changes are
            // visible to the confirm step.
            processor.SetRelatedData(_relatedData);
            return processor;
        }
    }
}
