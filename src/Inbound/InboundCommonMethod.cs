/*
 * Keeps the status bookkeeping of inbound receipts. It writes operation-log rows, rolls line
 * statuses up into a header status, recalculates header totals, and updates each flow step row
 * (receipt_process_list) of a receipt. The UpdateReceiptStatus overloads load a receipt, sum its
 * line quantities, derive the header status and hand off to UpdateReceiptProcess. That method
 * fixes the matching step through UpdateReceiptProcessOld, stamps changed rows and may run a check
 * tied to the next step. Callers commit afterwards, and background ScopedTasks then post transfer
 * and OMS events. QC-rule and owner-setting selection by filters are here too. The instance shares
 * _unity, plus receiptRelatedData once SetRelatedData is called.
 */
using SCM.WMS7.DTO;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using SCM.Contract.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.BaseClass.MvcController.BaseController;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using System.Data;
using System.Data.Common;
using Microsoft.Extensions.Configuration;
using Dapper;
using System.Reflection;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore;
using SCM.WMS7.Service.Analysis;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Model.Models.KeyValue;
using SCM.WMS7.DTO.Other.OperationJobExecution;

namespace SCM.WMS7.Service.Inbound
{
  public partial class InboundCommonMethod : BaseService
  {
    /// <summary>
    /// Work context given at construction. AutoFillModelData uses it, and SendReceivingMessage
    /// falls back to it when no context is passed.
    /// </summary>
    private IWmsWorkContext _unity;

    /// <summary>
    /// 缓存收货单相关数据
    /// </summary>
    private CacheReceiptRelatedData receiptRelatedData;

    /// <summary>
    /// Only the context is stored here. receiptRelatedData stays null until SetRelatedData is
    /// called, so by default UpdateReceiptProcess reads the process header from the receipt itself.
    /// </summary>
    public InboundCommonMethod(IWmsWorkContext unity)
    {
      this._unity = unity;
    }

    /// <summary>
    /// 设置基础信息模型的基本操作记录
    /// </summary>
    /// <typeparam name="T">模型类型</typeparam>
    /// <param name="oraModel">基础信息模型</param>
    public void AutoFillModelData<T>(T oraModel)
    {
      // The shared helper fills the audit fields with this instance's context, then the base
      // service fills its own. Where both write the same field, the base call runs second and
      // decides the value.
      CommonMethod.AutoFillModelData<T>(oraModel, _unity, false, true);
      base.AutoFillModelData(oraModel);
    }

    /// <summary>
    /// 设置相关的基础数据
    /// </summary>
    public void SetRelatedData(CacheReceiptRelatedData relatedData)
    {
      // Once set, the cache replaces receipt.receipt_process as the source of the process header
      // in UpdateReceiptProcess(string, receipt, ...). It stays set for the life of this instance;
      // no method here clears it.
      receiptRelatedData = relatedData;
    }


    /// <summary>
    /// 收货单操作记录
    /// </summary>
    /// <param name="receiptid"></param>
    /// <param name="operationstatus"></param>
    /// <param name="operationname"></param>
    /// <returns></returns>
    /// <param name="operationlog">显示具体日志内容</param>
    public void ReceiptOperation(string receiptid, string operationstatus, string operationname, string operationlog, IWmsWorkContext unity
      , UnitOfWork<Model.Models.scmwmsContext> _unitofWork, UnitOfWorkWrap<Model.Models.scmwmsContext> unitofWorkWrap = null)
    {
      var loginInfo = UserContext.GetLoginUser();
      CacheManager cache = CacheManager.GetCache();
      // The row takes the logged-in user and the warehouse held in session. With no warehouse in
      // session, WH_ID is stored as an empty string.
      var wh = CommonHelper.GetWarehouseFromSession();
      // The name and the log text both pass through C.R before storing. The log is built as 【name】
      // followed by the log text. For name "A" and log "B" it is 【C.R("A")】C.R("B"). The "N" GUID
      // format gives 32 hex digits with no hyphens.
      var modelO = new receipt_operation
      {
        RECEIPT_ID = receiptid,
        OPERATION_ID = Guid.NewGuid().ToString("N"),
        OPERATION_USER = loginInfo.UserID,
        OPERATION_USER_NAME = loginInfo.UserName,
        OPERATION_DATE = DateTime.Now,
        OPERATION_STATUS = operationstatus,
        OPERATION_NAME = (C.R(operationname)),
        OPERATION_LOG = ("【" + (C.R(operationname)) + "】" + (C.R(operationlog))),
        WH_ID = wh != null ? wh.WH_GID : string.Empty
      };
      // Any log longer than 200 characters is cut to its first 197 characters plus "...", so the
      // stored text is at most 200 long. A 250-character log ends up exactly 200 characters.
      if (modelO.OPERATION_LOG.Length > 200)
      {
        modelO.OPERATION_LOG = modelO.OPERATION_LOG.Substring(0, 197) + "...";  //若超长，显示前197个字符，并补充...
      }
      // The row is only queued, through the wrapper if one is given, else on the plain unit of
      // work's context. This method calls no commit, so the row is saved only with the caller's
      // commit.
      if (unitofWorkWrap != null)
      {
        unitofWorkWrap.Insert(modelO);
      }
      else
      {
        _unitofWork.DataContext.receipt_operation.Add(modelO);
      }
    }

    /// <summary>
    /// 收货单操作记录
    /// </summary>
    /// <param name="receiptid"></param>
    /// <param name="operationstatus"></param>
    /// <param name="operationname">枚举data_sxx</param>
    /// <param name="operationlog">枚举data_sxx</param>
    /// <param name="operationpar">操作参数</param>
    public void ReceiptOperationNew(string receiptid, string operationstatus, string operationname, string operationlog, string operationpar, IWmsWorkContext unity = null
      , UnitOfWork<Model.Models.scmwmsContext> _unitofWork = null, UnitOfWorkWrap<Model.Models.scmwmsContext> unitofWorkWrap = null)
    {
      // Empty inputs get defaults. A missing status becomes the key "BaseInfoService_000302", and
      // a missing log becomes "{1}". An empty log therefore stores "【{0}】{1}".
      if (string.IsNullOrEmpty(operationstatus))
      {
        operationstatus = "BaseInfoService_000302";
      }
      if (string.IsNullOrEmpty(operationlog))
      {
        operationlog = "{1}";
      }
      var loginInfo = UserContext.GetLoginUser();
      CacheManager cache = CacheManager.GetCache();
      var wh = CommonHelper.GetWarehouseFromSession();
      // Unlike ReceiptOperation, nothing passes through C.R here. The log keeps its literal {0}
      // placeholder in front, and the name and the parameter text go to OPERATION_NAME and
      // OPERATION_PAR unformatted.
      var modelO = new receipt_operation
      {
        RECEIPT_ID = receiptid,
        OPERATION_ID = Guid.NewGuid().ToString("N"),
        OPERATION_USER = loginInfo.UserID,
        OPERATION_USER_NAME = loginInfo.UserName,
        OPERATION_DATE = DateTime.Now,
        OPERATION_STATUS = operationstatus,
        OPERATION_NAME = (operationname),
        OPERATION_LOG = ("【{0}】" + (operationlog)),
        OPERATION_PAR = operationpar,
        WH_ID = wh != null ? wh.WH_GID : string.Empty
      };
      // Same 200-character cap as ReceiptOperation: 197 characters plus "...".
      if (modelO.OPERATION_LOG.Length > 200)
      {
        modelO.OPERATION_LOG = modelO.OPERATION_LOG.Substring(0, 197) + "...";  //若超长，显示前197个字符，并补充...
      }
      // Callers must pass a wrapper or a unit of work. The wrapper is preferred, and the row is
      // only queued for the caller's commit.
      if (unitofWorkWrap != null)
      {
        unitofWorkWrap.Insert(modelO);
      }
      else
      {
        _unitofWork.DataContext.receipt_operation.Add(modelO);
      }
    }

    /// <summary>
    /// 收货单操作记录
    /// </summary>
    /// <param name="receiptid"></param>
    /// <param name="operationstatus"></param>
    /// <param name="operationname">枚举data_sxx</param>
    /// <param name="operationlog">枚举data_sxx</param>
    public receipt_operation ReceiptOperation(string receiptid, string operationstatus, string operationname, string operationlog)
    {
      var loginInfo = UserContext.GetLoginUser();
      CacheManager cache = CacheManager.GetCache();
      var wh = CommonHelper.GetWarehouseFromSession();
      // Builds the same row as the other overloads but with raw name and log text and no C.R. It
      // adds the row nowhere; the caller must insert the returned object itself.
      var modelO = new receipt_operation
      {
        RECEIPT_ID = receiptid,
        OPERATION_ID = Guid.NewGuid().ToString("N"),
        OPERATION_USER = loginInfo.UserID,
        OPERATION_USER_NAME = loginInfo.UserName,
        OPERATION_DATE = DateTime.Now,
        OPERATION_STATUS = operationstatus,
        OPERATION_NAME = (operationname),
        OPERATION_LOG = ("【" + (operationname) + "】" + (operationlog)),
        WH_ID = wh != null ? wh.WH_GID : string.Empty
      };
      if (modelO.OPERATION_LOG.Length > 200)
      {
        modelO.OPERATION_LOG = modelO.OPERATION_LOG.Substring(0, 197) + "...";  //若超长，显示前197个字符，并补充...
      }
      return modelO;
    }

    /// <summary>
    /// 根据明细状态获取收货汇总单状态
    /// </summary>
    /// <returns></returns>
    public int GetReceiptStatus(List<int> StatusList)
    {
      //计算收货单状态
      if (StatusList.Count == 0)
      {
        // No line statuses at all count as a new receipt.
        return ReceiptStatus.New;
      }
      else if (StatusList.Count == 1)
      {
        // A single distinct status is taken as the header status as is. For example, every line
        // Received gives Received.
        return StatusList.FirstOrDefault();
      }
      else if (StatusList.FirstOrDefault(f => f.Equals(ReceiptStatus.Received)) != 0)
      {
        // FirstOrDefault returns 0 when nothing matches, so each test asks whether the list holds
        // that status. The order decides precedence: any Received or PartReceived line makes the
        // header PartReceived before palletizing is looked at. For example, {Palletized, Received}
        // gives PartReceived.
        return ReceiptStatus.PartReceived;
      }
      else if (StatusList.FirstOrDefault(f => f.Equals(ReceiptStatus.PartReceived)) != 0)
      {
        return ReceiptStatus.PartReceived;
      }
      else if (StatusList.FirstOrDefault(f => f.Equals(ReceiptStatus.Palletized)) != 0)
      {
        // With no receiving status present, any Palletized or PartPalletized line gives
        // PartPalletized. For example, {New, Palletized} gives PartPalletized.
        return ReceiptStatus.PartPalletized;
      }
      else if (StatusList.FirstOrDefault(f => f.Equals(ReceiptStatus.PartPalletized)) != 0)
      {
        return ReceiptStatus.PartPalletized;
      }
      else if (StatusList.FirstOrDefault(f => f.Equals(ReceiptStatus.Arrival)) != 0)
      {
        // Arrival statuses are tested last. {New, Arrival} gives PartArrival.
        return ReceiptStatus.PartArrival;
      }
      else if (StatusList.FirstOrDefault(f => f.Equals(ReceiptStatus.PartArrival)) != 0)
      {
        return ReceiptStatus.PartArrival;
      }
      // A mix holding none of the tested statuses falls back to New.
      return ReceiptStatus.New;
    }

    /// <summary>
    /// 收货单状态: 由明细 (传入的明细, 否则该收货单的全部明细) 的状态汇总
    /// </summary>
    public int GetReceiptStatus(string receiptId, IWmsWorkContext unity, List<receipt_detail> details = null)
    {
      // Lines passed in are used instead of querying the receipt's lines. An empty list counts as
      // passed, and then the result is New.
      details = details ?? unity.Resolve<CrudRepositoryBase>().GetByQuery<receipt_detail>(d => d.RECEIPT_ID == receiptId);
      // Duplicates are removed first, so ten Received lines count as the single-status case and
      // give Received.
      return GetReceiptStatus(details.Select(d => d.RECEIPT_STATUS_SC).Distinct().ToList());
    }

