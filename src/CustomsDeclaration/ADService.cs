using Autofac.Core;
using FluentFTP.Helpers;
using Microsoft.EntityFrameworkCore;
using MySqlConnector;
using Quantum.Applications.Services;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.FileEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.FrameworkCore.QuantumEnv;
using SCM.Configration.DTO.Edit;
using SCM.Contract.WebWork.IService.Proxy;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api.AD;
using SCM.WMS7.DTO.CustomsDeclaration.AD;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.UI;
using SCM.WMS7.DTO.UI.Basic;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text;
using Dapper;
using SCM.WMS7.Service.SkuManage;
using System.IO;
using SCM.Contract.Configration.IService.Proxy;
using Quantum.FrameWorkCore.JsonEx;


namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class ADService : BaseService, IADService
    {
        /// <summary>
        /// Unity Context
        /// </summary>
        IWmsWorkContext _unity;

        /// <summary>
        /// 仓储基础对象
        /// </summary>
        CrudRepositoryBase _repo;

        /// <summary>
        /// 工作单元对象
        /// </summary>
        private UnitOfWork<scmwmsContext> _unitofWork;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public ADService(UnitOfWork<scmwmsContext> unitofWork, IWmsWorkContext unity)
        {
            this._unitofWork = unitofWork;
            this._unity = unity;
            this._repo = unity.Resolve<CrudRepositoryBase>();
            this._inboundservice = unity.Resolve<InboundInfoService>();
        }

        /// <summary>
        /// 当前需要操作的物料规则
        /// </summary>
        private sku_rule _skuRule;

        /// <summary>
        /// 登陆用户信息
        /// </summary>
        private DTO_LOGIN_USER_INFO _user;

        /// <summary>
        /// The logged-in user is fetched from the session once and then cached in _user. Later
        /// calls in the same service instance reuse it and do not read the session again.
        /// </summary>
        private DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                if (_user == null)
                {
                    _user = UserSession.UserContext.GetLoginUser();
                }

                return _user;
            }
        }

        private List<sku_rule> _skuRules;

        /// <summary>
        /// 物料Id
        /// </summary>
        private string _skuId;

        /// <summary>
        /// 业主id
        /// </summary>
        private string _ownerId;

        /// <summary>
        /// 订单号
        /// </summary>
        private string _orderId;

        /// <summary>
        /// 库位
        /// </summary>
        private string _loc;

        /// <summary>
        /// 箱号
        /// </summary>
        private string _caseId;

        /// <summary>
        /// lpn
        /// </summary>
        private string _lpnId;

        /// <summary>
        /// 出库订单记录
        /// </summary>
        private shipping_order _order;

        /// <summary>
        /// Lpn列表
        /// </summary>
        private List<lpn_detail> _lpns;


        /// <summary>
        /// 是否强制生成新的拣货库位任务
        /// </summary>
        private bool _isNextLoc;

        /// <summary>
        /// 具体拣货单行在库存中可推荐的所有物料批次库位集合
        /// </summary>
        private List<vinventory> _vinventoies;

        /// <summary>
        /// 出库订单行
        /// </summary>
        private v_shipping_detail_list _detail;

        private List<shipping_stockup_detail> _stockupDetails;

        private NextNumGenService _nextNumberGenService;

        private WHConfigQueryDTO _whModel;

        private readonly BaseInfoService _baseInfoService;

        /// <summary>
        /// 分配记录
        /// </summary>
        private Dictionary<shipping_stockup_detail, decimal> _stockupDetailProcess;

        /// <summary>
        /// 出库/备货 查询状态
        /// </summary>
        private List<int> _queryStatus;


        private InboundFunction _inboundFunction;

        private CacheLocInfo _cacheLocInfo;

        private AllocationProcessor _allocationProc;

        /// <summary>
        /// 库存记录
        /// </summary>
        private vinventory _inv;

        private InvInfoService _invInfoService;

        private ReceiptService _serviceReceipt;

        private InboundInfoService _inboundservice;
        private SkuPackService _skuPackService;
        private InboundCommonMethod _incommonmethod;
        private OutboundInfoService _outboundInfoService;


        /// <summary>
        /// 从FTP读取COA/说明书文件并作为收货记录附件上传
        /// </summary>
        public string AutoUploadReceiptDetailHistoryAD(string coaPath, string dataSheetPath, string ftpAddress, string ftpPort, string ftpUser, string ftpPwd, string ftpRoot, List<string> guids)
        {

            // Main method: attaches PDFs from FTP to receipt history rows. Each row that gets a
            // file is committed on its own, so a later failure does not undo attachments already
            // saved. The return value is always an empty string.
            var repo = _unity.Resolve<CrudRepositoryBase>();

            List<string> venderIds = new List<string>() { "NOVUS", "RDSI" };



            var query = repo.GetQueryableByQuery<receipt_detail_history>(q => true);

            // With no GUIDs passed in, only NOVUS and RDSI rows whose RDH_UDF2 is still empty are
            // picked up. Line 320 fills RDH_UDF2 once a file is attached, which keeps that row out
            // of later unattended runs. With explicit GUIDs the vendor and RDH_UDF2 filters are
            // skipped, so rows that already have an attachment are processed again.
            if (guids == null || !guids.Any())//若没有选择数据则需要按上述条件正常操作
            {
                query = query.Where(d => venderIds.Contains(d.VENDOR_ID) && string.IsNullOrEmpty(d.RDH_UDF2));
            }
            else//若有选择数据则直接根据guid进行操作
            {
                query = query.Where(w => guids.Contains(w.GUID));
            }




            List<receipt_detail_history> reciep = query.ToList();



            //指定供应商的GUID集合
            List<string> ownerIds = reciep.Select(s => s.OWNER_ID).Distinct().ToList();
            List<string> skuIds = reciep.Select(s => s.SKU_ID).Distinct().ToList();

            // All matching sku_rule rows are loaded in one query, then matched in memory per row
            // by owner and SKU. A row with no rule is logged and skipped.
            List<sku_rule> rules = repo.GetByQuery<sku_rule>(d => ownerIds.Contains(d.OWNER_ID) && skuIds.Contains(d.SKU_ID));



            // Uploads go under the tenant's TTID folder with a yyyyMMdd subfolder. The same
            // relative path goes into FILE_PATH.
            string upPath = Path.Combine(LoginUser.TTID, DateTime.Now.ToString("yyyyMMdd"));


            var fileType = ".pdf";
            FtpInfo ftps = new FtpInfo() { FtpPassword = ftpPwd, PassWord = ftpPwd, Ip = ftpAddress, FtpServerIP = ftpAddress.IndexOf(":") > -1 ? ftpAddress : string.Format("{0}:{1}", ftpAddress, string.IsNullOrWhiteSpace(ftpPort) ? 21 : Convert.ToInt32(ftpPort)), FtpUserID = ftpUser, UserName = ftpUser, RootFoler = ftpRoot, Port = string.IsNullOrWhiteSpace(ftpPort) ? 21 : Convert.ToInt32(ftpPort) };


            FtpClient ftpClinet = new FtpClient(ftps);


            // Passed by ref into IsExists and filled on the first directory listing. Every later
            // row in this run reuses that cached listing of coaPath and does not list the
            // directory again.
            FileStruct[] files = null;

            FtpClient upClient = new FtpClient();


            foreach (var item in reciep)
            {

                LogEx.LogInfo($"操作订单：{item.RECEIPT_ID}," + "货品：" + item.SKU_ID + ",供应商：" + item.VENDOR_ID);


                Dictionary<string, List<string>> fileNames = new Dictionary<string, List<string>>();

                sku_rule rule = rules.FirstOrDefault(f => f.OWNER_ID == item.OWNER_ID && f.SKU_ID == item.SKU_ID);


                if (rule == null)
                {
                    LogEx.LogInfo("货品信息：" + item.OWNER_ID + ",货品：" + item.SKU_ID + "，不存在或已删除");
                    continue;
                }

                LogEx.LogInfo($"操作订单：{item.RECEIPT_ID}," + "货品：" + item.SKU_ID + ",SKU_GROUP2：" + rule.SKU_GROUP2);

                //获取SKU货品属性
                bool v = item.VENDOR_ID == "RDSI" && rule.SKU_GROUP2 == "TOCRIS";
                //分两个环境获取文件名
                string skuName = item.SKU_ID.Replace("/", "_");
                // Both vendors always start with the plain "<sku>.pdf". IsExists takes the last
                // entry as the datasheet name, so this entry must stay at the end of the list.
                fileNames.Add("NOVUS", new List<string>() { $"{skuName}{fileType}" });
                fileNames.Add("RDSI", new List<string>() { $"{skuName}{fileType}" });

                //如果批次号不为空
                if (!string.IsNullOrEmpty(item.EXTERNAL_LOT))
                {
                    //RDSI且GROUP2属性为TOCRIS
                    if (v)
                    {
                        // TOCRIS file names use only the first 4 characters of the SKU plus the
                        // lot prefix from CheckExtLotSub. Example: SKU "1234AB" with lot "12_3"
                        // gives "1234_12.pdf". If that returns empty, the name ends up as
                        // "1234_.pdf".
                        skuName = skuName.Length > 4 ? skuName.Substring(0, 4) : skuName;

                        var extLot = CheckExtLotSub(item.EXTERNAL_LOT.Replace("/", "_"));

                        // The lot-specific COA name goes in at index 0, because IsExists checks
                        // only the first entry as the COA.
                        fileNames["RDSI"].Insert(0, $"{skuName}_{extLot}{fileType}");

                    }
                    else
                    {
                        var extLot = item.EXTERNAL_LOT.Replace("/", "_");

                        // Other RDSI lots are cut to 12 characters. Example: SKU "AB1" with lot
                        // "ABCDEFGHIJKLMN" gives "AB1_ABCDEFGHIJKL.pdf".
                        var subExtLot = extLot.Length > 12 ? extLot.Substring(0, 12) : extLot;

                        fileNames["RDSI"].Insert(0, $"{skuName}_{subExtLot}{fileType}");
                    }
                }
                // coaPath is passed only for RDSI, so NOVUS rows are only ever looked up in the
                // datasheet folder.
                if (fileNames.ContainsKey(item.VENDOR_ID))
                {
                    string downPath = string.Empty;
                    string fileName = string.Empty;
                    if (IsExists(fileNames[item.VENDOR_ID], ftpClinet, item.VENDOR_ID.Equals("RDSI") ? coaPath : null, dataSheetPath, ref downPath, ref fileName, ref files))
                    {
                        // The file is copied to the upload store under a new GUID name.
                        // DISPLAY_NAME keeps the FTP file name, which may be the "(" variant found
                        // by IsExists.
                        var stream = ftpClinet.DownLoad(downPath);
                        string id = Guid.NewGuid().ToString("N");
                        upClient.UpLoad(stream, $"{id}{fileType}", upPath);

                        AttachmentEditDTO attachment = new AttachmentEditDTO()
                        {
                            GUID = id,
                            CREATED_DATE = DateTime.Now,
                            DISPLAY_NAME = fileName,
                            FILE_PATH = Path.Combine(upPath, $"{id}{fileType}"),
                            RELATED_KEY = $"{LoginUser.TTID}.{item.GUID}",
                            RELATED_ID = item.GUID,
                            RELATED_TYPE = "WRP",
                            IS_COM_SOURCE = "N",
                            DOMAIN_NAME = "PUBLIC",
                            TT_ID = LoginUser.TTID
                        };

                        BaseInfoServiceProxy.GetInstance().SaveAttachment(attachment);
                        item.RDH_UDF1 = attachment.DISPLAY_NAME;
                        item.RDH_UDF2 = attachment.FILE_PATH;
                        repo.Update(item);
                        // Committed per row so each attachment persists on its own.
                        _unitofWork.Commit(true);


                    }
                }


            }
            return "";

        }


        /// <summary>
        /// 截取批次号前两位
        /// 有可能是数字
        /// 有可能是  数字_数字
        /// </summary>
        /// <returns></returns>
        private string CheckExtLotSub(string str)
        {
            // Returns the lot's leading number: two digits if the first two characters parse to a
            // value above 0, else one digit if the first character does. Otherwise it returns
            // empty. Examples: "05A" gives "5" (leading zero dropped), "3_2" gives "3", and "0_1"
            // gives "".
            int o = -1;
            str = str.Length > 2 ? str.Substring(0, 2) : str;
            if (Int32.TryParse(str, out o) && o > 0)
            {
                return o.ToString();
            }
            str = str.Length > 1 ? str.Substring(0, 1) : str;
            if (Int32.TryParse(str, out o) && o > 0)
            {
                return o.ToString();
            }



            return string.Empty;
        }

        /// <summary>
        /// 返回文件文件名称,返回文件目录检验文件是否存在
        /// </summary>
        /// <returns></returns>
        private bool IsExists(List<string> fileNameList, FtpClient ftpClinet, string coaPath, string dataSheetPath, ref string filePath, ref string fileName, ref FileStruct[] files)
        {
            // Precedence: the COA folder is tried first with the first name, using an exact match
            // and then a "(" variant. Only after that is the datasheet folder tried with the last
            // name. filePath and fileName hold whichever candidate was tried last.
            LogEx.LogInfo("读取参数：fileNameList：" + JsonConvert.JsonSerializer(fileNameList) + ",coaPath:" + coaPath + ",dataSheetPath:" + dataSheetPath);
            // The COA check needs a lot-specific name (list longer than 1). Rows without
            // EXTERNAL_LOT go straight to the datasheet lookup.
            if (!string.IsNullOrEmpty(coaPath) && fileNameList.Count > 1)//先校验coa文件
            {
                List<string> fileList = new List<string>();
                fileList.Add(fileNameList.FirstOrDefault());
                foreach (var item in fileList)
                {

                    StringBuilder coaPathBuilder = new StringBuilder(coaPath);
                    if (coaPath.LastIndexOf("/") != coaPath.Length - 1)
                    {
                        coaPathBuilder.Append("/");
                    }

                    fileName = item;
                    coaPathBuilder.Append(fileName);

                    filePath = coaPathBuilder.ToString();
                    // File.Exists here checks the local file system and is only written to the
                    // log. Whether the file exists is decided by ftpClinet.FileExists.
                    LogEx.LogInfo("返回文件文件名称：" + fileName + "，返回文件目录：" + filePath + "，是否存在：" + File.Exists(filePath));

                    if (ftpClinet.FileExists(filePath))
                    {
                        return true;

                    }

                    StringBuilder coaPathBuilder2 = new StringBuilder(coaPath);
                    if (coaPath.LastIndexOf("/") != coaPath.Length - 1)
                    {
                        coaPathBuilder2.Append("/");
                    }

                    // Fallback for renamed files: the first listed name that contains the base
                    // name (without ".pdf") and a "(" is taken. fileName is assumed to contain a
                    // '.', which the callers guarantee by appending ".pdf".
                    string fileNameMatchName = fileName.Substring(0, fileName.LastIndexOf('.'));
                    LogEx.LogInfo("读取目录下所有文件：" + fileNameMatchName + "*，返回文件目录：" + coaPath);
                    // A listing cached from an earlier row skips the DirectoryExists round trip.
                    // It is only fetched when still null.
                    if ((files != null && files.Any()) || ftpClinet.DirectoryExists(coaPath))
                    {
                        files = files == null ? ftpClinet.GetFiles(coaPath) : files;
                        try
                        {
                            if (files.Any(a => !string.IsNullOrWhiteSpace(a.Name) && a.Name.Contains(fileNameMatchName) && a.Name.Contains("(")))
                            {
                                fileName = files.First(f => !string.IsNullOrWhiteSpace(f.Name) && f.Name.Contains(fileNameMatchName) && f.Name.Contains("(")).Name;
                                coaPathBuilder2.Append(fileName);
                                filePath = coaPathBuilder2.ToString();
                                LogEx.LogInfo("返回文件文件名称：" + fileName + "，返回文件目录：" + filePath + "，是否存在：" + File.Exists(filePath));

                                if (ftpClinet.FileExists(filePath))
                                {
                                    return true;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            LogEx.LogError(ex);
                            throw ex;
                        }
                    }
                }
            }
            if (!string.IsNullOrEmpty(dataSheetPath))
            {
                StringBuilder coaPathBuilder3 = new StringBuilder(dataSheetPath);
                if (dataSheetPath.LastIndexOf("/") != dataSheetPath.Length - 1)
                {
                    coaPathBuilder3.Append("/");
                }

                fileName = fileNameList.Last();

                coaPathBuilder3.Append(fileName);
                filePath = coaPathBuilder3.ToString();

                LogEx.LogInfo("返回文件文件名称：" + fileName + "，返回文件目录：" + filePath + "，是否存在：" + File.Exists(filePath));

                if (ftpClinet.FileExists(filePath))
                {
                    return true;
                }

            }
            return false;


        }


        /// <summary>
        ///  语音收货/上架数据同步WMS
        /// </summary>
        public List<SyncResult> VoiceReceivingDataSyncWMS(List<ADRecevingInfo> receivedInfos)
        {
            try
            {
                // Main method: syncs voice putaway results item by item. Each item's failure is
                // caught and reported as IS_OK = NO with the message, and the remaining items
                // still run. Commits made before the failure inside that item are not rolled back
                // here.
                var resp = _unity.Resolve<CrudRepository<receipt_detail_history>>();
                var respt = _unity.Resolve<CrudRepository<putaway_task_detail>>();
                var respd = _unity.Resolve<CrudRepository<putaway_detail>>();
                var respdn = _unity.Resolve<CrudRepository<receipt_detail>>();
                var resprn = _unity.Resolve<CrudRepository<receipt>>();
                var guids = receivedInfos.Select(d => d.GUID);
                LogEx.LogInfo("根据GUID查询上架任务" + string.Join("|", guids));
                //上架任务
                var pTasks = respt.GetByQuery(d => guids.Contains(d.GUID) || guids.Contains(d.FROM_GUID));
                List<SyncResult> result = new List<SyncResult>();
                foreach (var item in receivedInfos)
                {
                    try
                    {
                        LogEx.LogInfo($"开始处理任务{item.GUID}");

                        var curpt = pTasks?.FirstOrDefault(d => d.GUID == item.GUID);//上架任务
                        if (curpt == null)
                        {
                            var cpts = pTasks?.FindAll(d => d.FROM_GUID == item.GUID);
                            if (cpts == null || cpts.Count == 0)
                            {
                                throw new Exception($"任务{item.GUID}数据为空,请检查");
                            }
                            else
                            {
                                throw new Exception($"任务{item.GUID}:已上架完成,不允许重复上架");
                            }
                        }
                        // When the caller leaves RECEIPT_ID out, it is taken from the task.
                        if (string.IsNullOrEmpty(item.RECEIPT_ID))
                        {
                            item.RECEIPT_ID = curpt.RECEIPT_ID;
                        }

                        if (curpt.PT_STATUS_SC == PutawayStatus.Complete)
                        {
                            //异常数据
                            throw new Exception($"任务{curpt.GUID}:已上架完成,不允许重复上架");
                        }

                        //上架数量与计划上架数量的差值
                        decimal? cqty;
                        // This is the planned minus the reported quantity. Example: plan 10 and
                        // voice 4 gives 6. Negative means over-putaway and is rejected; 0 means a
                        // plain confirm.
                        cqty = curpt.PUTAWAY_QTY - item.PUTAWAY_QTY;
                        //上架数量大于计划上架数量
                        if (cqty < 0)
                        {
                            throw new Exception($"任务{curpt.GUID}:上架数量{item.PUTAWAY_QTY}不能大于{curpt.PUTAWAY_QTY}");
                        }
                        //上架数量等于计划上架数量
                        if (cqty == 0)
                        {
                            //直接确认上架
                            LogEx.LogInfo($"任务{item.GUID}确认上架");
                            _inboundservice.PutawayConfirm(item.RECEIPT_ID, item.GUID, wh: null);
                            result.Add(new SyncResult()
                            {
                                DATA_ID = item.GUID,
                                IS_OK = DictionaryKey.Ynyn.YES,
                                ERROR_MSG = ""
                            });
                            curpt.CONFIRM_BY = item.CONFIRM_BY;
                            curpt.CONFIRM_DATE = Convert.ToDateTime(item.CONFIRM_DATE);
                            curpt.OPERATION_DEVICE_TYPE = item.OPERATING_EQUIPMENT;
                            _unitofWork.Commit(true);
                        }
                        else
                        {
                            //上架数量不等于计划上架数量
                            if (item.PUTAWAY_QTY == 0)
                            {
                                //取消上架任务
                                LogEx.LogInfo($"开始取消上架任务{item.GUID}");
                                string op = _inboundservice.CancelPutaway(item.RECEIPT_ID, item.GUID, "0");
                                LogEx.LogInfo($"上架任务{op}");
                                //取消任务异常
                                if (!String.IsNullOrEmpty(op))
                                {
                                    throw new Exception($"取消最新生成的任务{item.GUID}{op}");
                                }
                                LogEx.LogInfo($"取消收货{item.RECEIPT_ID}-{curpt.RECEIPT_LINE_ID}");
                                var receiptHistorys = resp.GetByQuery(d => d.RECEIPT_ID == item.RECEIPT_ID && d.RECEIPT_LINE_ID == curpt.RECEIPT_LINE_ID);
                                // A history row whose received quantity equals the task quantity
                                // is cancelled as a whole. Otherwise a row with a larger quantity
                                // is split: it keeps the remainder, and a new row carrying the
                                // task quantity is inserted and cancelled. Example: received 10,
                                // task 4 leaves 6 on the old row and puts 4 on a new row that is
                                // cancelled.
                                var ptrp = receiptHistorys.FindAll(d => d.RECEIVED_QTY == curpt.PUTAWAY_QTY);
                                if (ptrp != null && ptrp.Count > 0)
                                {
                                    //自动取消收货
                                    var rpd = ptrp.FirstOrDefault();
                                    LogEx.LogInfo($"取消收货{rpd.GUID}");
                                    var opt = _inboundservice.CancelReceiving(item.RECEIPT_ID, rpd.GUID, wh: null);
                                    LogEx.LogInfo($"取消收货{opt}");
                                }
                                else
                                {
                                    ptrp = receiptHistorys.FindAll(d => d.RECEIVED_QTY > curpt.PUTAWAY_QTY);
                                    //复制收货信息
                                    LogEx.LogInfo($"复制收货信息");
                                    var rhd = ptrp.FirstOrDefault();
                                    rhd.RECEIVED_QTY = rhd.RECEIVED_QTY - curpt.PUTAWAY_QTY;
                                    var edto = new ReceiptDetailHistoryEditDTO();
                                    var aedt = WmsAutoMapper.Mapper.Map<receipt_detail_history, ReceiptDetailHistoryEditDTO>(rhd, edto);
                                    aedt.RECEIVED_QTY = curpt.PUTAWAY_QTY;
                                    var arhd = new receipt_detail_history();
                                    LogEx.LogInfo($"新增收货数据{JsonConvert.JsonSerializer(arhd)}");
                                    WmsAutoMapper.Mapper.Map(aedt, arhd);
                                    // The copy gets a new GUID and IS_GENERATE_PT = NO, so it is a
                                    // separate receipt row for the cancel.
                                    arhd.GUID = Guid.NewGuid().ToString("N");
                                    arhd.IS_GENERATE_PT = DictionaryKey.Ynyn.NO;
                                    AutoFillModelData(arhd);
                                    resp.Insert(arhd);

                                    // The split row must be saved before CancelReceiving can find
                                    // it by GUID.
                                    _unitofWork.Commit(true);

                                    //自动取消收货
                                    LogEx.LogInfo($"取消收货");
                                    _inboundservice.CancelReceiving(item.RECEIPT_ID, arhd.GUID, wh: null);

                                }
                                result.Add(new SyncResult() { DATA_ID = item.GUID, IS_OK = DictionaryKey.Ynyn.YES });
                                _unitofWork.Commit(true);
                            }
                            else
                            {
                                LogEx.LogInfo($"开始修改任务{item.GUID}数量");
                                // The task is modified to the reported quantity. The follow-up
                                // code expects this to leave two tasks with FROM_GUID = item.GUID,
                                // one holding the reported quantity and one holding the
                                // difference. Example: plan 10, voice 4 gives tasks of 4 and 6.
                                var rtm = _inboundservice.ModifyPutawayTask(item.RECEIPT_ID, item.GUID, curpt.TO_LOC, item.PUTAWAY_QTY.ToString(), item.GUID);
                                if (!String.IsNullOrEmpty(rtm))
                                {
                                    throw new Exception($"任务{item.GUID}{rtm}");
                                }
                                LogEx.LogInfo($"获取最新生成的任务");
                                var ptqn = respt.GetByQuery(d => d.RECEIPT_ID == item.RECEIPT_ID && d.FROM_GUID == item.GUID);
                                // The leftover task is found by quantity equal to cqty. When the
                                // reported quantity equals the leftover (plan 10, voice 5), Find
                                // returns the first task with that quantity.
                                var ptqnew = ptqn.Find(d => d.PUTAWAY_QTY == cqty);
                                LogEx.LogInfo($"取消最新生成的任务{ptqnew.GUID}");
                                rtm = _inboundservice.CancelPutaway(item.RECEIPT_ID, ptqnew.GUID, "0");
                                if (!String.IsNullOrEmpty(rtm))
                                {
                                    throw new Exception($"取消最新生成的任务{item.GUID}{rtm}");
                                }
                                LogEx.LogInfo($"获取任务相关的收货数据");
                                var receiptHistorys = resp.GetByQuery(d => d.RECEIPT_ID == item.RECEIPT_ID && d.RECEIPT_LINE_ID == curpt.RECEIPT_LINE_ID);
                                LogEx.LogInfo($"获取任务相关的收货数据");
                                List<ReceiptDetailHistoryEditDTO> aedts = new List<ReceiptDetailHistoryEditDTO>();
                                // The largest history row of the receipt line is reduced by the
                                // leftover quantity. A copy holding exactly that quantity is then
                                // inserted and cancelled below, which takes the unput quantity
                                // out of receiving.
                                receiptHistorys = receiptHistorys.OrderByDescending(d => d.RECEIVED_QTY).Take(1).ToList();
                                receiptHistorys.ForEach(d =>
                                {
                                    d.RECEIVED_QTY = d.RECEIVED_QTY - ptqnew.PUTAWAY_QTY;
                                });
                                WmsAutoMapper.Mapper.Map(receiptHistorys, aedts);
                                LogEx.LogInfo($"初始化新收货DTO数据{JsonConvert.JsonSerializer(aedts)}");
                                aedts.ForEach(d =>
                                {
                                    d.GUID = Guid.NewGuid().ToString("N");
                                    d.RECEIVED_QTY = ptqnew.PUTAWAY_QTY;
                                    d.IS_GENERATE_PT = DictionaryKey.Ynyn.NO;
                                    AutoFillModelData(d);

                                });
                                List<receipt_detail_history> arhd = new List<receipt_detail_history>();
                                WmsAutoMapper.Mapper.Map(aedts, arhd);
                                LogEx.LogInfo($"新增收货数据{JsonConvert.JsonSerializer(arhd)}");
                                resp.BatchInsert(arhd.ToArray());
                                LogEx.LogInfo($"变更上架明细");
                                var pd = respd.Get(d => d.RECEIPT_ID == item.RECEIPT_ID && d.RECEIPT_LINE_ID == curpt.RECEIPT_LINE_ID);
                                // The putaway detail's received quantity is cut by the same
                                // leftover so it stays in step with the history rows.
                                pd.RECEIVED_QTY = pd.RECEIVED_QTY - ptqnew.PUTAWAY_QTY;
                                _unitofWork.Commit(true);

                                LogEx.LogInfo($"取消收货数据");
                                var optc = _inboundservice.CancelReceiving(item.RECEIPT_ID, string.Join("|", aedts.Select(d => d.GUID)), wh: null);
                                LogEx.LogInfo($"取消收货完成:{JsonConvert.JsonSerializer(optc)}");
                                // The task carrying the reported quantity is the one confirmed.
                                // Device and confirm info are then stamped on it.
                                var ptp = ptqn.Find(d => d.PUTAWAY_QTY == item.PUTAWAY_QTY && d.GUID != ptqnew.GUID);
                                LogEx.LogInfo($"任务{ptp.GUID}确认上架");
                                var optr = _inboundservice.PutawayConfirm(item.RECEIPT_ID, ptp.GUID, wh: null);
                                LogEx.LogInfo($"任务{ptp.GUID}确认上架完成:{JsonConvert.JsonSerializer(optr)}");
                                ptp.CONFIRM_BY = item.CONFIRM_BY;
                                ptp.CONFIRM_DATE = Convert.ToDateTime(item.CONFIRM_DATE);
                                ptp.OPERATION_DEVICE_TYPE = item.OPERATING_EQUIPMENT;
                                _unitofWork.Commit(true);
                                result.Add(new SyncResult() { DATA_ID = item.GUID, IS_OK = DictionaryKey.Ynyn.YES });
                            }
                        }


                    }
                    catch (Exception ex)
                    {
                        LogEx.LogInfo($"任务{item.GUID}发生错误:{ex.Message}:{ex.InnerException}");
                        result.Add(new SyncResult() { DATA_ID = item.GUID, IS_OK = DictionaryKey.Ynyn.NO, ERROR_MSG = ex.Message });
                    }

                }

                return result;
            }
            catch (Exception ex)
            {
                LogEx.LogInfo($"{ex.Message}:{ex.InnerException}");

                // Only failures outside the per-item try reach here, for example resolving
                // repositories or the initial query. They are rethrown as BusinessException.
                throw new BusinessException($"{ex.Message}:{ex.InnerException}");
            }
        }

        public int UpdateUdf(List<string> ShippingOrderIds)
        {
            StringBuilder sb = new StringBuilder();
            List<object> parameters = new List<object>();
            foreach (var item in ShippingOrderIds)
            {
                // Each ID gets its own placeholder index. Example: two IDs give "{0}" and "{1}" in
                // two UPDATE statements. ExecuteSqlRaw turns these into DbParameters, so the IDs
                // are not spliced into the SQL text.
                var sql = " UPDATE shipping_udf SET SO_UDF10 = 'Y' WHERE SHIPPING_ORDER_ID = {" + parameters.Count + "};";
                parameters.Add(item);
                sb.Append(sql);
            }
            // Returns the number of rows affected by all statements together. Orders with no
            // shipping_udf row are not counted.
            return _unitofWork.DataContext.Database.ExecuteSqlRaw(sb.ToString(), parameters.ToArray());
        }

        #region 电子屏-页签显示
        public ADElectronicScreen GetReceiptShippingData()
        {
            // Stock value is INV_QTY times sku_rule.NET_PRICE, rounded to 2 places per owner, SKU
            // and vendor group and then summed. Only positive stock counts, and SKUs without a
            // sku_rule row drop out through the inner join.
            string sql = $@"SELECT SUM(A.INV_PRICE) AS 'INV_PRICE' FROM 
                        (SELECT A.SKU_OWNER_ID,E.VENDOR_ID,A.SKU_ID,D.NET_PRICE,SUM(A.INV_QTY) AS INV_QTY,round(SUM(A.INV_QTY) * D.NET_PRICE,2) AS INV_PRICE,C.WH_ID
                        FROM inv_lot_loc_lpn_case A
                        JOIN lot_attribute B
                        ON A.LOT = B.LOT
                        JOIN sku C
                        ON A.SKU_OWNER_ID = C.OWNER_ID AND A.SKU_ID = C.SKU_ID
                        JOIN sku_rule D
                        ON  A.SKU_OWNER_ID = D.OWNER_ID AND A.SKU_ID = D.SKU_ID
                        LEFT JOIN vendor E
                        ON B.VENDOR_ID = E.VENDOR_ID
                        WHERE A.INV_QTY > 0
                        GROUP BY SKU_ID,SKU_OWNER_ID,VENDOR_ID) A ";

            // IFNULL makes a day with no receipts return 0. The other sums have no IFNULL and give
            // NULL when no rows match.
            string sql2 = $@"SELECT IFNULL(SUM(TOTAL_RECEIVED_QTY),0) AS RECEIVED_QTY FROM RECEIPT
WHERE DATE(RECEIPT_DATE) = CURDATE()";



            string sql3 = $@"SELECT SUM(TOTAL_RECEIVED_QTY) AS TOTAL_RECEIVED_QTY FROM RECEIPT
WHERE DATE(RECEIPT_DATE) BETWEEN DATE_SUB(DATE_SUB(CURDATE(), INTERVAL 1 DAY), INTERVAL 1 MONTH) AND DATE_SUB(CURDATE(), INTERVAL 1 DAY)
AND TOTAL_RECEIVED_QTY > 0";

            string sql4 = $@"SELECT COUNT(WAYBILL_NO) AS SHIPPING_QTY FROM carrier_waybill
WHERE DATE(CREATED_DATE) = CURDATE()";


            string sql5 = $@"SELECT COUNT(WAYBILL_NO) AS SHIPPING_SUM_QTY FROM carrier_waybill
WHERE DATE(CREATED_DATE) BETWEEN DATE_SUB(DATE_SUB(CURDATE(), INTERVAL 1 DAY), INTERVAL 1 MONTH) AND DATE_SUB(CURDATE(), INTERVAL 1 DAY)";

            ADElectronicScreen returnData = new ADElectronicScreen();
            List<ADElectronicScreen> sqlReturn = _unitofWork.DataContext.Database.SqlQuery<ADElectronicScreen>(sql, null).ToList();
            // An aggregate query without GROUP BY always returns one row, so FirstOrDefault is not
            // null here.
            returnData.INV_PRICE = sqlReturn.FirstOrDefault().INV_PRICE;

            List<ADElectronicScreen> sqlReturn2 = _unitofWork.DataContext.Database.SqlQuery<ADElectronicScreen>(sql2, null).ToList();
            returnData.RECEIVED_QTY = sqlReturn2.FirstOrDefault().RECEIVED_QTY;

            List<ADElectronicScreen> sqlReturn3 = _unitofWork.DataContext.Database.SqlQuery<ADElectronicScreen>(sql3, null).ToList();
            returnData.TOTAL_RECEIVED_QTY = sqlReturn3.FirstOrDefault().TOTAL_RECEIVED_QTY;

            List<ADElectronicScreen> sqlReturn4 = _unitofWork.DataContext.Database.SqlQuery<ADElectronicScreen>(sql4, null).ToList();
            returnData.SHIPPING_QTY = sqlReturn4.FirstOrDefault().SHIPPING_QTY;

            List<ADElectronicScreen> sqlReturn5 = _unitofWork.DataContext.Database.SqlQuery<ADElectronicScreen>(sql5, null).ToList();
            returnData.SHIPPING_SUM_QTY = sqlReturn5.FirstOrDefault().SHIPPING_SUM_QTY;

            return returnData;
        }
        #endregion

        #region 电子屏-图表显示
        public List<ChangeData> GetChangeReceiptShippingData(int MethodType)
        {
            List<ChangeData> changeDatas = new List<ChangeData>();
            ChangeData returnData = new ChangeData();
            //收货
            if (MethodType == 1)//按指定日期（按天统计）
            {
                // The daily series run from about one month back up to yesterday. Today is
                // excluded and is shown by GetReceiptShippingData instead.
                string sqlreceipt = $@"SELECT DATE(RECEIPT_DATE) AS DATE,SUM(TOTAL_RECEIVED_QTY) AS TOTAL_RECEIVED_QTY  FROM RECEIPT
WHERE DATE(RECEIPT_DATE) BETWEEN DATE_SUB(DATE_SUB(CURDATE(), INTERVAL 1 DAY), INTERVAL 1 MONTH) AND DATE_SUB(CURDATE(), INTERVAL 1 DAY)
AND TOTAL_RECEIVED_QTY > 0
GROUP BY DATE
ORDER BY DATE DESC;";

                string sqlshipping = $@"SELECT DATE(CREATED_DATE) AS DATE,COUNT(WAYBILL_NO) AS SHIPPING_SUM_QTY FROM carrier_waybill
WHERE DATE(CREATED_DATE) BETWEEN DATE_SUB(DATE_SUB(CURDATE(), INTERVAL 1 DAY), INTERVAL 1 MONTH) AND DATE_SUB(CURDATE(), INTERVAL 1 DAY)
GROUP BY DATE
ORDER BY DATE DESC;";
                string sqlInvprice = $@"SELECT DATE(INV_CLOSE_DATE) AS DATE,SUM(INV_PRICE) AS INV_PRICE_SUM  FROM inventory_amount
WHERE DATE(INV_CLOSE_DATE) BETWEEN DATE_SUB(DATE_SUB(CURDATE(), INTERVAL 1 DAY), INTERVAL 1 MONTH) AND DATE_SUB(CURDATE(), INTERVAL 1 DAY)
GROUP BY DATE
ORDER BY DATE DESC;";
                List<ReturnReceivedList> ReceivedLists = new List<ReturnReceivedList>();
                List<ReceivedList> sqlReturn = _unitofWork.DataContext.Database.SqlQuery<ReceivedList>(sqlreceipt, null).ToList();
                //返回1个月的所有日期
                DateTime dt = DateTime.Now;
                dt = dt.AddDays(-1);
                var dateDiffBefore = dt.AddMonths(-1);
                dt = DateTime.Now;
                dt = dt.AddDays(-1);
                // Inclusive day count for the window. Example: run on the 15th of a 29-day month,
                // yesterday is the 14th and the start is the 14th of the previous month. That is
                // 29 days between them, so the loop produces 30 points.
                int day = dt.Subtract(dateDiffBefore).Days;
                for (int i = 0; i < day + 1; i++)
                {
                    DateTime dateSTR = dateDiffBefore.AddDays(i);
                    // Days without rows are filled with 0 so the chart always has a continuous
                    // date axis. Labels are "MM-dd".
                    ReceivedList ReceivedList = sqlReturn.FirstOrDefault(d => d.DATE.Date == dateSTR.Date);
                    ReturnReceivedList ReceivedListReturn = new ReturnReceivedList()
                    {
                        DATE = ReceivedList == null ? dateSTR.ToString("MM-dd") : ReceivedList.DATE.ToString("MM-dd"),
                        TOTAL_RECEIVED_QTY = ReceivedList == null ? 0 : ReceivedList.TOTAL_RECEIVED_QTY
                    };
                    ReceivedLists.Add(ReceivedListReturn);
                }
                returnData.ReceivedLists = ReceivedLists;
                //出货
                List<ReturnShippingList> ShippingLists = new List<ReturnShippingList>();
                List<ShippingList> shippingretrun = _unitofWork.DataContext.Database.SqlQuery<ShippingList>(sqlshipping, null).ToList();
                //返回1个月的所有日期
                for (int i = 0; i < day + 1; i++)
                {
                    DateTime dateSTR = dateDiffBefore.AddDays(i);
                    ShippingList shippingList = shippingretrun.FirstOrDefault(d => d.DATE.Date == dateSTR.Date);
                    ReturnShippingList shippingListReturn = new ReturnShippingList()
                    {
                        DATE = shippingList == null ? dateSTR.ToString("MM-dd") : shippingList.DATE.ToString("MM-dd"),
                        SHIPPING_SUM_QTY = shippingList == null ? 0 : shippingList.SHIPPING_SUM_QTY
                    };
                    ShippingLists.Add(shippingListReturn);
                }
                returnData.ShippingLists = ShippingLists;
                //库存总价
                List<ReturnInvPriceList> InvPriceLists = new List<ReturnInvPriceList>();
                List<InvPriceList> invpriceretrun = _unitofWork.DataContext.Database.SqlQuery<InvPriceList>(sqlInvprice, null).ToList();
                //返回1个月的所有日期
                for (int i = 0; i < day + 1; i++)
                {
                    DateTime dateSTR = dateDiffBefore.AddDays(i);
                    InvPriceList invPriceList = invpriceretrun.FirstOrDefault(d => d.DATE.Date == dateSTR.Date);
                    ReturnInvPriceList invPriceListReturn = new ReturnInvPriceList()
                    {
                        DATE = invPriceList == null ? dateSTR.ToString("MM-dd") : invPriceList.DATE.ToString("MM-dd"),
                        INV_PRICE_SUM = invPriceList == null ? 0 : invPriceList.INV_PRICE_SUM
                    };
                    InvPriceLists.Add(invPriceListReturn);
                }
                returnData.InvPriceLists = InvPriceLists;
                changeDatas.Add(returnData);
            }
            else if (MethodType == 2)//按年月统计
            {
                string sqlreceipt = $@"SELECT DATE_FORMAT(RECEIPT_DATE,'%Y-%m') AS DATE,SUM(TOTAL_RECEIVED_QTY) AS TOTAL_RECEIVED_QTY  FROM RECEIPT
WHERE RECEIPT_DATE
BETWEEN DATE_SUB(date_add(curdate()-day(curdate())+1,interval - 1 month),INTERVAL 1 year)
AND LAST_DAY(DATE_SUB(NOW(),INTERVAL 1 MONTH))
AND TOTAL_RECEIVED_QTY > 0
GROUP BY DATE
ORDER BY DATE DESC;";

                string sqlshipping = $@"SELECT DATE_FORMAT(CREATED_DATE,'%Y-%m') AS DATE,COUNT(WAYBILL_NO) AS SHIPPING_SUM_QTY FROM carrier_waybill
WHERE DATE(CREATED_DATE) 
BETWEEN DATE_SUB(date_add(curdate()-day(curdate())+1,interval - 1 month),INTERVAL 1 year)
AND LAST_DAY(DATE_SUB(NOW(),INTERVAL 1 MONTH))
GROUP BY DATE
ORDER BY DATE DESC;";

                // Only the first-of-month closing value of each month is kept by the HAVING
                // clause. The monthly stock value is that snapshot, not a sum over the month.
                string sqlInvprice = $@"SELECT DATE_FORMAT(A.DATE,'%Y-%m') AS DATE,INV_PRICE_SUM FROM 
(
SELECT DATE_FORMAT(INV_CLOSE_DATE,'%Y-%m-%d') AS DATE,SUM(INV_PRICE) AS INV_PRICE_SUM  
FROM inventory_amount
WHERE INV_CLOSE_DATE
BETWEEN DATE_SUB(DATE_ADD(curdate()-day(curdate())+1,interval - 1 month),INTERVAL 1 year)
AND LAST_DAY(DATE_SUB(NOW(),INTERVAL 1 MONTH))
GROUP BY DATE
HAVING DATE = DATE_FORMAT(DATE,'%Y-%m-01')
ORDER BY DATE DESC
)A;";

                DateTime dts = DateTime.Now;
                dts = dts.AddDays(-1);
                var dateDiffAfter = dts.AddMonths(-1);//计算后面的月份
                var dateDiffBefore = dateDiffAfter.AddYears(-1);//计算前面的月份
                // This is always 12, so the loop yields the 12 months ending at last month.
                // Example: run in any month M, the series covers month M minus 12 through month M
                // minus 1, labelled "yyyy-MM".
                int month = (dateDiffAfter.Year - dateDiffBefore.Year) * 12 + (dateDiffAfter.Month - dateDiffBefore.Month);
                //收货
                List<ReturnReceivedList> ReceivedLists = new List<ReturnReceivedList>();
                // The query maps straight into ReturnReceivedList, so DATE is the "yyyy-MM" string
                // that the loop compares against.
                List<ReturnReceivedList> sqlReturn = _unitofWork.DataContext.Database.SqlQuery<ReturnReceivedList>(sqlreceipt, null).ToList();
                //返回1年的所有月份
                for (int i = 1; i < month+1; i++)
                {
                    dts = dateDiffBefore.AddMonths(i);
                    string dateSTR = dts.ToString("yyyy-MM");
                    ReturnReceivedList ReceivedList = sqlReturn.FirstOrDefault(d => d.DATE == dateSTR);
                    ReturnReceivedList ReceivedListReturn = new ReturnReceivedList()
                    {
                        DATE = ReceivedList == null ? dateSTR : ReceivedList.DATE,
                        TOTAL_RECEIVED_QTY = ReceivedList == null ? 0 : ReceivedList.TOTAL_RECEIVED_QTY
                    };
                    ReceivedLists.Add(ReceivedListReturn);
                }
                returnData.ReceivedLists = ReceivedLists;
                //出货
                List<ReturnShippingList> ShippingLists = new List<ReturnShippingList>();
                List<ReturnShippingList> shippingretrun = _unitofWork.DataContext.Database.SqlQuery<ReturnShippingList>(sqlshipping, null).ToList();
                //返回1年的所有月份
                for (int i = 1; i < month + 1; i++)
                {
                    dts = dateDiffBefore.AddMonths(i);
                    string dateSTR = dts.ToString("yyyy-MM");
                    ReturnShippingList shippingList = shippingretrun.FirstOrDefault(d => d.DATE == dateSTR);
                    ReturnShippingList shippingListReturn = new ReturnShippingList()
                    {
                        DATE = shippingList == null ? dateSTR : shippingList.DATE,
                        SHIPPING_SUM_QTY = shippingList == null ? 0 : shippingList.SHIPPING_SUM_QTY
                    };
                    ShippingLists.Add(shippingListReturn);
                }
                returnData.ShippingLists = ShippingLists;
                //库存总价
                List<ReturnInvPriceList> InvPriceLists = new List<ReturnInvPriceList>();
                List<ReturnInvPriceList> invpriceretrun = _unitofWork.DataContext.Database.SqlQuery<ReturnInvPriceList>(sqlInvprice, null).ToList();
                //返回1年的所有月份
                for (int i = 1; i < month + 1; i++)
                {
                    dts = dateDiffBefore.AddMonths(i);
                    string dateSTR = dts.ToString("yyyy-MM");
                    ReturnInvPriceList invPriceList = invpriceretrun.FirstOrDefault(d => d.DATE == dateSTR);
                    ReturnInvPriceList invPriceListReturn = new ReturnInvPriceList()
                    {
                        DATE = invPriceList == null ? dateSTR : invPriceList.DATE,
                        INV_PRICE_SUM = invPriceList == null ? 0 : invPriceList.INV_PRICE_SUM
                    };
                    InvPriceLists.Add(invPriceListReturn);
                }
                returnData.InvPriceLists = InvPriceLists;
                changeDatas.Add(returnData);
            }
            return changeDatas;
        }
        #endregion

        #region 订单自定义字段修改接口
        /// <summary>
        /// 更新出货单自定义字段
        /// </summary>
        /// <returns></returns>
        public void UpdateShippingOrderUdfFields(ShippingOrderApiDTO udfEditDto)
        {

            CheckOrderUdfData(udfEditDto);
            CheckOrderDetailUdfData(udfEditDto.Details);
            var outboundCommonMethod = _unity.Resolve<OutboundCommonMethod>();
            var rltService = _unity.Resolve<CacheShippingOrderRelatedData>();
            var orderService = _unity.Resolve<ShippingOrderService>();
            // Only orders with this external order number in New status can be edited. Several
            // orders may share the number, and each gets the same header UDF values.
            var orderIds = _repo.GetQueryableByQuery<shipping_order>(s => s.EXTERNAL_ORDER_ID == udfEditDto.EXTERNAL_ORDER_ID && s.ORDER_STATUS_SC == OrderStatus.New).Select(s => s.SHIPPING_ORDER_ID).ToList();
            if (StringHelper.IsEmpty(orderIds))
            {
                throw new BusinessException($"外部单号:{udfEditDto.EXTERNAL_ORDER_ID}数据不存在或已删除或未查询到开放状态的订单");
            }

            // All header and detail changes commit together. On failure the transaction is rolled
            // back and the unit of work reset, so pending entities do not leak into later commits
            // of this service.
            using (var transaction = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    var orders = new List<shipping_order>();
                    var orderUdfs = new List<shipping_udf>();
                    var details = new List<shipping_order_detail>();
                    rltService.Fill(ids: orderIds, orders: orders, udfs: orderUdfs, details: details);

                    foreach (var order in orders)
                    {
                        // A changed waybill number is logged as an order operation before it is
                        // overwritten.
                        if (!string.IsNullOrEmpty(udfEditDto.WAYBILL_NO))
                        {
                            outboundCommonMethod.ShippingOrderOperationNew(
                                order.SHIPPING_ORDER_ID,
                                string.Empty,
                                "Outbound_000112",
                                string.Empty,
                                string.Format("OutboundInfoService_000056", order.WAYBILL_NO, udfEditDto.WAYBILL_NO),
                                _unity, _unitofWork);

                            order.WAYBILL_NO = udfEditDto.WAYBILL_NO;
                        }
                        var orderUdf = orderUdfs.FirstOrDefault(f => f.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID);
                        if (orderUdf == null)
                        {
                            // Every matched order must have a shipping_udf row. If one is missing,
                            // the whole request is rolled back.
                            throw new BusinessException(C.R("OutboundInfoService_000057"));
                        }

                        orderUdf.Extend(udfEditDto);
                        AutoFillModelData(orderUdf);//按 1*N 的 userd/auid 设置系统字段
                    }


                    if (!StringHelper.IsEmpty(udfEditDto.Details))
                    {
                        // The values are cast to decimal? so Contains compares against the
                        // nullable EXTERNAL_LINE_ID column.
                        var externalLineIds = udfEditDto.Details.Select(s => (decimal?)s.EXTERNAL_LINE_ID).ToList();
                        var edtDetails = details.Where(a => a.EXTERNAL_LINE_ID.HasValue && externalLineIds.Contains(a.EXTERNAL_LINE_ID)).ToList();

                        // If lines were supplied but none match, the request fails. Supplied lines
                        // that match nothing are ignored while at least one matches.
                        if (!edtDetails.Any())
                        {
                            throw new BusinessException("明细数据不存在或已删除");
                        }

                        foreach (var detail in edtDetails)
                        {
                            rltService.Register(detail.SHIPPING_ORDER_ID);
                            var udfOrderDetail =
                                udfEditDto.Details.FirstOrDefault(f => f.EXTERNAL_LINE_ID == detail.EXTERNAL_LINE_ID);
                            if (udfOrderDetail != null)
                            {
                                // A quantity change goes through ShippingOrderService.EditDetail,
                                // so the order's own detail rules apply. The service is
                                // re-initialised per line's order.
                                if (udfOrderDetail.ORDER_QTY != null)
                                {
                                    var editDto = WmsAutoMapper.Mapper.Map<v_shipping_detail_list, ShippingOrderDetailEditDTO>(rltService.GetVDetail(detail.LINE_ID), new ShippingOrderDetailEditDTO());
                                    editDto.ORDER_QTY = udfOrderDetail.ORDER_QTY;
                                    orderService.Init(detail.SHIPPING_ORDER_ID);
                                    orderService.EditDetail(editDto);
                                }

                                var detailUdf = rltService.GetDetailUdf(detail.LINE_ID);
                                if (detailUdf == null)
                                {
                                    throw new BusinessException($"外部单行号:{udfOrderDetail.EXTERNAL_LINE_ID} 未匹配到符合条件的自定义数据");
                                }

                                detailUdf.Extend(udfOrderDetail);
                                detailUdf.LINE_ID = detail.LINE_ID;
                                AutoFillModelData(detailUdf);//按 1*N 的 userd/auid 设置系统字段
                            }
                        }
                    }

                    _unitofWork.Commit(true);
                    transaction.Commit();
                }
                catch (Exception)
                {
                    try
                    {
                        transaction.Rollback();
                        _unitofWork.Reset();
                    }
                    catch (Exception ex)
                    {
                        LogEx.LogDebug(ex.Message);
                    }
                    throw;
                }
            }
        }

        private void CheckOrderDetailUdfData(List<ShippingOrderDetailApiDTO> shippingOrderDetailUdfList)
        {
            //可以不填 不传 可以部分
            if (shippingOrderDetailUdfList != null && shippingOrderDetailUdfList.Count > 0)
            {
                // An EXTERNAL_LINE_ID of 0 counts as missing. Leaving out the detail list
                // altogether is allowed.
                if (shippingOrderDetailUdfList.Any(a => a.EXTERNAL_LINE_ID == 0))
                {
                    throw new BusinessException($"明细数据中不能存在外部单号为空的数据");
                }
            }
        }

        private void CheckOrderUdfData(ShippingOrderApiDTO udfEditDto)
        {
            if (udfEditDto == null || string.IsNullOrEmpty(udfEditDto.EXTERNAL_ORDER_ID))
            {
                throw new BusinessException("请求数据或外部订单号不能为空");
            }
        }
        #endregion

        #region 内部私有方法
        /// <summary>
        /// 检查波次明细数据
        /// </summary>
        /// <param name="order"></param>
        /// <param name="unitOfWorkWrap"></param>
        private void CheckWaveDetail(shipping_order order, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            // Wave details are checked both in the database and among rows pending in
            // unitOfWorkWrap, so a wave detail inserted earlier in the same operation counts too.
            if (_repo.GetQueryableByQuery<wave_detail>(q => q.WAVE_ID == order.WAVE_ID && q.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID, true).Any()
                || unitOfWorkWrap.GetByQuery<wave_detail>(q => q.WAVE_ID == order.WAVE_ID && q.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID).Any())
            {
                order.IS_WAVE = DictionaryKey.Ynyn.YES;
            }
            else
            {
                order.IS_WAVE = DictionaryKey.Ynyn.NO;
                order.WAVE_ACTION_ID = null;
                order.WAVE_ID = null;
            }
        }

#if CANNOT_COMPILE // private, never called (IADService.PgGroupSplitOrder, its entry, is implemented nowhere); CreateSpiltOrderId and ShippingOrderProcessService.AttachOrderDetails are written nowhere
        /// <summary>
        /// 订单的拆分(波次内的拆分)
        /// 分组依据:UDF10，生成订单的id：原订单+“-”+序号
        /// </summary>
        /// <param name="shippingRelatedData"></param>
        /// <param name="details"></param>
        /// <param name="pgGroup">是否按拣货组分组</param>
        private void PgGroupSplit(CacheShippingOrderRelatedData shippingRelatedData, List<v_shipping_detail_list> details, bool pgGroup)
        {
            if (details == null || !details.Any())
            {
                return;
            }
            var outboundFun = _unity.Resolve<OutboundFunction>();
            var outboundCommonMethod = _unity.Resolve<OutboundCommonMethod>();
            var shippingOrderProcessService = _unity.Resolve<ShippingOrderProcessService>();
            var unitOfWorkWrap = _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();

            // These properties are cleared on each split order: IS_* except IS_WAVE, *_BY, every
            // decimal, the order ID, statuses and dates. Keeping IS_WAVE is what lets line 1191
            // add a wave detail for the new order.
            var cloneProperties = typeof(ShippingOrderEditDTO).GetProperties().Where(w => (w.Name.StartsWith("IS_") && w.Name != "IS_WAVE") || w.Name.EndsWith("_BY") || w.PropertyType == typeof(decimal) || w.PropertyType == typeof(decimal?) || (new List<string> { "SHIPPING_ORDER_ID", "STOCKUP_STATUS_SC", "ORDER_STATUS_SC", "CREATED_DATE", "UPDATED_DATE", "ACTUAL_SHIP_DATE" }.Contains(w.Name))).Select(s => s.Name).ToList();
            var newOrderDatas = new List<Tuple<ShippingOrderEditDTO, List<ShippingOrderDetailEditDTO>, List<shipping_pick_detail>, List<shipping_detail_history>, string>>();

            //根据SOD_UDF10分组
            var groupDetails = details
                .GroupBy(g => new kl<string, bool, string>(string.Empty, string.IsNullOrWhiteSpace(g.SOD_UDF10), string.IsNullOrWhiteSpace(g.SOD_UDF10) ? "N" : g.SOD_UDF10))
                .OrderBy(o => o.Key.UDF10_VAL)
                .ToDictionary(k => k.Key, v => v.ToList());
            if (pgGroup)
            {
                // With pgGroup the split key also includes SOD_UDF7. Blank SOD_UDF10 is grouped
                // under "N".
                groupDetails = details
                    .GroupBy(g => new kl<string, bool, string>(g.SOD_UDF7, string.IsNullOrWhiteSpace(g.SOD_UDF10), string.IsNullOrWhiteSpace(g.SOD_UDF10) ? "N" : g.SOD_UDF10))
                    .OrderBy(o => o.Key.UDF10_VAL)
                    .ToDictionary(k => k.Key, v => v.ToList());
            }

            // The group that sorts first stays on the original order. If its UDF10 value is a real
            // value rather than "N", the original order is flagged SO_UDF13 = YES. This happens
            // even when no split follows.
            if (!String.IsNullOrWhiteSpace(groupDetails.First().Key.UDF10_VAL))
            {
                if (groupDetails.First().Key.UDF10_VAL != "N")
                {
                    shippingRelatedData.GetUdf().SO_UDF13 = DictionaryKey.Ynyn.YES;
                }
            }

            // A single group means nothing to split.
            if (groupDetails.Count == 1)
            {
                return;
            }

            //出库单的分拆判断
            if (shippingRelatedData.GetOrder().IS_WAVE == DictionaryKey.Ynyn.NO
                && !string.IsNullOrWhiteSpace(shippingRelatedData.GetOrder().WAVE_ID))
            {
                CheckWaveDetail(shippingRelatedData.GetOrder(), unitOfWorkWrap);
            }

            //出库单的明细
            shippingRelatedData.GetDetails();

            //出库单有关的拣货记录
            shippingRelatedData.GetPicks();

            //出库单历史记录行
            shippingRelatedData.GetShippingHistoryDetails();

            // Every group after the first becomes a new order. The first group's lines stay on the
            // original order.
            foreach (var group in groupDetails.Skip(1))
            {
                var order = shippingRelatedData.BuildOrderDTO();
                CommonMethod.ClearProperties(order, cloneProperties.ToArray());//将不需要复制的属性清空
                var edtDetails = group.Value.Select(s => shippingRelatedData.BuildOrderDetailDTO(s.LINE_ID)).ToList();//出库单明细
                var nowPickDetails = new List<shipping_pick_detail>();
                var nowShippingDetails = new List<shipping_detail_history>();
                edtDetails.ForEach(f =>
                {
                    //生成分拣数据
                    var rltPicks = shippingRelatedData.GetPicks(p => p.SHIPPING_ORDER_ID == f.SHIPPING_ORDER_ID && p.ORDER_LINE_ID == f.LINE_ID);

                    foreach (var f1 in rltPicks)
                    {
                        // Picks and history keep their line ID. Their SHIPPING_ORDER_ID is
                        // switched to the new order at lines 1173 and 1184.
                        f1.ORDER_LINE_ID = f.LINE_ID;//修改订单ID,行号 （删除需要新增）
                    }

                    nowPickDetails.AddRange(rltPicks);

                    //历史信息
                    var rltShippingDetails = shippingRelatedData.GetShippingHistoryDetails(p => p.SHIPPING_ORDER_ID == f.SHIPPING_ORDER_ID && p.ORDER_LINE_ID == f.LINE_ID);

                    foreach (var f1 in rltShippingDetails)
                    {
                        f1.ORDER_LINE_ID = f.LINE_ID;//修改订单ID,行号 （删除需要新增）
                    }

                    nowShippingDetails.AddRange(rltShippingDetails);



                });


                newOrderDatas.Add(new Tuple<ShippingOrderEditDTO, List<ShippingOrderDetailEditDTO>, List<shipping_pick_detail>, List<shipping_detail_history>, string>(order, edtDetails, nowPickDetails, nowShippingDetails, group.Key.UDF10_VAL));


            }

            // The original order's status is recalculated before the split orders are created from
            // the same cache.
            outboundFun.UpdateShippingOrderStatus(_unity, shippingRelatedData, nonInitByConstruct: true, notSetDetailStatus: true);
            var orderId = shippingRelatedData.OrderId;
            shippingOrderProcessService.SetRelatedData(shippingRelatedData);

            foreach (var tp in newOrderDatas)
            {
                var newOrderData = tp.Item1;

                if (!string.IsNullOrWhiteSpace(tp.Item5) && tp.Item5 != "N")
                {
                    newOrderData.SO_UDF13 = DictionaryKey.Ynyn.YES;
                }

                // Split order IDs are derived from the original ID; the summary describes the form
                // as original + "-" + sequence number.
                newOrderData.SHIPPING_ORDER_ID = CreateSpiltOrderId(orderId);
                shippingOrderProcessService.Create(newOrderData);//分拆
                var nedetails = tp.Item2;
                nedetails.ForEach(f =>
                {
                    f.SHIPPING_ORDER_ID = newOrderData.SHIPPING_ORDER_ID;
                });

                shippingOrderProcessService.AttachOrderDetails(nedetails, action: "new", isCreate: true);

                //生成分拣数据
                var nePickDetail = tp.Item3;

                nePickDetail.ForEach(f =>
                {
                    f.SHIPPING_ORDER_ID = newOrderData.SHIPPING_ORDER_ID;

                });
                unitOfWorkWrap.Insert(nePickDetail);
                shippingRelatedData.AttachPicks(nePickDetail);

                //历史记录
                var neShippingDetail = tp.Item4;

                neShippingDetail.ForEach(f =>
                {
                    f.SHIPPING_ORDER_ID = newOrderData.SHIPPING_ORDER_ID;

                });
                unitOfWorkWrap.Insert(neShippingDetail);
                shippingRelatedData.AttachDetailHistorys(neShippingDetail);


                if (newOrderData.IS_WAVE == DictionaryKey.Ynyn.YES)
                {
                    // The wave detail is inserted through unitOfWorkWrap, so the next call to
                    // CreateWaveDetail sees it and picks the next line number.
                    unitOfWorkWrap.Insert(CreateWaveDetail(newOrderData, unitOfWorkWrap));
                }

                shippingOrderProcessService.UpdateOrder(isFillOrder: nePickDetail.Any());//分拆后
            }
        }
#endif

        /// <summary>
        /// 创建波次明细
        /// 默认同一波次生成的出货单主键都相同
        /// </summary>
        /// <param name="order"></param>
        /// <param name="unitOfWorkWrap"></param>
        private wave_detail CreateWaveDetail(ShippingOrderEditDTO order, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            decimal accd = 1;//初始化行号
            // Line numbers are the highest LINE_ID across saved and pending rows of the wave plus
            // 1. Example: an existing max of 3 gives 4, and a second split order in the same run
            // then gets 5.
            List<wave_detail> thisOrderWaveDetail = _repo.GetByQuery<wave_detail>(q => q.WAVE_ID == order.WAVE_ID, true, true);
            thisOrderWaveDetail.AddRange(unitOfWorkWrap.GetByQuery<wave_detail>(q => q.WAVE_ID == order.WAVE_ID));
            return new wave_detail()
            {
                WAVE_ID = order.WAVE_ID,
                SHIPPING_ORDER_ID = order.SHIPPING_ORDER_ID,
                LINE_ID = thisOrderWaveDetail.Max(m => m.LINE_ID) + accd//对明细表排序后根据最大化创建行号
            };
        }
        #endregion

    }
}