    /// <summary>
    /// 获取明细状态
    /// </summary>
    public int GetReceiptDetailStatus(string receiptid, decimal lineid, IWmsWorkContext unity, receipt_detail receiptDetail = null
      , receipt_process receiptproc = null, decimal receivedQty = 0, bool usedDetailParam = false)
    {
      var receipt_detailcrud = unity.Resolve<CrudRepository<receipt_detail>>();
      var receipt_processcrud = unity.Resolve<CrudRepository<receipt_process>>();
      var receiptDetailLPNCrud = unity.Resolve<CrudRepository<receipt_detail_lpn>>();

      // The passed detail is used only when usedDetailParam is also true. Otherwise the line is
      // reloaded by receipt id and line id, and any passed object is ignored.
      if (usedDetailParam && receiptDetail != null)
      {
        //直接使用参数
      }
      else
      {
        receiptDetail = receipt_detailcrud.GetByID(receiptid, lineid);
      }
      // The process header is loaded by receipt id only when not passed. The arrival test below
      // reads it.
      if (receiptproc == null)
      {
        receiptproc = unity.Resolve<CrudRepository<receipt_process>>().GetByID(receiptid);
      }

      if (receiptDetail != null)
      {
        // Palletized quantity starts from the line's own field. When LPN rows exist for the line,
        // their sum replaces it, with null quantities left out of the sum.
        decimal palletized_qty = receiptDetail.PALLETIZED_QTY ?? 0;
        // LPN rows store LINE_ID as text, so the decimal line id is compared through ToString().
        var lpnItems = receiptDetailLPNCrud.GetByQuery(x => x.RECEIPT_ID == receiptDetail.RECEIPT_ID && x.LINE_ID == receiptDetail.LINE_ID.ToString());
        if (lpnItems.Count > 0)
        {
          palletized_qty = lpnItems.Sum(d => d.PALLETIZED_QTY) ?? 0;
        }

        #region 计算收货汇总单状态
        // receivedQty adds a quantity not yet written to the line. With 6 received, 4 extra and 10
        // expected, the total of 10 gives Received; 2 extra gives 8 and PartReceived. A null
        // RECEIVED_QTY makes the sum null, ?? turns it to 0, and both receiving tests fail.
        // Receiving is tested before palletizing, so any received quantity wins.
        if (((receiptDetail.RECEIVED_QTY + receivedQty) ?? 0) > 0 && (receiptDetail.RECEIVED_QTY + receivedQty >= receiptDetail.EXPECTED_QTY))//计算收货状态
        {
          return ReceiptStatus.Received;
        }
        if (((receiptDetail.RECEIVED_QTY + receivedQty) ?? 0) > 0 && (receiptDetail.RECEIVED_QTY + receivedQty < receiptDetail.EXPECTED_QTY))//计算收货状态
        {
          return ReceiptStatus.PartReceived;
        }
        // Reached only with nothing received. The palletized total is compared with the expected
        // quantity the same way: 10 of 10 gives Palletized, 4 of 10 gives PartPalletized.
        if (palletized_qty > 0 && palletized_qty >= receiptDetail.EXPECTED_QTY)//计算上架状态
        {
          return ReceiptStatus.Palletized;
        }
        else if (palletized_qty > 0 && palletized_qty < receiptDetail.EXPECTED_QTY)
        {
          return ReceiptStatus.PartPalletized;
        }
        #endregion
      }
      // Reached when the line is missing or has no received or palletized quantity. Arrival counts
      // only when the receipt flow has arrival on ("Y") and an arrival step row is processing or
      // complete.
      if (receiptproc.IS_RECEIPT_ARRIVAL.Equals("Y"))
      {
        var processList = unity.Resolve<CrudRepository<receipt_process_list>>().GetByQuery(d => d.RECEIPT_ID == receiptid && d.EXECUTE_RPSTEP_SC == ReceiptStep.Arrival && (d.PROCESS_STATUS == ProcessStatus.Processing || d.PROCESS_STATUS == ProcessStatus.Complete));
        if (processList != null && processList.Count > 0)
        {
          return ReceiptStatus.Arrival;
        }
      }
      // All other cases give New.
      return ReceiptStatus.New;
    }

    /// <summary>
    /// 重新计算信的process列表的状态
    /// </summary>
    /// <param name="processlistmodel">收货单process列表模型</param>
    /// <param name="receiptmodel">收货单模型</param>
    /// <param name="receiptstatus">收货单状态</param>
    /// <param name="qcmodel">质检模型</param>
    public void UpdateReceiptProcessOld(receipt_process_list processlistmodel, receipt receiptmodel, int receiptstatus, qc qcmodel = null)
    {
      // Distinct line statuses drive the step status. With no lines the method returns at once,
      // leaving the row's status and dates untouched.
      var detaillist = receiptmodel.receipt_detail;
      var detailstatuslist = detaillist.Select(s => s.RECEIPT_STATUS_SC).Distinct().ToList();//取得明细状态列表
      if (detailstatuslist == null || detailstatuslist.Count == 0)
      {
        return;
      }
      //按照相同的规则重新计算process状态
      switch (receiptstatus)
      {
        // Despite its name, receiptstatus is matched against step codes. Callers pass the step
        // being recalculated, and step codes not listed leave the status alone but still get the
        // date handling below.
        case ReceiptStep.Palletized:
          decimal palletized_qty = 0;
          // Sums the LPN palletized quantities over every line, with nulls turned to values
          // through CommonMethod.GetDecValue.
          foreach (var item in detaillist)//取上架总数量
          {
            palletized_qty += item.receipt_detail_lpn.Sum(d => (CommonMethod.GetDecValue(d.PALLETIZED_QTY)));
          }
          // && binds tighter than ||, and the second clause alone already covers the first. The
          // branch is taken when every distinct status is at least Palletized. Even then the step
          // stays Processing while the LPN total is above 0 but below the header's expected total.
          // For example, 60 of 100 gives Processing, and 100 of 100 gives Complete.
          if (detailstatuslist.Count == 1 && detailstatuslist.FirstOrDefault() == ReceiptStatus.Palletized ||
            detailstatuslist.Where(w => w >= ReceiptStatus.Palletized).Count() == detailstatuslist.Count)
          {
            //状态为全部明细已上架
            if (palletized_qty > 0 && palletized_qty < receiptmodel.TOTAL_EXPECTED_QTY)
            {
              processlistmodel.PROCESS_STATUS = ProcessStatus.Processing;//处理中
            }
            else
            {
              processlistmodel.PROCESS_STATUS = ProcessStatus.Complete;//已完成
            }
          }
          else if (detailstatuslist.FirstOrDefault(w => w >= ReceiptStatus.PartPalletized) > 0)
          {
            //状态为部分明细已上架
            processlistmodel.PROCESS_STATUS = ProcessStatus.Processing;//处理中
          }
          else
          {
            processlistmodel.PROCESS_STATUS = ProcessStatus.New;//新建
          }
          break;
        case ReceiptStep.Receiving:
          // Mirrors the palletizing case using header totals. When all lines are Received, 40
          // received of 100 expected still gives Processing, while 100 or 0 received gives
          // Complete.
          if (detailstatuslist.Count == 1 && detailstatuslist.FirstOrDefault() == ReceiptStatus.Received ||
            detailstatuslist.Where(w => w >= ReceiptStatus.Received).Count() == detailstatuslist.Count)
          {
            //状态为全部明细已收货
            decimal total_received_qty = (receiptmodel.TOTAL_RECEIVED_QTY ?? 0);
            decimal total_expected_qty = (receiptmodel.TOTAL_EXPECTED_QTY ?? 0);
            if (total_received_qty > 0 && total_received_qty < total_expected_qty)
            {
              processlistmodel.PROCESS_STATUS = ProcessStatus.Processing;//处理中
            }
            else
            {
              processlistmodel.PROCESS_STATUS = ProcessStatus.Complete;//已完成
            }
          }
          else if (detailstatuslist.FirstOrDefault(w => w >= ReceiptStatus.PartReceived) > 0)
          {
            //状态为部分明细已收货
            processlistmodel.PROCESS_STATUS = ProcessStatus.Processing;//处理中
          }
          else
          {
            processlistmodel.PROCESS_STATUS = ProcessStatus.New;//新建
          }
          break;
        // QC steps copy the QC order's status code straight into the step status. With no QC order
        // passed, the step keeps its current status.
        case ReceiptStep.Qc:
          if (qcmodel != null)//qc单不存在则表示该质检状态不存在
          {
            processlistmodel.PROCESS_STATUS = qcmodel.QC_STATUS_SC;
          }
          break;
        case ReceiptStep.QcSubmit:
          //未提交
          if (qcmodel != null)
          {
            processlistmodel.PROCESS_STATUS = qcmodel.QC_STATUS_SC;
          }
          break;
        case ReceiptStep.QcConfirm:
          if (qcmodel != null)
          {
            processlistmodel.PROCESS_STATUS = qcmodel.QC_STATUS_SC;
          }
          break;
        case ReceiptStep.PtQC:
          #region PT质检

          // PT QC takes the header's PT status, capped at Complete. Any higher value is stored as
          // Complete.
          processlistmodel.PROCESS_STATUS = receiptmodel.PT_STATUS_SC > ProcessStatus.Complete ? ProcessStatus.Complete : receiptmodel.PT_STATUS_SC;//仅做简单赋值，因为PT质检服务调度服务也会定时1分钟同步质检处理状态到单据头表

          #endregion
          break;
      }


      #region 重新赋值时间
      // Dates follow the final status. New clears both dates. Processing clears the end and keeps
      // an existing start, or takes now. Complete sets the end to now on every call and uses it as
      // the start if none was set. Other status values, such as some copied QC codes, leave the
      // dates alone.
      switch (processlistmodel.PROCESS_STATUS)
      {
        case ProcessStatus.New://未开始
          processlistmodel.EXECUTE_E_DATE = null;
          processlistmodel.EXECUTE_B_DATE = null;
          break;
        case ProcessStatus.Processing://处理中
          processlistmodel.EXECUTE_E_DATE = null;
          processlistmodel.EXECUTE_B_DATE = processlistmodel.EXECUTE_B_DATE ?? DateTime.Now;
          break;
        case ProcessStatus.Complete://完成
          processlistmodel.EXECUTE_E_DATE = DateTime.Now;
          processlistmodel.EXECUTE_B_DATE = processlistmodel.EXECUTE_B_DATE ?? processlistmodel.EXECUTE_E_DATE;
          break;
      }
      #endregion
    }

    /// <summary>
    /// 更新收货单状态
    /// </summary>
    /// <param name="receiptids"></param>
    public string UpdateReceiptStatusAsync(string receiptids, int operationstatus, SCM.RoleManage.DTO.WHConfigQueryDTO wh, bool IsForward = false)
    {
      string RtnMsg = string.Empty;
      // Receipt ids come comma-separated. Empty entries are dropped, so "R1,,R2," yields R1 and
      // R2.
      var receiptidlist = receiptids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
      try
      {
        // The ids go to CommonMethod.ThreadExecLimit. Each item given to the callback is cast to a
        // List<string> and joined back into comma text. The overload that opens its own child
        // container then handles that batch one receipt at a time. Login user and session id are
        // read inside the callback.
        var results = CommonMethod.ThreadExecLimit<string>(receiptidlist.ToList<object>(), false, 5).GetResult<object, string>(
            (item, index) =>
            {
              return new string[] { UpdateReceiptStatus(string.Join(",", (item as List<string>)), operationstatus
                , IsForward, UserContext.GetLoginUser(), UserContext.GetUserSessionID(), wh, false) };
            });

        // Messages from all batches are joined with no separator, so an empty result means no
        // batch reported an error. An exception from the batch run adds its message after them.
        RtnMsg = string.Join("", results);
      }
      catch (Exception ex)
      {
        RtnMsg += ex.Message;
      }
      return RtnMsg;
    }

    /// <summary>
    /// 更新收货单状态
    /// </summary>
    /// <param name="receiptids"></param>
    public string UpdateReceiptStatus(string receiptids, int operationstatus, bool IsForward, Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO loginUser
      , string userssid, SCM.RoleManage.DTO.WHConfigQueryDTO wh, IWmsWorkContext unity, bool IsSqlCalculateStatus = false)
    {
      string RtnMsg = string.Empty;
      // Each receipt is handled in its own try block with repositories resolved afresh. One
      // failure appends its message and the loop moves on; receipts committed earlier stay
      // committed.
      var receiptidlist = receiptids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
      foreach (var receiptid in receiptidlist)
      {
        CrudRepository<receipt> _receiptCurd = unity.Resolve<CrudRepository<receipt>>();
        CrudRepositoryBase CrudRepostInstance = unity.Resolve<CrudRepositoryBase>();
        var _receipt_processlistCrud = unity.Resolve<CrudRepository<receipt_process_list>>();
        var InboundFunction = unity.Resolve<InboundCommonMethod>();
        UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<Model.Models.scmwmsContext>>();
        try
        {
          var receiptmodel = _receiptCurd.GetByID(receiptid);
          var detaillist = new List<receipt_detail>();
          // In SQL mode the lines come back grouped, one row per status carrying summed quantities
          // and the latest receipt date. The header totals and the distinct statuses match the
          // line-by-line path, but the rows have no LINE_ID.
          if (IsSqlCalculateStatus)
          {
            detaillist = CrudRepostInstance.SqlQuery<receipt_detail>(@"SELECT SUM(EXPECTED_QTY) as EXPECTED_QTY,SUM(RECEIVED_QTY) as RECEIVED_QTY,SUM(REJECTED_QTY) as REJECTED_QTY,RECEIPT_STATUS_SC,MAX(RECEIPT_DATE) as RECEIPT_DATE FROM RECEIPT_DETAIL WHERE RECEIPT_ID = @RECEIPT_ID GROUP BY RECEIPT_ID,RECEIPT_STATUS_SC", new { RECEIPT_ID = receiptid });
          }
          else
          {
            detaillist = receiptmodel.receipt_detail.ToList();
          }
          CommonMethod.CheckQty(receiptmodel);
          receiptmodel.TOTAL_EXPECTED_QTY = detaillist.Sum(d => d.EXPECTED_QTY);
          receiptmodel.TOTAL_RECEIVED_QTY = detaillist.Sum(d => d.RECEIVED_QTY);
          receiptmodel.TOTAL_REJECTED_QTY = detaillist.Sum(d => d.REJECTED_QTY);
          var detailstatuslist = detaillist.Select(s => s.RECEIPT_STATUS_SC).Distinct().ToList();//取得明细状态列表          
          #region 计算收货汇总单状态
          // The status before recalculation is kept. UpdateReceiptProcess compares it with the new
          // one to spot a move backwards.
          var tempstatus = receiptmodel.RECEIPT_STATUS_SC;
          // Same rollup as GetReceiptStatus(List<int>). An empty status list fails every test and
          // ends in New, which also matches that method.
          if (detailstatuslist.Count == 1)
          {
            receiptmodel.RECEIPT_STATUS_SC = detailstatuslist.FirstOrDefault();
          }
          else if (detailstatuslist.FirstOrDefault(f => f.Equals(ReceiptStatus.Received)) != 0)
          {
            receiptmodel.RECEIPT_STATUS_SC = ReceiptStatus.PartReceived;
          }
          else if (detailstatuslist.FirstOrDefault(f => f.Equals(ReceiptStatus.PartReceived)) != 0)
          {
            receiptmodel.RECEIPT_STATUS_SC = ReceiptStatus.PartReceived;
          }
          else if (detailstatuslist.FirstOrDefault(f => f.Equals(ReceiptStatus.Palletized)) != 0)
          {
            receiptmodel.RECEIPT_STATUS_SC = ReceiptStatus.PartPalletized;
          }
          else if (detailstatuslist.FirstOrDefault(f => f.Equals(ReceiptStatus.PartPalletized)) != 0)
          {
            receiptmodel.RECEIPT_STATUS_SC = ReceiptStatus.PartPalletized;
          }
          else if (detailstatuslist.FirstOrDefault(f => f.Equals(ReceiptStatus.Arrival)) != 0)
          {
            receiptmodel.RECEIPT_STATUS_SC = ReceiptStatus.PartArrival;
          }
          else if (detailstatuslist.FirstOrDefault(f => f.Equals(ReceiptStatus.PartArrival)) != 0)
          {
            receiptmodel.RECEIPT_STATUS_SC = ReceiptStatus.PartArrival;
          }
          else
          {
            receiptmodel.RECEIPT_STATUS_SC = ReceiptStatus.New;
          }
          #endregion
          AutoFillModelData<receipt>(receiptmodel);
          // For the receiving step, a forward call stamps now. An IsForward call takes the latest
          // non-null line receipt date instead and copies it to EXPENSE_CHARGE_DATE. Max over no
          // dates gives null here, because the selector is nullable.
          if (operationstatus == ReceiptStep.Receiving)//收货，收货时间赋值为最新日期
          {
            if (!IsForward)
            {
              receiptmodel.RECEIPT_DATE = DateTime.Now;
            }
            else
            {
              receiptmodel.RECEIPT_DATE = detaillist.Where(n => n.RECEIPT_DATE != null).Max(n => n.RECEIPT_DATE);
              receiptmodel.EXPENSE_CHARGE_DATE = receiptmodel.RECEIPT_DATE;
            }
            if (!string.IsNullOrEmpty(receiptmodel.FROM_WH_GID))
            {
              // For a transfer receipt (FROM_WH_GID set), a received total still 0 after
              // recalculation clears both dates.
              if (receiptmodel.TOTAL_RECEIVED_QTY == 0)//计算完还是0，代表删除了
              {
                receiptmodel.RECEIPT_DATE = null;
                receiptmodel.EXPENSE_CHARGE_DATE = null;
              }
            }
            #region 同步转仓收货状态
            if (!string.IsNullOrEmpty(receiptmodel.FROM_WH_GID))
            {
              // Line ids and received quantities go out as two parallel comma lists in the same
              // line order. In SQL mode the grouped rows carry no line ids, so the lines are
              // queried again for just those two columns.
              var receiptDetailList = detaillist;
              if (IsSqlCalculateStatus)
              {
                receiptDetailList = CrudRepostInstance.SqlQuery<receipt_detail>("SELECT LINE_ID,RECEIVED_QTY FROM RECEIPT_DETAIL WHERE RECEIPT_ID = @RECEIPT_ID", new { RECEIPT_ID = receiptid });
              }
              string lineids = string.Join(",", receiptDetailList.Select(s => s.LINE_ID).ToArray());
              string receivingqtys = string.Join(",", receiptDetailList.Select(s => s.RECEIVED_QTY).ToArray());
              var intransitStatus = string.Empty;
              // Forward receiving maps the header status to a transit status: PartReceived or
              // Received. Any other status sends an empty transit status. The event is saved on a
              // started ScopedTask that is not awaited, and the closure reads receiptmodel when it
              // runs.
              if (!IsForward)
              {
                string receiptDate = receiptmodel.RECEIPT_DATE.HasValue ? receiptmodel.RECEIPT_DATE.Value.ToString("yyyy-MM-dd HH:mm:ss") : null;
                if (receiptmodel.RECEIPT_STATUS_SC == ReceiptStatus.PartReceived)
                {
                  intransitStatus = IntransitStatus.PartReceived;
                }
                else if (receiptmodel.RECEIPT_STATUS_SC == ReceiptStatus.Received)
                {
                  intransitStatus = IntransitStatus.Received;
                }
                new ScopedTask(() =>
                {
                  MessageTool.SaveEventLog("WMS", C.R("WMS转仓状态更新"), JsonConvert.JsonSerializer(new string[] { receiptmodel.RECEIPT_ID, receiptmodel.FROM_WH_GID, intransitStatus, lineids, receivingqtys, receiptDate }, false)
                    , loginUser, userssid, null, null, null, receiptmodel.RECEIPT_ID, wh, false, false);
                }).Start();
              }
              else
              {
                // On reversal, a header still PartReceived sends PartReceived, any lower status
                // sends Submit, and Received sends empty. No receipt date is sent on reversal.
                if (receiptmodel.RECEIPT_STATUS_SC == ReceiptStatus.PartReceived)
                {
                  intransitStatus = IntransitStatus.PartReceived;
                }
                else if (receiptmodel.RECEIPT_STATUS_SC < ReceiptStatus.PartReceived)
                {
                  intransitStatus = IntransitStatus.Submit;
                }
                new ScopedTask(() =>
                {
                  MessageTool.SaveEventLog("WMS", C.R("WMS转仓状态更新"), JsonConvert.JsonSerializer(new string[] { receiptmodel.RECEIPT_ID, receiptmodel.FROM_WH_GID, intransitStatus, lineids, receivingqtys, null }, false)
                    , loginUser, userssid, null, null, null, receiptmodel.RECEIPT_ID, wh, false, false);
                }).Start();
              }
            }
            #endregion
          }
          // The receiving step registers the receiving post event, or the cancel event on
          // reversal, and then saves the header mapped to ReceiptEditDTO.
          if (operationstatus == ReceiptStep.Receiving)
          {
            var messageTool = unity.Resolve<MessageTool>();
            if (!IsForward)
            {
              messageTool.RegisterStandardPostEventCode(StandardPostEventCode.IN_POST_RECEIVING);
            }
            else
            {
              messageTool.RegisterStandardPostEventCode(StandardPostEventCode.IN_POST_CANCEL_RECEIVING);
            }
            var jsonModel = AutoMapperTool.Map<receipt, ReceiptEditDTO>(receiptmodel);
            messageTool.SaveStandardPostEventLog(jsonModel, receiptmodel.RECEIPT_ID);
          }

          // The step row is recalculated from the old and new status before the commit. The text
          // this call returns is not checked here, so the commit runs even when it reported an
          // error.
          InboundFunction.UpdateReceiptProcess(receiptid, receiptmodel, tempstatus, receiptmodel.RECEIPT_STATUS_SC, operationstatus, unity, IsForward);
          // Header totals, status and step rows are committed here, before any background OMS sync
          // starts.
          unitOfWorkWrap.Commit();
          // OMS sync runs only for receipts with RECEIPT_FROM_SC "FromOms" and an INBOUND_ID, and
          // never for the putaway step. Within those, the header must be Received or PartReceived,
          // or the step must be receiving.
          if (receiptmodel.RECEIPT_FROM_SC.Equals("FromOms") && !string.IsNullOrEmpty(receiptmodel.INBOUND_ID) && operationstatus != ReceiptStep.Putaway)
          {
            if (receiptmodel.RECEIPT_STATUS_SC == ReceiptStatus.Received || receiptmodel.RECEIPT_STATUS_SC == ReceiptStatus.PartReceived || operationstatus == ReceiptStep.Receiving)
            {
              try
              {
                // History rows are read before the task starts. TaskContextWithWh is built from
                // this context and applied inside the task, which then takes its own current work
                // context for SyncUpdateOMSStatus. In SQL mode the lines are passed as null so the
                // sync reloads them.
                var crudHistory = unity.Resolve<CrudRepository<receipt_detail_history>>();
                var wmsHistoryList = crudHistory.GetByQuery(q => q.RECEIPT_ID == receiptmodel.RECEIPT_ID);
                TaskContextWithWh task = new TaskContextWithWh(unity);
                ScopedTask scopedTask = new ScopedTask(() =>
                {
                  task.SetTaskContext();
                  var currendUnity = Quantum.Framework.QuantumContexts.Context.GetCurrentWorkContxt<IWmsWorkContext>();
                  SyncUpdateOMSStatus(currendUnity, receiptmodel, IsSqlCalculateStatus ? null : detaillist.ToList(), wmsHistoryList, IsForward);
                });
                scopedTask.Start();
              }
              catch (Exception ex)
              {
                LogEx.LogError("UpdateReceiptStatus,更新OMS消息错误");
                LogEx.LogError(ex);
                // Only an error raised while setting up or starting the task lands here. The
                // rethrow reaches the outer catch, which turns it into message text for this
                // receipt.
                throw ex;
              }
            }
          }
          //拦截调度
          SendReceivingMessage(receiptmodel, wh?.WH_GID, IsForward, null, unity);
        }
        catch (Exception ex)
        {
          RtnMsg += ex.Message;
          LogEx.LogInfo("UpdateReceiptStatus-出错");
        }
      }
      return RtnMsg;
    }

    /// <summary>
    /// 更新收货单状态（在独立的工作上下文中执行）
    /// </summary>
    /// <param name="receiptids"></param>
    public string UpdateReceiptStatus(string receiptids, int operationstatus, bool IsForward, Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO loginUser
      , string userssid, SCM.RoleManage.DTO.WHConfigQueryDTO wh, bool IsSqlCalculateStatus = false)
    {
      // The login user is set on the logical call context first, so work running in the child
      // container sees the same user. The scope is disposed when the loop over receipts ends, and
      // wh may be replaced by the ref call.
      CommonMethod.SetLogicalLoginUser(loginUser, userssid);
      string RtnMsg = string.Empty;
      using (var scope = UnityTool.GetCreateChildContainer(ref wh))
      {
        var unity = scope.WorkContext as IWmsWorkContext;
        RtnMsg = UpdateReceiptStatus(receiptids, operationstatus, IsForward, loginUser, userssid, wh, unity, IsSqlCalculateStatus);
      }
      return RtnMsg;
    }

    /// <summary>
    /// 更新单个收货单状态
    /// </summary>
    /// <param name="receiptid"></param>
    public string UpdateReceiptStatus(string receiptid, int operationstatus, bool IsForward, Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO loginUser
      , string userssid, IWmsWorkContext unity)
    {
      CrudRepository<receipt> _receiptCurd = unity.Resolve<CrudRepository<receipt>>();
      var _receipt_detailCrud = unity.Resolve<CrudRepository<receipt_detail>>();
      var _receipt_processlistCrud = unity.Resolve<CrudRepository<receipt_process_list>>();
      var InboundFunction = unity.Resolve<InboundCommonMethod>();
      var _unitofWork = unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
      var whModel = CommonMethod.GetWh(unity);
      try
      {
        var receiptmodel = _receiptCurd.GetByID(receiptid);
        var detaillist = receiptmodel.receipt_detail.ToList();
        // Lines with no ROW_VERSION are reloaded before quantity checks and totals, so the sums
        // use stored values.
        detaillist.ForEach(f =>
        {
          if (f.ROW_VERSION == null)
          {
            _receipt_detailCrud.Reload(f);
          }
        });
        CommonMethod.CheckQty(receiptmodel);
        CommonMethod.CheckQty<receipt_detail>(detaillist.ToList());
        receiptmodel.TOTAL_EXPECTED_QTY = detaillist.Sum(d => d.EXPECTED_QTY);
        receiptmodel.TOTAL_RECEIVED_QTY = detaillist.Sum(d => d.RECEIVED_QTY);
        receiptmodel.TOTAL_REJECTED_QTY = detaillist.Sum(d => d.REJECTED_QTY);
        var tempstatus = receiptmodel.RECEIPT_STATUS_SC;
        //计算收货汇总单状态
        receiptmodel.RECEIPT_STATUS_SC = GetReceiptStatus(detaillist.Select(s => s.RECEIPT_STATUS_SC).Distinct().ToList());
        AutoFillModelData<receipt>(receiptmodel);
        if (operationstatus == ReceiptStep.Receiving)
        {
          // This overload stamps the receipt date with now for the receiving step even on
          // reversal. The transfer event is sent only on forward calls, and only for PartReceived
          // or Received.
          receiptmodel.RECEIPT_DATE = DateTime.Now;
          //同步转仓收货状态
          if (!string.IsNullOrEmpty(receiptmodel.FROM_WH_GID) && !IsForward)
          {
            string lineids = string.Join(",", detaillist.Select(s => s.LINE_ID).ToArray());
            string receivingqtys = string.Join(",", detaillist.Select(s => s.RECEIVED_QTY).ToArray());
            string receiptDate = receiptmodel.RECEIPT_DATE?.ToString("yyyy-MM-dd HH:mm:ss");
            var intransitStatus = string.Empty;
            if (receiptmodel.RECEIPT_STATUS_SC == ReceiptStatus.PartReceived)
            {
              intransitStatus = IntransitStatus.PartReceived;
            }
            else if (receiptmodel.RECEIPT_STATUS_SC == ReceiptStatus.Received)
            {
              intransitStatus = IntransitStatus.Received;
            }
            if (receiptmodel.RECEIPT_STATUS_SC == ReceiptStatus.PartReceived || receiptmodel.RECEIPT_STATUS_SC == ReceiptStatus.Received)
            {
              new ScopedTask(() =>
              {
                MessageTool.SaveEventLog("WMS", C.R("WMS转仓状态更新"), JsonConvert.JsonSerializer(new string[] { receiptmodel.RECEIPT_ID, receiptmodel.FROM_WH_GID, intransitStatus, lineids, receivingqtys, receiptDate }, false)
                  , loginUser, userssid, null, null, null, null, whModel, false, false);
              }).Start();
            }
          }
        }
        // The final true makes UpdateReceiptProcess recalculate the header status from the stored
        // lines before it sets the step.
        InboundFunction.UpdateReceiptProcess(receiptid, receiptmodel, tempstatus, receiptmodel.RECEIPT_STATUS_SC, operationstatus, unity, IsForward, true);
        // The commit covers the header and step rows. OMS sync starts only after it, and only for
        // a Received or PartReceived header.
        _unitofWork.Commit(true);
        if (receiptmodel.RECEIPT_FROM_SC.Equals("FromOms") && !string.IsNullOrEmpty(receiptmodel.INBOUND_ID) && operationstatus != ReceiptStep.Putaway)
        {
          if (receiptmodel.RECEIPT_STATUS_SC == ReceiptStatus.Received || receiptmodel.RECEIPT_STATUS_SC == ReceiptStatus.PartReceived)
          {
            var crudHistory = unity.Resolve<CrudRepository<receipt_detail_history>>();
            var wmsHistoryList = crudHistory.GetByQuery(q => q.RECEIPT_ID == receiptmodel.RECEIPT_ID);
            TaskContextWithWh task = new TaskContextWithWh(unity);
            new ScopedTask(() =>
            {
              task.SetTaskContext();
              var currendUnity = Quantum.Framework.QuantumContexts.Context.GetCurrentWorkContxt<IWmsWorkContext>();
              SyncUpdateOMSStatus(currendUnity, receiptmodel, detaillist.ToList(), wmsHistoryList, IsForward);
            }).Start();
          }
        }
      }
      catch (Exception ex)
      {
        // The return value is the error message, or empty text on success. Failures inside the
        // background tasks are not reflected in it.
        return ex.Message;
      }
      return "";
    }

    /// <summary>
    /// 更新收货process
    /// </summary>
    /// <param name="receiptModel">收货单模型</param>
    /// <param name="step">要执行的操作过程步骤</param>
    /// <param name="IsForward">是否反向</param>
    /// <param name="stepInOrderStauts">是否按顺序跳过状态</param>
    /// <returns></returns>
    public string UpdateReceiptProcess(receipt receiptModel, int step, IWmsWorkContext unity, bool IsForward = false, bool stepInOrderStauts = true)
    {
      // The current status is passed as both old and new, so the backward branch of the main
      // overload never fires from here. The last argument is always true whatever the
      // stepInOrderStauts parameter holds.
      return UpdateReceiptProcess(receiptModel.RECEIPT_ID, receiptModel, receiptModel.RECEIPT_STATUS_SC, receiptModel.RECEIPT_STATUS_SC, step, unity, IsForward, true);
    }

    /// <summary>
    /// 更新收货process
    /// </summary>
    /// <param name="receiptModel">收货单模型</param>
    /// <param name="oldstatus">旧的状态</param>
    /// <param name="receiptstatus">新的状态</param>
    /// <param name="step">要执行的操作过程步骤</param>
    /// <param name="IsForward">是否反向</param>
    /// <param name="stepInOrderStauts">是否按顺序跳过状态s</param>
    /// <returns></returns>
    public string UpdateReceiptProcess(string receiptid, receipt receiptModel, int oldstatus, int receiptstatus, int operationstatus, IWmsWorkContext unity, bool IsForward = false, bool stepInOrderStauts = true)
    {
      string RtnMsg = string.Empty;
      var _receiptCurd = unity.Resolve<CrudRepository<receipt>>();
      var _receipt_detailCrud = unity.Resolve<CrudRepository<receipt_detail>>();
      var _qcCrud = unity.Resolve<CrudRepository<qc>>();
      var _receipt_processCrud = unity.Resolve<CrudRepository<receipt_process>>();
      var _receipt_processlistCrud = unity.Resolve<CrudRepository<receipt_process_list>>();
      var _owner_rp_setting_udfCrud = unity.Resolve<CrudRepository<owner_rp_setting_udf>>();
      var _unitofWork = unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();

      try
      {
        // System codes of type "ExecuteRpStep", keyed by step code as text. A step found here
        // skips the owner-defined status override further down.
        var settingWithTableNameList = CommonMethod.GetSysCodeDictonary("ExecuteRpStep", unity);
        var processList = _receipt_processlistCrud.GetByQuery(d => d.RECEIPT_ID == receiptid).OrderBy(o => o.SEQ_NO).ToList();
        // Step rows are loaded in SEQ_NO order, and a mapped copy is kept as the before state.
        // CheckProcessList compares against that copy to stamp only rows that changed.
        var beforeList = WmsAutoMapper.Mapper.Map<List<receipt_process_list>, List<receipt_process_list>>(processList);
        qc qcmodel = null;
        // A QC call is redirected to another step. It becomes PreQc when the receipt's QC order
        // has IS_RECEIVED "N", PtQC when its flow is PtQc, and otherwise stays Qc.
        if (operationstatus == ReceiptStep.Qc)
        {
          qcmodel = _qcCrud.GetByQuery(d => d.RECEIPT_ID.Equals(receiptModel.RECEIPT_ID)).FirstOrDefault();
          if (qcmodel.IS_RECEIVED == "N")
          {
            operationstatus = ReceiptStep.PreQc;
          }
          else if (qcmodel.QC_FLOW_SC == QcFlow.PtQc)
          {
            operationstatus = ReceiptStep.PtQC;
          }
        }
        var processModel = processList.Where(d => d.EXECUTE_RPSTEP_SC == operationstatus).FirstOrDefault();
        // With stepInOrderStauts set, the passed status is replaced by one recalculated from the
        // stored lines and written onto the model.
        if (stepInOrderStauts)
        {
          receiptstatus = GetReceiptStatus(receiptid, unity);
          receiptModel.RECEIPT_STATUS_SC = receiptstatus;
        }
        if (processModel != null)
        {
          // A reversal resets the step to New with both dates cleared.
          if (IsForward)
          {
            //反向更新状态时，收货审核日志丢失
            processModel.PROCESS_STATUS = ProcessStatus.New;
            processModel.EXECUTE_E_DATE = null;
            processModel.EXECUTE_B_DATE = null;

            receiptModel.RECEIPT_STATUS_SC = receiptstatus;

          }
          else
          {
            // Partial statuses keep the step Processing with no end date and an existing or new
            // start date.
            if (receiptstatus == ReceiptStatus.PartPalletized || receiptstatus == ReceiptStatus.PartReceived)
            {
              processModel.PROCESS_STATUS = ProcessStatus.Processing;
              processModel.EXECUTE_E_DATE = null;
              processModel.EXECUTE_B_DATE = processModel.EXECUTE_B_DATE ?? DateTime.Now;
            }
            else if (!(receiptstatus == ReceiptStatus.PartPalletized || receiptstatus == ReceiptStatus.PartReceived))
            {
              // Other statuses complete the step only when the status value equals the step code
              // itself. A status that does not match leaves the step as it was for
              // UpdateReceiptProcessOld to settle.
              if (receiptstatus == operationstatus)//删除收货单状态回退异常 - 收货任务明细后前进操作流程状态不显示完成,如果要进行调整，那么后面程序要通过ReceiptStatus.PartReceived来区分，因为新加了反向时间顺序为-10
              {
                processModel.PROCESS_STATUS = ProcessStatus.Complete;
                processModel.EXECUTE_E_DATE = processModel.EXECUTE_E_DATE ?? DateTime.Now;
                processModel.EXECUTE_B_DATE = processModel.EXECUTE_B_DATE ?? DateTime.Now;
              }
            }
          }
        }
        if (processModel != null && receiptModel != null)
        {
          // UpdateReceiptProcessOld then recomputes the same row from the receipt's line statuses
          // and can override what was just set.
          UpdateReceiptProcessOld(processModel, receiptModel, operationstatus, qcmodel);
        }
        CheckProcessList(unity, beforeList, processList);
        var receiptProcess = receiptModel.receipt_process;
        if(receiptRelatedData!=null)
        {
          receiptProcess = receiptRelatedData.GetOrderProcess();
        }
        // The header's operation-flow text is rebuilt from the current step rows.
        receiptProcess.RECEIPT_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(receiptid, receiptProcess.RECEIPT_OPERATION_FLOW, processList, "IN");
        #region 防止跳步骤
        // Runs when the status went down and the step ended New. It takes the row one position
        // before this step in SEQ_NO order. For steps [Arrival, Receiving, Palletized] reversed at
        // Palletized, k ends at 1, which is the Receiving row.
        if (oldstatus > receiptstatus)//表示有操作导致状态变为更低，用于反向处理
        {
          if (processModel?.PROCESS_STATUS == ProcessStatus.New)
          {
            //如果反向后是新建，那么要取自定义规则
            int k = -1;
            foreach (var item in processList)
            {
              k++;
              if (item.EXECUTE_RPSTEP_SC == processModel.EXECUTE_RPSTEP_SC)
              {
                break;
              }
            }
            k--;
            var laststepcode = processList[k].EXECUTE_RPSTEP_SC;
            var laststatus = processList[k].PROCESS_STATUS;
            //取自定义规则
            if (!settingWithTableNameList.ContainsKey(laststepcode.ToString()))
            {
              // For a step not in the system codes, the owner's flow settings for that previous
              // step may set the header status. A completed step uses COMPLETE_STATUS and a
              // processing one uses PART_STATUS, each parsed as an integer.
              var _owner_rp_setting_udfList = _owner_rp_setting_udfCrud.GetByQuery(d => d.ORPS_GUID == receiptProcess.ORPS_GUID && d.EXECUTE_STEP_CODE == laststepcode.ToString());
              if (_owner_rp_setting_udfList != null && _owner_rp_setting_udfList.Count > 0)
              {
                if (laststatus == ProcessStatus.Complete && !string.IsNullOrEmpty(_owner_rp_setting_udfList[0].COMPLETE_STATUS))
                {
                  receiptModel.RECEIPT_STATUS_SC = int.Parse(_owner_rp_setting_udfList[0].COMPLETE_STATUS);
                }
                else if (laststatus == ProcessStatus.Processing && !string.IsNullOrEmpty(_owner_rp_setting_udfList[0].PART_STATUS))
                {
                  receiptModel.RECEIPT_STATUS_SC = int.Parse(_owner_rp_setting_udfList[0].PART_STATUS);
                }
              }
            }
          }
        }
        // After a forward completion, the next step may carry a check function. Only the call name
        // "QcConfrimCheck" is acted on. Its BusinessException is caught below and returned as
        // text.
        if (processModel?.PROCESS_STATUS == ProcessStatus.Complete && !IsForward)//【wms3.0】配置流程，完成一个收货状态指定条件回滚状态
        {
          var currentReceiptProcess = _receipt_processCrud.GetQueryableByQuery(r => r.RECEIPT_ID == receiptid).FirstOrDefault();
          var result = IsUdfAutoNextProcess(unity, currentReceiptProcess, processList, processModel, IsForward);
          if (result != null)
          {
            if (result.Item1 == "QcConfrimCheck")
            {
              QcConfrimCheck(receiptid, result.Item2, unity);
            }
          }
        }
 
        #endregion
      }
      catch (Exception ex)
      {
        RtnMsg += ex.Message;
      }
      return RtnMsg;
    }

    /// <summary>
    /// 获取自动执行的步骤 (as OutboundCommonMethod.IsUdfAutoNextProcess for shipping): the step after the given one
    /// (SEQ_NO + 10; - 10 when going back) and the CALL_NAME of the check function the owner's receipt flow sets on it
    /// (owner_rp_setting_udf.CHECK_FUNCTION -> customized_function); null when none is set.
    /// </summary>
    private Tuple<string, receipt_process_list> IsUdfAutoNextProcess(IWmsWorkContext unity, receipt_process receiptProcess, List<receipt_process_list> processList, receipt_process_list processModel, bool IsForward = false)
    {
      // The next step is the row whose SEQ_NO is 10 higher, or 10 lower on reversal, so steps must
      // be numbered 10 apart. For example, SEQ_NO 20 leads to 30.
      var stepModel = processList.FirstOrDefault(q => q.SEQ_NO == processModel.SEQ_NO + (IsForward ? -10 : 10));
      if (stepModel == null || receiptProcess == null)
      {
        return null;
      }
      var stepCode = stepModel.EXECUTE_RPSTEP_SC.ToString();
      // The check function is looked up on the owner flow setting of that next step. The function
      // is then read by its id, and its CALL_NAME is returned with the step row.
      var udf = unity.Resolve<CrudRepository<owner_rp_setting_udf>>().GetByQuery(q => q.ORPS_GUID == receiptProcess.ORPS_GUID && q.EXECUTE_STEP_CODE == stepCode).FirstOrDefault();
      if (udf == null || string.IsNullOrEmpty(udf.CHECK_FUNCTION))
      {
        return null;
      }
      var function = unity.Resolve<CrudRepository<customized_function>>().GetByID(udf.CHECK_FUNCTION);
      return string.IsNullOrEmpty(function?.CALL_NAME) ? null : Tuple.Create(function.CALL_NAME, stepModel);
    }

    /// <summary>
    /// 质检确认校验: the receipt's QC orders must all be complete (QC_STATUS_SC Complete) before its next step runs.
    /// </summary>
    private void QcConfrimCheck(string receiptid, receipt_process_list nextStep, IWmsWorkContext unity)
    {
      // Every QC order of the receipt that is not Complete is listed. The thrown message names
      // those QC ids and the description of the step that was about to run.
      var openQcIds = unity.Resolve<CrudRepositoryBase>().GetByQuery<qc>(q => q.RECEIPT_ID == receiptid && q.QC_STATUS_SC != QcStatus.Complete).Select(q => q.QC_ID).ToList();
      if (openQcIds.Count > 0)
      {
        throw new BusinessException(string.Format(C.R("质检单[{0}]未完成,不能执行[{1}]"), string.Join(",", openQcIds), nextStep.EXECUTE_RPSTEP_DESCR));
      }
    }

    /// <summary>
    /// Each current row is matched to its snapshot by receipt id and step code. A row whose status
    /// and both dates are unchanged is skipped, so only changed rows get audit fields. The snapshot
    /// is a copy of the same list, so First finds a match for every row.
    /// </summary>
    private void CheckProcessList(IWmsWorkContext unity, List<receipt_process_list> oldProcess,
      List<receipt_process_list> newProcess)
    {
      foreach (var item in newProcess)
      {
        var oldItem = oldProcess.First(f => f.RECEIPT_ID == item.RECEIPT_ID && f.EXECUTE_RPSTEP_SC == item.EXECUTE_RPSTEP_SC);
        if (oldItem.PROCESS_STATUS == item.PROCESS_STATUS &&
            oldItem.EXECUTE_B_DATE == item.EXECUTE_B_DATE &&
            oldItem.EXECUTE_E_DATE == item.EXECUTE_E_DATE)
        {
          continue;
        }
        CommonMethod.AutoFillModelData(item, unity, true, true);
      }
    }

    /// <summary>
    /// 更新收货单的processList服务
    /// </summary>
    /// <param name="receiptid"></param>
    /// <param name="unity"></param>
    /// <param name="unitOfWorkWrap"></param>
    /// <param name="isCommit"></param>
    /// <returns></returns>
    public void UpdateReceiptProcess(string receiptid, IWmsWorkContext unity = null, UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap = null, bool isCommit = true, List<receipt_detail> nowAddDetails = null)
    {
      string RtnMsg = string.Empty;
      // With no context passed, one is taken from UnityTool.GetUnityContainer().
      if (unity == null)
      {
        unity = UnityTool.GetUnityContainer();
      }

      var _receiptCurd = unity.Resolve<CrudRepository<Model.Models.receipt>>();
      var _receipt_detailCrud = unity.Resolve<CrudRepository<receipt_detail>>();
      var _receipt_processCrud = unity.Resolve<CrudRepository<receipt_process>>();
      var _receipt_processlistCrud = unity.Resolve<CrudRepository<receipt_process_list>>();
      var _owner_rp_setting_udfCrud = unity.Resolve<CrudRepository<owner_rp_setting_udf>>();
      var _receipt_equipment_detailCrud = unity.Resolve<CrudRepository<receipt_equipment_detail>>();
      var _unitofWork = unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();

      // Automatic change detection is switched off on the shared context and is not switched back
      // on here. That is why every changed entity below is passed to Update explicitly.
      _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;//强制手工修改跟踪状态

      try
      {
        var receiptModel = _receiptCurd.GetByID(receiptid);
        if (receiptModel == null)
        {
          // A missing receipt or process header stops the method with a BusinessException. The
          // catch below rethrows it to the caller.
          throw new BusinessException(C.R("InboundCommonMethod_Check1"));
        }

        // The header status comes from the stored lines. Lines added in this operation are rolled
        // up on their own and merged with the stored status. For example, stored Received plus new
        // New gives {Received, New}, which is PartReceived.
        receiptModel.RECEIPT_STATUS_SC = this.GetReceiptStatus(receiptModel.RECEIPT_ID, unity);
        if (nowAddDetails != null && nowAddDetails.Any())
        {
          var tempStatus = GetReceiptStatus(receiptModel.RECEIPT_ID, unity, nowAddDetails);
          receiptModel.RECEIPT_STATUS_SC = GetReceiptStatus(new List<int>() { receiptModel.RECEIPT_STATUS_SC, tempStatus }.Distinct().ToList());
        }

        AutoFillModelData(receiptModel);
        _receiptCurd.Update(receiptModel);

        var receiptProcessModel = _receipt_processCrud.GetByID(receiptid);
        if (receiptProcessModel == null)
        {
          throw new BusinessException(C.R("InboundCommonMethod_Check2"));
        }
        var process_list = _receipt_processlistCrud.GetByQuery(d => d.RECEIPT_ID == receiptid).OrderBy(d => d.SEQ_NO).ToList();
        // Owner flow settings of type "EquipmentStatus" with CUST_STATUS_ID "20" or "30" each name
        // a step whose status comes from equipment rows instead of line statuses.
        var udfProcessListTemp = _owner_rp_setting_udfCrud.GetByQuery(d => d.ORPS_GUID == receiptProcessModel.ORPS_GUID && d.CUST_STATUS_TYPE == "EquipmentStatus" && (d.CUST_STATUS_ID == "20" || d.CUST_STATUS_ID == "30"));
        List<int> udflist = new List<int>();
        if (udfProcessListTemp != null && udfProcessListTemp.Count > 0)
        {
          //all review
          var udfProcess = udfProcessListTemp.FirstOrDefault(f => f.CUST_STATUS_ID == "20");
          if (udfProcess != null)
          {
            // EXECUTE_STEP_CODE is parsed as a decimal and then converted to an integer, so "30"
            // and "30.0" both give 30.
            var ExecuteRpstepcode = Convert.ToInt32(decimal.Parse(udfProcess.EXECUTE_STEP_CODE));
            udflist.Add(ExecuteRpstepcode);
            var process = process_list.FirstOrDefault(s => s.EXECUTE_RPSTEP_SC == ExecuteRpstepcode);
            if (process != null)
            {
              // Counts equipment rows whose EQIPMENT_STATUS is above 10 against all of the
              // receipt's rows. All of them gives Complete, some gives Processing, and none gives
              // New. EQIPMENT_STATUS must be numeric text for int.Parse.
              var receipt_equipment_detailList = _receipt_equipment_detailCrud.GetByQuery(s => s.RECEIPT_ID == receiptid).Where(f => int.Parse(f.EQIPMENT_STATUS) > 10).ToList();
              if (receipt_equipment_detailList != null && receipt_equipment_detailList.Count > 0)
              {
                //都处理完了
                if (receipt_equipment_detailList.Count == _receipt_equipment_detailCrud.GetByQuery(s => s.RECEIPT_ID == receiptid).Count)
                {
                  process.EXECUTE_B_DATE = process.EXECUTE_B_DATE ?? DateTime.Now;
                  process.EXECUTE_E_DATE = DateTime.Now;
                  process.PROCESS_STATUS = ProcessStatus.Complete;
                }
                else
                {
                  process.EXECUTE_B_DATE = process.EXECUTE_B_DATE ?? DateTime.Now;
                  process.PROCESS_STATUS = ProcessStatus.Processing;
                  process.EXECUTE_E_DATE = null;
                }
              }
              else
              {
                process.EXECUTE_B_DATE = null;
                process.EXECUTE_E_DATE = null;
                process.PROCESS_STATUS = ProcessStatus.New;
              }
              AutoFillModelData(process);
              _receipt_processlistCrud.Update(process);
            }
          }
          udfProcess = udfProcessListTemp.FirstOrDefault(f => f.CUST_STATUS_ID == "30");
          if (udfProcess != null)
          {
            var ExecuteRpstepcode = Convert.ToInt32(decimal.Parse(udfProcess.EXECUTE_STEP_CODE));
            udflist.Add(ExecuteRpstepcode);
            var process = process_list.FirstOrDefault(s => s.EXECUTE_RPSTEP_SC == ExecuteRpstepcode);
            if (process != null)
            {
              // Same counting for the "30" setting, with the threshold above 20. For example, 3 of
              // 5 rows past it leave the step Processing.
              var receipt_equipment_detailList = _receipt_equipment_detailCrud.GetByQuery(s => s.RECEIPT_ID == receiptid).Where(f => int.Parse(f.EQIPMENT_STATUS) > 20).ToList();
              if (receipt_equipment_detailList != null && receipt_equipment_detailList.Count > 0)
              {
                //都处理完了
                if (receipt_equipment_detailList.Count == _receipt_equipment_detailCrud.GetByQuery(s => s.RECEIPT_ID == receiptid).Count)
                {
                  process.EXECUTE_B_DATE = process.EXECUTE_B_DATE ?? DateTime.Now;
                  process.EXECUTE_E_DATE = DateTime.Now;
                  process.PROCESS_STATUS = ProcessStatus.Complete;
                }
                else
                {
                  process.EXECUTE_B_DATE = process.EXECUTE_B_DATE ?? DateTime.Now;
                  process.PROCESS_STATUS = ProcessStatus.Processing;
                  process.EXECUTE_E_DATE = null;
                }
              }
              else
              {
                process.EXECUTE_B_DATE = null;
                process.EXECUTE_E_DATE = null;
                process.PROCESS_STATUS = ProcessStatus.New;
              }
              AutoFillModelData(process);
              _receipt_processlistCrud.Update(process);
            }
          }
        }
        //其他情况特殊处理，收货，质检状态由质检单确定
        foreach (var process in process_list.Where(w => !udflist.Contains(w.EXECUTE_RPSTEP_SC)).ToList())
        {
          UpdateReceiptProcessOld(process, receiptModel, process.EXECUTE_RPSTEP_SC, null);
          AutoFillModelData(process);
          _receipt_processlistCrud.Update(process);
        }
        receiptProcessModel.RECEIPT_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(receiptid, receiptProcessModel.RECEIPT_OPERATION_FLOW,
          process_list.ToList(), "IN");
        AutoFillModelData(receiptProcessModel);
        _receipt_processCrud.Update(receiptProcessModel);
        //合并事务需要
        if (isCommit)
        {
          if (unitOfWorkWrap != null)
          {
            unitOfWorkWrap.Commit();
          }
          else
          {
            _unitofWork.Commit(true);
          }
        }
      }
      catch (Exception ex)
      {
        throw ex;
      }
    }

    /// <summary>
    /// The receipt's status check by its id: the receipt is loaded into CacheReceiptInfo and checked by ReceiptStatusValidateNew.
    /// </summary>
    public string ReceiptStatusValidate(string receiptId, IWmsWorkContext unity, bool isCheckPreQc = true, bool isPalletized = true)
    {
      // The receipt's cached info is loaded by id into a resolved CacheReceiptInfo before the
      // checks run.
      var receiptInfo = unity.Resolve<CacheReceiptInfo>();
      receiptInfo.Set(receiptId);
      return ReceiptStatusValidateNew(receiptInfo, isCheckPreQc, isPalletized);
    }

    /// <summary>
    /// 判断质检是否通过
    /// </summary>
    /// <param name="receiptInfo"></param>
    /// <returns></returns>
    public string ReceiptStatusValidateNew(CacheReceiptInfo receiptInfo, bool isCheckPreQc = true, bool isPalletized = true)
    {
      string result = string.Empty;

      receipt_process processModel = receiptInfo.Process;
      List<receipt_process_list> receiptProcessListModel = receiptInfo.ProcessList;
      //检查是否进行物流签收
      if (processModel.IS_RECEIPT_ARRIVAL == "Y")
      {
        var processList = receiptProcessListModel.Where(d => d.EXECUTE_RPSTEP_SC.Equals(ReceiptStep.Arrival)).FirstOrDefault();
        if (processList != null && processList.PROCESS_STATUS != ProcessStatus.Complete)
        {
          result = C.R("InboundCommonMethod_Check3");
          return result;
        }
      }
      //检查是否进行上架
      if (processModel.IS_RECEIPT_PALLETIZED == "Y")
      {
        if (isPalletized)
        {
          var processList = receiptProcessListModel.Where(d => d.EXECUTE_RPSTEP_SC.Equals(ReceiptStep.Palletized)).FirstOrDefault();
          if (processList != null && processList.PROCESS_STATUS != ProcessStatus.Complete)
          {
            result = C.R("InboundCommonMethod_Check4");
            return result;
          }
        }
      }
      //检查是否进行来料检
      if (processModel.IS_RECEIPT_PREQC == "Y")
      {
        if (isCheckPreQc)
        {
          var processList = receiptProcessListModel.Where(d => d.EXECUTE_RPSTEP_SC.Equals(ReceiptStep.PreQc)).FirstOrDefault();
          if (processList != null && processList.PROCESS_STATUS != ProcessStatus.Complete)
          {
            result = C.R("InboundCommonMethod_Check5");
          }
        }
      }
      return result;
    }

    /// <summary>
    /// 按优先级过滤质检规则
    /// </summary>
    /// <param name="qcRuleList"></param>
    /// <returns></returns>
    public qc_rule_detail QcRuleDetailFilter(IWmsWorkContext unity, List<qc_rule_detail> qcRuleList, ReceiptEditDTO orderDto, ReceiptDetailEditDTO detailDto)
    {
      var qcRuleReceiptFilterCrud = unity.Resolve<CrudRepository<qc_rule_receipt_filter>>();
      var qcRuleDetailFilterCrud = unity.Resolve<CrudRepository<qc_rule_detail_filter>>();

      // Filters for every rule and line id are loaded in two queries. They are then matched per
      // rule by rule id and line id together.
      var ruleids = qcRuleList.Select(s => s.QC_RULE_ID).Distinct().ToList();
      var lineids = qcRuleList.Select(s => s.LINE_ID).Distinct().ToList();

      var qcRuleReceiptFilterList = qcRuleReceiptFilterCrud.GetByQuery(q => ruleids.Contains(q.QC_RULE_ID) && lineids.Contains(q.LINE_ID)).ToList();
      var qcRuleDetailFilterList = qcRuleDetailFilterCrud.GetByQuery(q => ruleids.Contains(q.QC_RULE_ID) && lineids.Contains(q.LINE_ID)).ToList();

      // Rules are tried in EXECUTE_SEQ_NO order, and the first whose header and detail filters all
      // pass is returned.
      foreach (var qcruleModel in qcRuleList.OrderBy(o => o.EXECUTE_SEQ_NO).ToList())
      {
        var receiptfilter = qcRuleReceiptFilterList.Where(q => q.QC_RULE_ID == qcruleModel.QC_RULE_ID && q.LINE_ID == qcruleModel.LINE_ID).ToList();
        if (receiptfilter == null || receiptfilter.Count == 0)
        {
          receiptfilter = new List<qc_rule_receipt_filter>();
        }

        #region 订单头

        // Header filters walk the DTO properties. Fields named with QTY or GUID are skipped, as
        // are null, empty or "N/A" values and a zero LINE_ID, so any filter on such a field is
        // never applied. A filter on a field the DTO lacks is ignored.
        if (receiptfilter.Count > 0 && orderDto != null)
        {
          bool pass = true;
          var orderDtoProperties = typeof(ReceiptEditDTO).GetProperties();
          foreach (var itempro in orderDtoProperties)
          {
            if (!pass)
            {
              break;
            }
            if (itempro.Name.Contains("QTY") || itempro.Name.Contains("GUID"))
            {
              continue;//明显不会这么做的直接pass审核
            }
            var objValue = itempro.GetValue(orderDto, null);
            if (objValue == null)
            {
              continue;
            }
            if ((objValue.GetType() == typeof(decimal) || objValue.GetType() == typeof(decimal?)) && decimal.Parse(objValue.ToString()) == 0m && itempro.Name.Contains("LINE_ID"))
            {
              continue;
            }
            if (objValue.ToString().Equals("N/A")) { continue; }
            if (objValue != null && !string.IsNullOrEmpty(objValue.ToString()))
            {
              foreach (var item in receiptfilter.Where(w => w.FILTER_FIELD == itempro.Name).ToList())
              {
                // "==" needs an exact text match and "⊂" needs the value to contain the filter
                // text. "IN" needs the value in the comma list, so "B" passes "A,B". Any other
                // operator passes.
                switch (item.OPERATOR)
                {
                  case "==":
                    if (item.FILTER_VALUE != objValue.ToString())
                    {
                      pass = false;
                    }
                    break;
                  case "⊂":
                    if (!objValue.ToString().Contains(item.FILTER_VALUE))
                    {
                      pass = false;
                    }
                    break;
                  case "IN":
                    var valueList = item.FILTER_VALUE.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    if (!valueList.Contains(objValue.ToString()))
                    {
                      pass = false;
                    }
                    break;
                }
                if (!pass)
                {
                  break;
                }
              }
            }
          }
          if (!pass)
          {
            continue;
          }
        }

        #endregion

        var qcDetailFilter = qcRuleDetailFilterList.Where(q => q.QC_RULE_ID == qcruleModel.QC_RULE_ID && q.LINE_ID == qcruleModel.LINE_ID).ToList();
        if (qcDetailFilter == null || qcDetailFilter.Count == 0)
        {
          qcDetailFilter = new List<qc_rule_detail_filter>();
        }

        #region 订单明细
        // Detail filters walk the filters instead of the properties. A field missing from
        // ReceiptDetailEditDTO throws a BusinessException, and the same skip rules and operators
        // apply.
        if (qcDetailFilter.Count > 0 && detailDto != null)
        {
          bool pass = true;
          var detailDtoProperties = typeof(ReceiptDetailEditDTO).GetProperties();
          foreach (var filteritem in qcDetailFilter)
          {
            if (!pass)
            {
              break;
            }
            if (filteritem.FILTER_FIELD.Contains("QTY") || filteritem.FILTER_FIELD.Contains("GUID"))
            {
              continue;//明显不会这么做的直接pass审核
            }
            var proty = detailDtoProperties.FirstOrDefault(p => p.Name == filteritem.FILTER_FIELD);
            if (proty == null)
            {
              throw new BusinessException(C.R("质检明细过滤字段" + filteritem.FILTER_FIELD + "不存在,请检查!"));
            }
            var objValue = proty.GetValue(detailDto, null);
            if (objValue == null ||
              ((objValue.GetType() == typeof(decimal) || objValue.GetType() == typeof(decimal?)) && decimal.Parse(objValue.ToString()) == 0m && proty.Name.Contains("LINE_ID")))
            {
              continue;
            }
            if (objValue.ToString().Equals("N/A")) { continue; }
            var value = objValue == null ? string.Empty : objValue.ToString();
            switch (filteritem.OPERATOR)
            {
              case "==":
                if (filteritem.FILTER_VALUE != value)
                {
                  pass = false;
                }
                break;
              case "⊂":
                if (!value.Contains(filteritem.FILTER_VALUE))
                {
                  pass = false;
                }
                break;
              case "IN":
                var valueList = filteritem.FILTER_VALUE.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                if (!valueList.Contains(value))
                {
                  pass = false;
                }
                break;
            }
          }
          if (!pass)
          {
            continue;
          }
        }
        #endregion

        return qcruleModel;
      }

      // No rule passing gives null.
      return null;
    }

    /// <summary>
    /// 更新OMS状态
    /// </summary>
    /// <param name="unity"></param>
    /// <param name="receiptmodel"></param>
    public void SyncUpdateOMSStatus(IWmsWorkContext unity, Model.Models.receipt receiptmodel
      , List<receipt_detail> detaillist, List<receipt_detail_history> wmsHistoryList, bool IsForward, int operationstatus = 0, List<receipt_detail_history> wmsNewHistoryList = null,
      MessageTool messageTool = null)
    {
      try
      {
        // The owner's API-sync flag decides whether stock totals are attached per line. It is also
        // sent as its own slot in the message.
        var IsApiSyncTransData = CommonMethod.IsApiSyncTransData(unity, receiptmodel.OWNER_ID);

        // History rows and lines not passed in are loaded by receipt id.
        if (wmsHistoryList == null)
        {
          var crud = unity.Resolve<CrudRepository<receipt_detail_history>>();
          wmsHistoryList = crud.GetByQuery(q => q.RECEIPT_ID == receiptmodel.RECEIPT_ID);
        }

        if (detaillist == null)
        {
          var crud2 = unity.Resolve<CrudRepository<receipt_detail>>();
          detaillist = crud2.GetByQuery(q => q.RECEIPT_ID == receiptmodel.RECEIPT_ID);
        }
        Dictionary<string, InvQty> skuInvQty = new Dictionary<string, InvQty>();
        // New history rows not already present by GUID are appended and summed per SKU. Rows with
        // SKU_PROPERTY "OK" count as available and the rest as unavailable. For example, SKU A
        // rows of 5 "OK" and 3 other give INV 8, AVAILABLE 5, UNAVAILABLE 3.
        if (wmsNewHistoryList != null)
        {
          foreach (var newH in wmsNewHistoryList)
          {
            if (wmsHistoryList.Any(n => n.GUID == newH.GUID))
            {
              continue;
            }
            wmsHistoryList.Add(newH);
            if (!skuInvQty.ContainsKey(newH.SKU_ID))
            {
              skuInvQty.Add(newH.SKU_ID, new InvQty() { INV_QTY = 0, AVAILABLE_QTY = 0, UNAVAILABLE_QTY = 0 });
            }
            var sku = skuInvQty[newH.SKU_ID];
            var receivedQty = newH.RECEIVED_QTY ?? 0;
            sku.INV_QTY += receivedQty;
            if (newH.SKU_PROPERTY == "OK")
            {
              sku.AVAILABLE_QTY += receivedQty;
            }
            else
            {
              sku.UNAVAILABLE_QTY += receivedQty;
            }
          }
        }
        // The local variable hides the ProcessStatus enum name, so the enum is written in full
        // from here on. Reversal sends New and forward sends Complete.
        var ProcessStatus = IsForward ? SCM.WMS7.DTO.Enum.ProcessStatus.New : SCM.WMS7.DTO.Enum.ProcessStatus.Complete;//反向时状态为新建--> 订单OMS状态为已发送
        var datalist = new List<UpdateReceiptDetailStatusArgs>();
        foreach (var d in detaillist)
        {
          var data = new UpdateReceiptDetailStatusArgs();
          data.LineId = d.INBOUND_LINE_ID ?? 0;
          data.ReceiveQty = d.RECEIVED_QTY ?? 0;
          data.StatusId = d.RECEIPT_STATUS_SC;
          data.ProcessStatus = ProcessStatus;
          data.OwnerId = d.OWNER_ID;
          data.SkuId = d.SKU_ID;

          // Without API sync, each line gets the owner and SKU stock totals plus the increments
          // from new history rows. The increments are added only when a stock row came back.
          if (!IsApiSyncTransData)
          {
            var invqty = CommonMethod.GetInvSumByOwnerSku(unity, d.OWNER_ID, d.SKU_ID);
            if (invqty != null)
            {
              data.InvQty = invqty.INV_QTY;
              data.AvailableQty = invqty.AVAILABLE_QTY;
              data.UnAvailableQty = invqty.UNAVAILABLE_QTY;
              if (skuInvQty.ContainsKey(d.SKU_ID))
              {
                data.InvQty += skuInvQty[d.SKU_ID].INV_QTY;
                data.AvailableQty += skuInvQty[d.SKU_ID].AVAILABLE_QTY;
                data.UnAvailableQty += skuInvQty[d.SKU_ID].UNAVAILABLE_QTY;
              }
            }
          }

          datalist.Add(data);
        }

        var detailHistoryList = new List<OMSReceiptDetailHistoryDTO>();
        // History lines go out only for Received or PartReceived receipts. Each is matched to its
        // line by receipt and line id. An unmatched row gets line id 0, order quantity 0 and
        // status New, and a missing receipt date is sent as 1900-01-01.
        if (receiptmodel.RECEIPT_STATUS_SC == ReceiptStatus.Received || receiptmodel.RECEIPT_STATUS_SC == ReceiptStatus.PartReceived)//收货有发送历史数据
        {
          foreach (var detailHistory in wmsHistoryList)
          {
            var data = new OMSReceiptDetailHistoryDTO();
            data.ReceiptId = receiptmodel.INBOUND_ID;

            var model = detaillist.FirstOrDefault(q => q.RECEIPT_ID == detailHistory.RECEIPT_ID && q.LINE_ID == detailHistory.RECEIPT_LINE_ID);
            if (model != null)
            {
              data.LineId = model.INBOUND_LINE_ID ?? 0;
              data.OrderQty = model.ORIGINAL_QTY ?? 0;
            }
            data.ReceivedQty = detailHistory.RECEIVED_QTY ?? 0;
            data.Guid = detailHistory.GUID;
            data.TransId = detailHistory.TRANS_ID;
            data.WmsId = detailHistory.RECEIPT_ID;
            data.WmsLineId = detailHistory.RECEIPT_LINE_ID;
            data.Status = (model?.RECEIPT_STATUS_SC) ?? ReceiptStatus.New;
            data.OwnerId = detailHistory.OWNER_ID;
            data.SkuOwnerId = detailHistory.SKU_OWNER_ID;
            data.SkuId = detailHistory.SKU_ID;
            data.SkuName = detailHistory.SKU_NAME;
            data.EaUomId = detailHistory.EA_UOM_ID;
            data.UomId = detailHistory.UOM_ID;
            data.PackId = detailHistory.PACK_ID;
            data.PackQty = detailHistory.PACK_QTY ?? 0;
            data.UnitPrice = detailHistory.UNIT_PRICE ?? 0;
            data.ReceiptDate = detailHistory.RECEIPT_DATE ?? new DateTime(1900, 1, 1);
            data.Volume = detailHistory.VOLUME ?? 0;
            data.GrossWgt = detailHistory.GROSS_WGT ?? 0;
            data.NetWgt = detailHistory.NET_WGT ?? 0;
            data.TotalVolume = detailHistory.TOTAL_VOLUME ?? 0;
            data.TotalGrossWgt = detailHistory.TOTAL_GROSS_WGT ?? 0;
            data.TotalNetWgt = detailHistory.TOTAL_NET_WGT ?? 0;
            data.LotAttr01 = detailHistory.LOT_ATTR01;
            data.LotAttr02 = detailHistory.LOT_ATTR02;
            data.LotAttr03 = detailHistory.LOT_ATTR03;
            data.LotAttr04 = detailHistory.LOT_ATTR04;
            data.LotAttr05 = detailHistory.LOT_ATTR05;
            data.LotAttr06 = detailHistory.LOT_ATTR06;
            data.LotAttr07 = detailHistory.LOT_ATTR07;
            data.LotAttr08 = detailHistory.LOT_ATTR08;
            data.LotAttr09 = detailHistory.LOT_ATTR09;
            data.LotAttr10 = detailHistory.LOT_ATTR10;
            data.LotAttr11 = detailHistory.LOT_ATTR11;
            data.LotAttr12 = detailHistory.LOT_ATTR12;
            data.LotAttr13 = detailHistory.LOT_ATTR13;
            data.LotAttr14 = detailHistory.LOT_ATTR14;
            data.LotAttr15 = detailHistory.LOT_ATTR15;
            data.LotAttr16 = detailHistory.LOT_ATTR16;
            data.LotAttr17 = detailHistory.LOT_ATTR17;
            data.LotAttr18 = detailHistory.LOT_ATTR18;
            data.LotAttr19 = detailHistory.LOT_ATTR19;
            data.LotAttr20 = detailHistory.LOT_ATTR20;
            data.LotAttr21 = detailHistory.LOT_ATTR21;
            data.LotAttr22 = detailHistory.LOT_ATTR22;
            data.LotAttr23 = detailHistory.LOT_ATTR23;
            data.LotAttr24 = detailHistory.LOT_ATTR24;
            data.LotAttr25 = detailHistory.LOT_ATTR25;
            data.LotAttr26 = detailHistory.LOT_ATTR26;
            data.LotAttr27 = detailHistory.LOT_ATTR27;
            data.LotAttr28 = detailHistory.LOT_ATTR28;
            data.LotAttr29 = detailHistory.LOT_ATTR29;
            data.LotAttr30 = detailHistory.LOT_ATTR30;
            data.FactoryCode = detailHistory.FACTORY_CODE;
            data.StorageLocation = detailHistory.STORAGE_LOCATION;
            data.SkuProperty = detailHistory.SKU_PROPERTY;

            data.ExternalLot = detailHistory.EXTERNAL_LOT;
            data.ProduceDate = detailHistory.PRODUCE_DATE;
            data.ExpireDate = detailHistory.EXPIRE_DATE;
            data.VendorId = detailHistory.VENDOR_ID;


            data.Loc = detailHistory.LOC;
            data.LpnId = detailHistory.LPN_ID;
            data.CaseId = detailHistory.CASE_ID;
            data.Lot = detailHistory.LOT;
            data.KeyLot = detailHistory.KEY_LOT;
            detailHistoryList.Add(data);
          }
        }
        var receiptStatus = receiptmodel.RECEIPT_STATUS_SC;
        // A partial receipt sends Processing. A receiving call on a header still New sends process
        // New with status Received.
        if (receiptmodel.RECEIPT_STATUS_SC == ReceiptStatus.PartReceived)
        {
          ProcessStatus = SCM.WMS7.DTO.Enum.ProcessStatus.Processing;
          receiptStatus = SCM.WMS7.DTO.Enum.ReceiptStatus.PartReceived;
        }
        if (operationstatus == ReceiptStep.Receiving && receiptmodel.RECEIPT_STATUS_SC == ReceiptStatus.New)
        {
          ProcessStatus = SCM.WMS7.DTO.Enum.ProcessStatus.New;
          receiptStatus = ReceiptStatus.Received;
        }
        var operUser = UserContext.GetLoginUser().UserID;//更新操作人
        // Slots are fixed by position: "RECEIPT", process status, inbound id, receipt status,
        // "WI", user, line JSON, history JSON, API flag, receipt id. An empty string holds the
        // history slot when there is no history.
        var sendList = new List<string>();
        sendList.Add("RECEIPT");
        sendList.Add(ProcessStatus.ToString());
        sendList.Add(receiptmodel.INBOUND_ID);
        sendList.Add(receiptStatus.ToString());//SC
        sendList.Add("WI");
        sendList.Add(operUser);
        sendList.Add(JsonConvert.JsonSerializer(datalist));
        if (detailHistoryList.Count > 0)
        {
          sendList.Add(JsonConvert.JsonSerializer(detailHistoryList));
        }
        else
        {
          sendList.Add("");
        }
        sendList.Add(IsApiSyncTransData.ToString());
        sendList.Add(receiptmodel.RECEIPT_ID);//服务器-代销4.2-WMS-收货-更新OMS状态新增REF_DOC字段送wms单号

        #region 发送OMS状态及udf
        var loginUser = UserContext.GetLoginUser();
        var userssid = UserContext.GetUserSessionID();
        // The routing group comes from OutboundFunction.GetShippingOrderOMSStatusGroup for the
        // inbound id. With a MessageTool the message goes through its UDF post log; otherwise it
        // is saved straight to the event log.
        var whGid = unity.Resolve<Outbound.OutboundFunction>().GetShippingOrderOMSStatusGroup(unity, receiptmodel.INBOUND_ID);
        if (messageTool != null)
        {
          messageTool.SaveUdfPostEventLog(C.R("OMS订单状态更新"), sendList, receiptmodel.INBOUND_ID, whGid, "OMS");
        }
        else
        {
          MessageTool.SaveEventLog("OMS", C.R("OMS订单状态更新"), JsonConvert.JsonSerializer(sendList), loginUser, userssid, null, null, whGid, receiptmodel.INBOUND_ID, CommonMethod.GetWh(unity), false, false);
        }

        var crudBase = unity.Resolve<CrudRepositoryBase>();
        var receiptId = receiptmodel.RECEIPT_ID;
        // When the receipt has a UDF row, its fields are pushed through SCMOMSClient as well.
        var udfModel = crudBase.GetByID<receipt_udf>(receiptId);
        if (udfModel != null)
        {
          OmsReceiptUdfDTO udfDto = GenerateOmsReceiptUdfData(receiptmodel.INBOUND_ID, udfModel);
          SCMOMSClient.GetInstance().UpdateReceiptUdf(udfDto);
        }
        #endregion
      }
      catch (Exception ex)
      {
        // Any failure is logged and swallowed, so callers, including the background tasks, never
        // see it.
        LogEx.LogError(C.R("Inbound_000001"));
        LogEx.LogError(ex);
      }
    }

    private OmsReceiptUdfDTO GenerateOmsReceiptUdfData(string omsid, receipt_udf data)
    {
      // Copies R_UDF1 to R_UDF20 and R_REMARK one to one into the message, with the OMS inbound id
      // as ReceiptId.
      OmsReceiptUdfDTO udfDto = new OmsReceiptUdfDTO
      {
        ReceiptId = omsid,
        ORUdf1 = data.R_UDF1,
        ORUdf2 = data.R_UDF2,
        ORUdf3 = data.R_UDF3,
        ORUdf4 = data.R_UDF4,
        ORUdf5 = data.R_UDF5,
        ORUdf6 = data.R_UDF6,
        ORUdf7 = data.R_UDF7,
        ORUdf8 = data.R_UDF8,
        ORUdf9 = data.R_UDF9,
        ORUdf10 = data.R_UDF10,
        ORUdf11 = data.R_UDF11,
        ORUdf12 = data.R_UDF12,
        ORUdf13 = data.R_UDF13,
        ORUdf14 = data.R_UDF14,
        ORUdf15 = data.R_UDF15,
        ORUdf16 = data.R_UDF16,
        ORUdf17 = data.R_UDF17,
        ORUdf18 = data.R_UDF18,
        ORUdf19 = data.R_UDF19,
        ORUdf20 = data.R_UDF20,
        Remark = data.R_REMARK
      };
      return udfDto;
    }

    public void AutoCloseReceipt(Model.Models.receipt receiptModel, string whGid, bool isForward)
    {
      // Sends the receiving message with no wrapper and no context, so it goes out at once using
      // this instance's context.
      SendReceivingMessage(receiptModel, whGid, isForward, null, null);
    }

    /// <summary>
    /// 发送收货消息: records the receipt's status event (id, status, warehouse, whether it is a
    /// cancel). With a unit of work the event goes into the warehouse event_log and is saved with
    /// the caller's commit; without one it is sent at once.
    /// </summary>
    public void SendReceivingMessage(Model.Models.receipt order, string whGid = null, bool isForward = false, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap = null, IWmsWorkContext unity = null)
    {
      if (order == null)
      {
        return;
      }
      // A null receipt sends nothing. With no context passed, the one from construction is used.
      unity = unity ?? _unity;
      // The payload holds four fields, for example
      // {"RECEIPT_ID":"R1","RECEIPT_STATUS_SC":…,"WH_GID":null,"IsForward":false}.
      var data = JsonConvert.JsonSerializer(new { order.RECEIPT_ID, order.RECEIPT_STATUS_SC, WH_GID = whGid, IsForward = isForward }, false);
      // The wrapper is only tested for null and never passed on. Its presence routes the event
      // into the warehouse log through this context instead of sending it with the session id.
      if (unitOfWorkWrap != null)
      {
        MessageTool.SaveEventLogToWms("WMS", C.R("WMS收货状态更新"), data, UserContext.GetLoginUser(), unity, null, null, null, order.RECEIPT_ID);
        return;
      }
      MessageTool.SaveEventLog("WMS", C.R("WMS收货状态更新"), data, UserContext.GetLoginUser(), UserContext.GetUserSessionID(), null, null, null, order.RECEIPT_ID);
    }

    /// <summary>
    /// 质检明细状态: 已检加免检数量达到预期数量, 且该明细的质检记录都已完成时为完成, 否则为质检中
    /// </summary>
    public int GetQcDetailStatus(string qcId, decimal lineId, IWmsWorkContext unity, qc_detail detail = null)
    {
      var crud = unity.Resolve<CrudRepositoryBase>();
      // The QC line is loaded by QC id and line id only when not passed.
      detail = detail ?? crud.Get<qc_detail>(d => d.QC_ID == qcId && d.LINE_ID == lineId);
      var histories = crud.GetByQuery<qc_detail_history>(h => h.QC_ID == qcId && h.QC_LINE_ID == lineId);
      // Any history row of the line not Complete keeps it Processing, whatever the quantities.
      if (histories.Any(h => h.STATUS_SC != QcStatus.Complete))
      {
        return QcStatus.Processing;
      }
      // Checked plus skipped quantity must reach the expected quantity. For example, 7 checked
      // plus 3 skipped of 10 expected gives Complete, while 9 of 10 gives Processing.
      return detail.QCD_QTY + detail.QCD_SKIP_QTY >= detail.EXPECTED_QTY ? QcStatus.Complete : QcStatus.Processing;
    }

    /// <summary>
    /// 质检单状态: 明细状态一致时取该状态, 没有明细时为新建, 否则为质检中
    /// </summary>
    public int GetQcStatus(string qcid, IWmsWorkContext unity)
    {
      // One distinct line status is taken as is, no lines give New, and any mix gives Processing.
      var statusList = unity.Resolve<CrudRepositoryBase>().GetByQuery<qc_detail>(q => q.QC_ID == qcid).Select(s => s.QC_STATUS_SC).Distinct().ToList();
      if (statusList.Count == 1) return statusList[0];
      if (statusList.Count == 0) return QcStatus.New;
      return QcStatus.Processing;
    }

    /// <summary>
    /// 按SKU汇总的库存数量
    /// </summary>
    public class InvQty
    {
      /// <summary>
      /// Per-SKU increments from new history rows, built in SyncUpdateOMSStatus and added to the
      /// stock totals sent per line.
      /// </summary>
      public decimal INV_QTY { get; set; }

      public decimal AVAILABLE_QTY { get; set; }

      public decimal UNAVAILABLE_QTY { get; set; }
    }

    /// <summary>
    /// The owner receipt setting whose filters the receipt satisfies (the one with the lowest EXECUTE_SEQ_NO,
    /// then the last in list order); with none, the setting with the lowest EXECUTE_SEQ_NO.
    /// </summary>
    public owner_rp_setting ReturnSettngFilter<T>(IWmsWorkContext unity, T model, List<owner_rp_setting> rpsettinglist) where T : class
    {
      // No candidate settings give null.
      if (rpsettinglist == null || rpsettinglist.Count == 0)
      {
        return null;
      }
      var guids = rpsettinglist.Select(s => s.ORPS_GUID).ToList();
      // Filters of all candidate settings are loaded in one query and then grouped per setting in
      // memory.
      var allfilterlist = unity.Resolve<CrudRepository<owner_rp_setting_filter>>().GetByQuery(f => guids.Contains(f.ORPS_GUID));
      var templist = new List<TempSettingFilter<owner_rp_setting>>();
      for (int i = 0; i < rpsettinglist.Count; i++)
      {
        var item = rpsettinglist[i];
        var tempFilter = allfilterlist.Where(w => w.ORPS_GUID == item.ORPS_GUID).ToList();
        // A setting with no filters never counts as a match, but it can still win the fallback
        // below.
        if (tempFilter.Any())
        {
          // The setting's filter rows are turned into a dynamic search query. That query runs
          // against a one-element list holding the model, so a non-empty result means the model
          // satisfies the filters.
          var queryTemp = tempFilter.ToRuleSetValue().SelectMany(n => n.AdjustSpecailOp()).ToSearchQuery();
          if (Quantum.FrameWorkCore.EFEx.DynamicSearch.QueryableExtensions.Where(new List<T> { model }.AsQueryable(), queryTemp, "").Any())
          {
            // A missing EXECUTE_SEQ_NO counts as 1 among matches, and MaxInt keeps the setting's
            // list position.
            templist.Add(new TempSettingFilter<owner_rp_setting> { ExecSeqNO = item.EXECUTE_SEQ_NO ?? 1, SettingModel = item, MaxInt = i });
          }
        }
      }
      if (templist.Count > 0)
      {
        // The lowest sequence number wins, and ties go to the later setting in the list. For
        // example, matches at positions 0 and 2 both with sequence 1 return position 2.
        return templist.OrderBy(t => t.ExecSeqNO).ThenByDescending(o => o.MaxInt).First().SettingModel;
      }
      // With no match, the lowest EXECUTE_SEQ_NO wins. LINQ sorts null first for nullable keys, so
      // a setting with no sequence number comes first here.
      return rpsettinglist.OrderBy(o => o.EXECUTE_SEQ_NO).FirstOrDefault();
    }

    #region 新td执行调度
    /// <summary>
    /// Delegate shape for a call that takes comma-separated receipt ids, the step code, the reverse
    /// flag, the login user, session id and warehouse, and returns message text.
    /// </summary>
    public delegate string SaveDelegate(string receiptids, int ExecStep, bool IsForward,
      Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO loginUser, string userssid, SCM.RoleManage.DTO.WHConfigQueryDTO wh);
    #endregion
  }
}
