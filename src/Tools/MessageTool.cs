/*
 * Records warehouse events and user messages and delivers them through the message centre client.
 * An instance is bound to one warehouse: its group id comes from the warehouse's WH_GID. The pre
 * and post event codes registered on it decide whether the standard begin and post event calls do
 * anything, and each code is checked against its MQ event switch. Events are either pushed at once
 * (SaveEventLog, SaveEventLogs, SaveBeginEventLog), with a failed push written to the warehouse's
 * event_log table, or written first to event_log (SaveEventLogToWms) and pushed later by
 * SendEventLog, which deletes the rows it sent. All paths build their rows alike: a new GUID, the
 * group or else the current transaction id, and the user's TT id and user id when these are not
 * given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using Microsoft.Extensions.DependencyInjection;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework.Emails;
using Quantum.Framework.QuantumContexts;
using SCM.Message.DTO.MsgDTO;
using SCM.RoleManage.DTO.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.Tools
{
    public partial class MessageTool
    {
        /// <summary>
        /// Work context used to read the MQ event switches, to resolve the event_log repository and
        /// unit of work, and to write deferred post events; it stays null when only the protected
        /// constructor runs.
        /// </summary>
        private readonly IWmsWorkContext unity;
        /// <summary>
        /// Group written on every event built by this instance. It starts as the warehouse's
        /// WH_GID, and the public GenerateEventLog replaces it whenever that call gets a non-empty
        /// group, so the instance's later events use the new value.
        /// </summary>
        private string groupId;
        /// <summary>
        /// Warehouse handed to SaveEventLog by SaveUdfPostEventLog, so that a failed immediate push
        /// can be stored for this warehouse.
        /// </summary>
        private readonly WHConfigQueryDTO wh;

        /// <summary>
        /// Registered pre event, or null when none is registered or its switch was off; it gates
        /// SendPreStandardBeginEventLog.
        /// </summary>
        private StandardPreEventCode? standardPreEventCode;

        /// <summary>
        /// Registered post event, or null when none is registered or its switch was off; it gates
        /// SaveStandardPostEventLog and SavePostEventLog.
        /// </summary>
        private StandardPostEventCode? standardPostEventCode;

        /// <summary>
        /// wh must not be null, because its WH_GID is read for the chained constructor before this
        /// body runs.
        /// </summary>
        public MessageTool(IWmsWorkContext unity, WHConfigQueryDTO wh):this(wh.WH_GID)
        {
            this.unity = unity;
            this.wh = wh;
        }

        /// <summary>
        /// Sets only the group; unity and wh stay null, so members that read switches or
        /// repositories need the public constructor.
        /// </summary>
        protected MessageTool(string groupId)
        {
            this.groupId = groupId;
        }

        /// <summary>
        /// True only when a switch row exists and its IS_ACTIVE is exactly "Y"; "y", an empty value
        /// or a missing row all count as off.
        /// </summary>
        private bool IsEnabledMQEvent(string mqEventCode) =>
            GetMQEventSwitch(mqEventCode)?.IS_ACTIVE == "Y";

        /// <summary>
        /// Turns true once EnableSequence has run, since that is the only place LineId gets a
        /// value.
        /// </summary>
        public bool IsEnableSequence => LineId.HasValue;

        /// <summary>
        /// Starts the sequence at 0; a second call keeps the current LineId rather than resetting
        /// it.
        /// </summary>
        public void EnableSequence()
        {
            if (LineId.HasValue)
            {
                return;
            }

            this.LineId = 0;
        }

        /// <summary>
        /// Sequence position; null means sequencing is off.
        /// </summary>
        private decimal? LineId { get; set; }

        /// <summary>
        /// A different code first drops the old registration, and the new code is kept only if its
        /// switch is on. If the same code is registered again, nothing is cleared, so it stays
        /// registered even when its switch now reads off.
        /// </summary>
        public void RegisterStandardPreEventCode(StandardPreEventCode code)
        {
            if (this.standardPreEventCode.HasValue && code != this.standardPreEventCode)
            {
                this.standardPreEventCode = null;
            }

            if (!IsEnabledMQEvent(code.ToString()))
            {
                return;
            }

            this.standardPreEventCode = code;
        }

        /// <summary>
        /// Unlike the pre event, any earlier post registration is cleared first, so a code whose
        /// switch is off leaves no post event registered.
        /// </summary>
        public void RegisterStandardPostEventCode(StandardPostEventCode code)
        {
            this.standardPostEventCode = null;
            if (!IsEnabledMQEvent(code.ToString()))
            {
                return;
            }

            this.standardPostEventCode = code;
        }

        /// <summary>
        /// 推送消息(一般用保留的）
        /// </summary>
        /// <param name="eventCode">事件编码</param>
        /// <param name="data">事件消息内容</param>
        /// <param name="id">业务单据id</param>
        public void SendEventMessage(string eventCode, object data, string id = null)
        {
            var loginUser = Utility.GetLoginUser();
            var userssid = Utility.GetUserSessionID();
            // Null data becomes an empty string. Both flags are false, so the event goes through
            // SaveEventLogs: a failed push is logged and stored, not thrown. The registered event
            // codes are not consulted here.
            SaveEventLog("WMS", eventCode, data == null ? string.Empty : data.JsonSerializer(),
                loginUser, userssid, null, null, this.groupId, id, null, false, false);
        }

        /// <summary>
        /// 发送事件起始日志
        /// </summary>
        /// <param name="data">事件消息内容</param>
        /// <param name="timeOutSecond">超时时间 指的是WMS访问SCM的超时时间</param>
        public void SendPreStandardBeginEventLog(object data, string id = null, int timeOutSecond = 30)
        {
            // Does nothing unless a pre event code is registered, which also keeps the Value read
            // below from failing.
            if (!IsRegisterPreStandardEventLog)
            {
                return;
            }

            // The event code sent is the localised text (C.R) of the enum's description.
            // isPreCheck is true, so a failed begin call is thrown to the caller and is not stored
            // locally.
            SendBeginEventLog(C.R(standardPreEventCode.Value.GetDescription()), data, id, timeOutSecond, true);
        }

        /// <summary>
        /// 发送事件起始日志
        /// </summary>
        /// <param name="eventCode">事件编码</param>
        /// <param name="data">事件消息内容</param>
        /// <param name="timeOutSecond">超时时间 指的是WMS访问SCM的超时时间</param>
        public void SendBeginEventLog(string eventCode, object data, string id = null, int timeOutSecond = 30,
            bool isPreCheck = false)
        {
            // The timeout is set on the client instance returned by GetInstance, not passed with
            // the call. A value of 0 or less leaves whatever value that instance already has.
            if (timeOutSecond > 0)
            {
                SCMMessageClinet.GetInstance().TimeOutSecond = timeOutSecond;
            }

            var loginUser = Utility.GetLoginUser();
            var userssid = Utility.GetUserSessionID();
            // whModel is passed as null here, and isPreCheck decides whether a failed begin call
            // is thrown or stored in event_log.
            SaveBeginEventLog("WMS", eventCode, data == null ? string.Empty : data.JsonSerializer(),
                loginUser, userssid, null, null, this.groupId, id, null, isPreCheck);
        }

        /// <summary>
        /// 是否注册前置事件日志
        /// </summary>
        public bool IsRegisterPreStandardEventLog => standardPreEventCode.HasValue;

        /// <summary>
        /// 是否注册后置事件日志
        /// </summary>
        public bool IsRegisterPostStandardEventLog => standardPostEventCode.HasValue;

        /// <summary>
        /// 保存后续事件日志
        /// </summary>
        /// <param name="data">事件消息内容</param>
        public void SaveStandardPostEventLog(object data, string id = null, string secondGroup = null,
            string sysid = null, bool isDbInsert = false)
        {
            // Nothing is saved without a registered post code; otherwise the code is resolved as
            // for the pre event, and SaveUdfPostEventLog chooses between the local table and an
            // immediate push.
            if (!IsRegisterPostStandardEventLog)
            {
                return;
            }

            SaveUdfPostEventLog(C.R(standardPostEventCode.Value.GetDescription()), data, id, secondGroup, sysid, isDbInsert);
        }


        /// <summary>
        /// Builds a row but neither stores nor sends it. A non-empty group replaces this instance's
        /// groupId for good, not only for this event, so every later event of the instance carries
        /// it.
        /// </summary>
        public event_log GenerateEventLog(string sysId, string eventCode, object data, string id = null,
            string group = "")
        {
            var loginUser = Utility.GetLoginUser();
            var userssid = Utility.GetUserSessionID();
            if (!string.IsNullOrEmpty(group))
            {
                groupId = group;
            }
            // ttId comes from the login user, and createBy is left null for the private overload
            // to fill from UserContext.
            return GenerateEventLog(sysId, eventCode, data == null ? string.Empty : data.JsonSerializer(), this.groupId,
                id, loginUser.TTID, null, loginUser, userssid);
        }

        /// <summary>
        /// Uses system "WMS" and an empty group, so the instance's current groupId is kept.
        /// </summary>
        public event_log GenerateEventLog(string eventCode, object data, string id = null)
            => this.GenerateEventLog("WMS", eventCode, data, id, "");

        /// <summary>
        /// Stores already serialized content as a post event under the registered post code, to be
        /// pushed later.
        /// </summary>
        public void SavePostEventLog(string serializeString, string id = null, string secondGroup = null,
            string sysid = null, string bizNo = null)
        {
            // bizNo is the business number (bill id) under the name some callers use.
            id ??= bizNo;
            // The bill id is resolved before this check, but nothing is stored unless a post code
            // is registered.
            if (!IsRegisterPostStandardEventLog)
            {
                return;
            }

            var loginUser = Utility.GetLoginUser();
            var userssid = Utility.GetUserSessionID();
            // A second group is appended after a dot: groupId "G1" with secondGroup "PACK" gives
            // "G1.PACK"; with none, the group is groupId alone.
            if (!string.IsNullOrEmpty(secondGroup))
            {
                secondGroup = $".{secondGroup}";
            }

            // Only ever written to the work context's event_log; nothing is pushed here, so the
            // row waits for SendEventLog after the caller commits.
            SaveEventLogToWms(string.IsNullOrEmpty(sysid) ? "WMS" : sysid,
                C.R(standardPostEventCode.Value.GetDescription()), serializeString, loginUser, this.unity, loginUser.TTID,
                null, groupId + secondGroup, id);
        }

        /// <summary>
        /// The switch of an MQ event: the system code of type "MQEventSwitch" whose code is the event
        /// code; a code with no such row counts as switched off.
        /// </summary>
        private sys_code_detail GetMQEventSwitch(string mqEventCode) =>
            new SysCodeSetting("MQEventSwitch", unity).GetDetail(mqEventCode);

        /// <summary>
        /// Saves a post event under the given code. With isDbInsert it is written to this warehouse's
        /// event_log (committed with the caller's unit of work, pushed later by SendEventLog); otherwise
        /// it is pushed to the message centre now.
        /// </summary>
        public void SaveUdfPostEventLog(string eventCode, object data, string id = null, string secondGroup = null,
            string sysid = null, bool isDbInsert = false)
        {
            var loginUser = Utility.GetLoginUser();
            var serializeString = data == null ? string.Empty : data.JsonSerializer();
            // Same dotted form as SavePostEventLog, so "G1" with "PACK" gives "G1.PACK"; an empty
            // sysid falls back to "WMS" on both paths below.
            var group = string.IsNullOrEmpty(secondGroup) ? groupId : $"{groupId}.{secondGroup}";
            // isDbInsert selects a deferred row in this context's event_log. Without it the event
            // is pushed now, and this.wh lets a failed push be stored for the warehouse.
            if (isDbInsert)
            {
                SaveEventLogToWms(string.IsNullOrEmpty(sysid) ? "WMS" : sysid, eventCode, serializeString, loginUser, this.unity,
                    loginUser?.TTID, null, group, id);
                return;
            }

            SaveEventLog(string.IsNullOrEmpty(sysid) ? "WMS" : sysid, eventCode, serializeString, loginUser,
                Utility.GetUserSessionID(), null, null, group, id, this.wh);
        }

        /// <summary>
        /// Raises the post events saved so far (the warehouse's waiting event_log rows) once the
        /// caller's changes are committed.
        /// </summary>
        public void BuildPostEvents()
        {
            // Sends every waiting event_log row the work context can read, not only the rows saved
            // through this instance.
            SendEventLog(this.unity);
        }

        /// <summary>
        /// 发送买家消息: run on a background task after packing (ShippingPackingService.SendMessage) - pushes the messages the
        /// packing saved and that wait in the warehouse's event_log (SendEventLog).
        /// </summary>
        public static void SendMsgToBuyer(IWmsWorkContext unity)
        {
            // Resolves a MessageTool from the given context, then sends all waiting rows through
            // that same context, since eventGids is null.
            unity.Resolve<MessageTool>().SendEventLog(unity);
        }

        /// <summary>
        /// Pushes the event logs waiting in the warehouse's event_log (only those of eventGids when
        /// given) to the message centre and deletes the ones sent. A failed push is logged and the
        /// rows stay for the next call.
        /// </summary>
        public void SendEventLog(IWmsWorkContext unity, List<string> eventGids = null)
        {
            // Repository and unit of work both come from the passed context, so the deletes are
            // committed on that context's unit of work.
            var repository = unity.Resolve<CrudRepository<event_log>>();
            // A null eventGids matches every row; an empty list matches none, so the method
            // returns at once.
            var eventLogs = repository.GetByQuery(n => eventGids == null || eventGids.Contains(n.EVENT_GID));
            if (eventLogs.Count == 0)
            {
                return;
            }

            try
            {
                // The rows are mapped and pushed in one call. Only after the call returns are they
                // deleted and the deletion committed, so a throwing push leaves all rows for a
                // later call.
                SCMMessageClinet.GetInstance().AcceptAsynMsgs(WmsAutoMapper.Mapper.Map<List<event_log>, List<DTOEventLog>>(eventLogs));
                eventLogs.ForEach(repository.Delete);
                unity.Resolve<UnitOfWork<scmwmsContext>>().Commit(true);
            }
            catch (Exception e)
            {
                // The error is logged, not rethrown, so a background caller sees no failure.
                LogEx.LogError($"SendEventLog异常,EventGid:{eventLogs.Select(n => n.EVENT_GID).ToArray().Plain()};异常信息:{e}");
            }
        }

        /// <summary>
        /// Pushes one event to the message centre. With isSync or isEvent a failure reaches the
        /// caller; otherwise it goes through SaveEventLogs, which keeps a failed event in the
        /// warehouse's event_log.
        /// </summary>
        public static void SaveEventLog(string sysId, string eventCode, string serializeString,
            DTO_LOGIN_USER_INFO loginUser, string userssid, string ttId = null, string createBy = null,
            string group = null, string billId = null, WHConfigQueryDTO wh = null, bool isSync = false, bool isEvent = false,
            string whGid = null, string bussnessId = null)
        {
            // bussnessId is the bill id under the name some callers use; whGid is the warehouse
            // GID, kept on the event as its MERCY_GID.
            billId ??= bussnessId;
            // The direct path builds one row, stamps whGid as MERCY_GID and pushes it with no
            // catch. The caller gets any error, and nothing is stored locally.
            if (isSync || isEvent)
            {
                var eventLog = GenerateEventLog(sysId, eventCode, serializeString, group, billId, ttId, createBy, loginUser, userssid);
                eventLog.MERCY_GID = whGid;
                SCMMessageClinet.GetInstance().AcceptAsynMsgs(new List<DTOEventLog> { WmsAutoMapper.Mapper.Map<event_log, DTOEventLog>(eventLog) });
                return;
            }

            // The single event becomes a (content, bill id) pair; wh and whGid reach SaveEventLogs
            // as whModel and mercyGid.
            SaveEventLogs(sysId, eventCode, new List<Tuple<string, string>> { Tuple.Create(serializeString, billId) }, loginUser,
                userssid, ttId, createBy, group, wh, whGid);
        }

        /// <summary>
        /// Writes the event to the event_log of the work context's warehouse. It is committed with
        /// the caller's unit of work and pushed by SendEventLog.
        /// </summary>
        public static void SaveEventLogToWms(string sysId, string eventCode, string serializeString,
            DTO_LOGIN_USER_INFO loginUser, IWmsWorkContext unity, string ttId = null, string createBy = null,
            string group = null, string billId = null)
        {
            // The current session id is paired with loginUser when the row's logical login user is
            // set.
            var eventLog = GenerateEventLog(sysId, eventCode, serializeString, group, billId, ttId, createBy, loginUser,
                Utility.GetUserSessionID());
            // Only inserted here; the row is kept once the caller commits the context's unit of
            // work.
            unity.Resolve<CrudRepository<event_log>>().Insert(eventLog);
        }

        public static void SendMessage(string msgContent, string id, object typeID,
            DTO_LOGIN_USER_INFO loginUser, string userssid, bool IsLink = true, string createBy = null,
            string messageType = "系统消息")
        {
            try
            {
                // The passed user is set as the logical login user before UserContext is read
                // below.
                Common.CommonMethod.SetLogicalLoginUser(loginUser, userssid);
                // createBy is the recipient (M_TO). Without it, the logged-in user's UserID is
                // used; with no login it stays null.
                if (string.IsNullOrEmpty(createBy))
                {
                    if (UserContext.IsLogin())
                    {
                        DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();

                        if (string.IsNullOrEmpty(createBy))
                        {
                            createBy = user.UserID;
                        }
                    }
                }


                // The GUID names the message and is also passed to the link handler inside the
                // content.
                string guid = Guid.NewGuid().ToString("N");
                var message = new SCM.Message.DTO.Model.person_msg()
                {
                    GUID = guid,
                    M_FROM = messageType,
                    M_TO = createBy,
                    IS_SYS = "Y",
                    IS_READ = "N",
                    IS_PUSHED = "N",
                    CREATED_DATE = DateTime.Now
                };
                // With an id and IsLink, the content is msgContent, a localised label, and an HTML
                // link whose text is the id and whose onclick carries the GUID, the id and typeID
                // as an int. typeID must unbox to int, or the cast throws and nothing is sent.
                // With an id but no link, the localised format is filled with msgContent and id.
                // With no id, msgContent is used alone.
                if (!string.IsNullOrEmpty(id))
                {
                    if (IsLink)
                    {
                        message.MSG_CONTENT = string.Format(
                            "{0}," + C.R("Tools_000867") +
                            ":<a class=\"ex - msg\" onclick=\"top.Quantum.LinkOpen('{1}', 'WMS', '{2}', {3})\" href=\"#\">{2}</a>",
                            msgContent, guid, id, (int)typeID);
                    }
                    else
                    {
                        message.MSG_CONTENT = string.Format(C.R("Tools_000868"),
                            msgContent, id);
                    }
                }
                else
                {
                    message.MSG_CONTENT = msgContent;
                }

                SCMMessageClinet.GetInstance().InsertPersonMsg(message, true);
            }
            catch (Exception ex)
            {
                // Any failure, including the insert, is logged at debug level only and swallowed.
                LogEx.LogDebug(ex.Message);
            }
        }

        /// <summary>
        /// Anything but a string yields an empty list; a string goes through the duplicate
        /// patterns.
        /// </summary>
        private List<string> AnalysisDuplicateResult(object msg)
        {
            if (msg.GetType() != typeof(string))
            {
                //非字符串
                return new List<string>();
            }

            var resultMsg = msg?.ToString();
            return DuplicateRegexMatch(resultMsg);
        }

        private List<string> DuplicateRegexMatch(string resultMsg)
        {
            var result = new List<string>();

            // The first pattern captures the key of a duplicate primary-key database message. The
            // second captures the text before the first 数据重复 and is anchored at the start, so it
            // matches at most once.
            List<string> patterns = new List<string>()
            {
                "Duplicate entry '([^']*)' for key 'PRIMARY'",
                "^(.*?)数据重复"
            };
            foreach (var p in patterns)
            {
                foreach (System.Text.RegularExpressions.Match m in
                    System.Text.RegularExpressions.Regex.Matches(resultMsg, p))
                {
                    // Group 1 is the captured text. A value with a hyphen keeps only the part
                    // before the first hyphen, so "ORD1-2" becomes "ORD1".
                    var val = m.Groups[1].Value;
                    //处理单测
                    if (val.IndexOf("-") != -1)
                    {
                        val = val.Split('-')[0];
                    }

                    // Matches from both patterns are appended in pattern order, and duplicates are
                    // not removed.
                    result.Add(val);
                }
            }

            return result;
        }

        /// <summary>
        /// Builds one event_log row but neither stores nor sends it. The row gets a fresh GUID
        /// without hyphens, the group or else the current transaction id as GROUP, and the bill id
        /// as MERCY_ID.
        /// </summary>
        private static event_log GenerateEventLog(string sysId, string eventCode, string serializeString, string group,
            string billId, string ttId = null, string createBy = null, DTO_LOGIN_USER_INFO loginUser = null,
            string userssid = null)
        {
            var guid = Guid.NewGuid().ToString("N");
            string transcationID =
                string.IsNullOrEmpty(group) ? LogEx.GetTransactionId() : group;
            var dt = DateTime.Now;
            try
            {
                // The passed user and session are set as the logical login user first, so the
                // UserContext lookup below can supply a missing TT id and creator. A failure is
                // logged with the event ids and rethrown.
                Common.CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            }
            catch (Exception e)
            {
                LogEx.LogError(
                    $"SetLogicalLoginUser异常,SysId:{sysId};EventCode:{eventCode};EventGid:{guid};TransactionId:{transcationID}-{group};MercyId:{billId};异常信息:{e}");
                throw e;
            }

            // The lookup runs only when either value is missing, and only a missing value is
            // overwritten; with no login, both may stay null.
            if (string.IsNullOrEmpty(ttId) || string.IsNullOrEmpty(createBy))
            {
                try
                {
                    if (UserContext.IsLogin())
                    {
                        DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
                        if (string.IsNullOrEmpty(ttId))
                        {
                            ttId = user.TTID;
                        }

                        if (string.IsNullOrEmpty(createBy))
                        {
                            createBy = user.UserID;
                        }
                    }
                }
                catch (Exception e)
                {
                    LogEx.LogError(
                        $"GetLoginUser异常,SysId:{sysId};EventCode:{eventCode};EventGid:{guid};TransactionId:{transcationID}-{group};MercyId:{billId};异常信息:{e}");
                    throw;
                }
            }

            var eventLog = new event_log
            {
                EVENT_GID = guid,
                SYSID = sysId,
                EVENT_CODE = eventCode,
                TT_ID = ttId,
                SERIALIZESTRING = serializeString,
                GROUP = transcationID,
                MERCY_ID = billId
            };
            var baseService = new BaseService();
            // AutoFillModelData runs first. A known creator then overrides its CREATED_BY, and
            // CREATED_DATE is reset to the time taken at the start of the method.
            baseService.AutoFillModelData(eventLog);
            eventLog.CREATED_BY = !string.IsNullOrEmpty(createBy) ? createBy : eventLog.CREATED_BY;
            eventLog.CREATED_DATE = dt;
            return eventLog;
        }

        /// <summary>
        /// Builds the row as GenerateEventLog does and sends it through BeginExcuteEvent at once,
        /// logging before and after the call.
        /// </summary>
        public static void SaveBeginEventLog(string sysId, string eventCode, string serializeString,
            DTO_LOGIN_USER_INFO loginUser, string userssid, string ttId = null, string createBy = null,
            string group = null, string billId = null, WHConfigQueryDTO whModel = null, bool isPreCheck = false)
        {
            var guid = Guid.NewGuid().ToString("N");
            string transcationID =
                string.IsNullOrEmpty(group) ? LogEx.GetTransactionId() : group;
            var dt = DateTime.Now;
            // Time format for the log lines, with seconds to two decimal places.
            string timeNow = "yyyy-MM-dd HH:mm:ss.ff";
            try
            {
                Common.CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            }
            catch (Exception e)
            {
                LogEx.LogError(
                    $"SetLogicalLoginUser异常,SysId:{sysId};EventCode:{eventCode};EventGid:{guid};TransactionId:{transcationID}-{group};MercyId:{billId};异常信息:{e}");
                throw e;
            }

            if (string.IsNullOrEmpty(ttId) || string.IsNullOrEmpty(createBy))
            {
                try
                {
                    if (UserContext.IsLogin())
                    {
                        DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
                        if (string.IsNullOrEmpty(ttId))
                        {
                            ttId = user.TTID;
                        }

                        if (string.IsNullOrEmpty(createBy))
                        {
                            createBy = user.UserID;
                        }
                    }
                }
                catch (Exception e)
                {
                    LogEx.LogError(
                        $"GetLoginUser异常,SysId:{sysId};EventCode:{eventCode};EventGid:{guid};TransactionId:{transcationID}-{group};MercyId:{billId};异常信息:{e}");
                    throw;
                }
            }

            var eventLog = new event_log
            {
                EVENT_GID = guid,
                SYSID = sysId,
                EVENT_CODE = eventCode,
                TT_ID = ttId,
                SERIALIZESTRING = serializeString,
                GROUP = transcationID,
                MERCY_ID = billId
            };
            var baseService = new BaseService();
            baseService.AutoFillModelData(eventLog);
            eventLog.CREATED_BY = !string.IsNullOrEmpty(createBy) ? createBy : eventLog.CREATED_BY;
            eventLog.CREATED_DATE = dt;
            // Stays null if the mapping throws, and the catch then logs the content as null.
            List<DTOEventLog> dtoEventLogs = null;
            try
            {
                var dTOEventLog = WmsAutoMapper.Mapper.Map<event_log, DTOEventLog>(eventLog);
                dtoEventLogs = new List<DTOEventLog>
                {
                    dTOEventLog
                };
                LogEx.LogInfo("BeginExcuteEvent开始执行,SysId:" + (sysId) +
                              ";EventCode:" + eventCode + ";EventGid:" + guid + ";TransactionId:" + transcationID +
                              "-" + group + ";MercyId:" + billId + ",Time:" + DateTime.Now.ToString(timeNow));
                SCMMessageClinet.GetInstance().BeginExcuteEvent(dtoEventLogs);
                LogEx.LogInfo("BeginExcuteEvent执行完成,SysId:" + (sysId) +
                              ";EventCode:" + eventCode + ";EventGid:" + guid + ";TransactionId:" + transcationID +
                              "-" + group + ";MercyId:" + billId + ",Time:" + DateTime.Now.ToString(timeNow));
            }
            catch (Exception e)
            {
                if (dtoEventLogs == null)
                {
                    LogEx.LogError(
                        $"AcceptAsynMsgs执行异常,SysId:{eventLog.SYSID};EventCode:{eventLog.EVENT_CODE};EventGid:{eventLog.EVENT_GID};TransactionId:{eventLog.GROUP}-{group};MercyId:{eventLog.MERCY_ID},Time:{DateTime.Now.ToString(timeNow)};异常信息:{e},消息内容null");
                }
                else
                {
                    var serial = dtoEventLogs.JsonSerializer();
                    LogEx.LogError(
                        $"AcceptAsynMsgs执行异常,SysId:{eventLog.SYSID};EventCode:{eventLog.EVENT_CODE};EventGid:{eventLog.EVENT_GID};TransactionId:{eventLog.GROUP}-{group};MercyId:{eventLog.MERCY_ID},Time:{DateTime.Now.ToString(timeNow)};异常信息:{e},消息内容:{serial}");
                }

                // With isPreCheck the failure goes to the caller and the row is not stored.
                // Otherwise the row goes to the event_log of the warehouse chosen from loginUser
                // and whModel and is committed at once.
                if (isPreCheck)
                {
                    throw;
                }

                try
                {
                    //保存本地事件记录
                    using (var container = UnityTool.GetUnityContainerByWareHouse(loginUser, whModel))
                    {
                        var eventlogRepository = container.Resolve<CrudRepository<event_log>>();
                        var unitOfWork = container.Resolve<UnitOfWork<scmwmsContext>>();
                        eventlogRepository.Insert(eventLog);
                        unitOfWork.Commit(true);
                    }
                }
                catch (Exception e2)
                {
                    // A failed local write is logged and swallowed, so the caller sees neither
                    // this error nor the push error.
                    LogEx.LogError("消息写入WMS异常1：" + e2.Message);
                    LogEx.LogError("消息写入WMS异常2：" + e2.StackTrace);
                    LogEx.LogError($"消息写入WMS异常3：{e2.InnerException}");
                }
            }
        }

        /// <summary>
        /// Sends several events of one code in a single push. Each (content, bill id) pair becomes
        /// a row with its own GUID, and all rows share system, code, TT id, group, warehouse GID
        /// and created time.
        /// </summary>
        public static void SaveEventLogs(string sysId, string eventCode, List<Tuple<string, string>> datas,
            DTO_LOGIN_USER_INFO loginUser, string userssid, string ttId = null, string createBy = null,
            string group = null, WHConfigQueryDTO whModel = null, string mercyGid = null,
            string whGid = null, WHConfigQueryDTO lgort = null, WHConfigQueryDTO wh = null)
        {
            // whGid, lgort and wh are the names some callers use for the warehouse GID and the
            // warehouse.
            mercyGid ??= whGid;
            // whModel wins over wh, which wins over lgort: whModel null, wh W1 and lgort W2 give
            // W1. In the same way, mercyGid is kept over whGid.
            whModel ??= wh ?? lgort;
            // Null or empty input returns before any user or transaction work, which lets the
            // error logs below read datas.First().
            if (datas == null || datas.Count == 0)
            {
                return;
            }

            var transcationID =
                string.IsNullOrEmpty(group) ? LogEx.GetTransactionId() : group;

            var dt = DateTime.Now;
            string timeNow = "yyyy-MM-dd HH:mm:ss.ff";
            try
            {
                Common.CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            }
            catch (Exception e)
            {
                LogEx.LogError(
                    $"SetLogicalLoginUser异常,SysId:{sysId};EventCode:{eventCode};TransactionId:{transcationID}-{group};MercyId:{datas.First().Item2};异常信息:{e}");

                throw e;
            }

            if (string.IsNullOrEmpty(ttId) || string.IsNullOrEmpty(createBy))
            {
                try
                {
                    if (UserContext.IsLogin())
                    {
                        DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
                        if (string.IsNullOrEmpty(ttId))
                        {
                            ttId = user.TTID;
                        }

                        if (string.IsNullOrEmpty(createBy))
                        {
                            createBy = user.UserID;
                        }
                    }
                }
                catch (Exception e)
                {
                    LogEx.LogError(
                        $"GetLoginUser异常,SysId:{sysId};EventCode:{eventCode};TransactionId:{transcationID}-{group};MercyId:{datas.First().Item2};异常信息:{e}");
                    throw e;
                }
            }

            List<event_log> eventLogs = new List<event_log> { };
            // These ids feed only the log lines. Both arrays have one slot per pair, and index and
            // index2 advance together.
            var eventLogMercyBillIds = new string[datas.Count];
            var eventLogEventGids = new string[datas.Count];
            int index = 0;
            int index2 = 0;
            foreach (var data in datas)
            {
                var eventLog = new event_log
                {
                    EVENT_GID = Guid.NewGuid().ToString("N"),
                    SYSID = sysId,
                    EVENT_CODE = eventCode,
                    TT_ID = ttId,
                    SERIALIZESTRING = data.Item1,
                    GROUP = transcationID,
                    MERCY_ID = data.Item2,
                    MERCY_GID = mercyGid
                };
                var baseService = new BaseService();
                baseService.AutoFillModelData(eventLog);
                eventLog.CREATED_BY = !string.IsNullOrEmpty(createBy) ? createBy : eventLog.CREATED_BY;
                eventLog.CREATED_DATE = dt;
                eventLogs.Add(eventLog);
                eventLogMercyBillIds[index++] = eventLog.MERCY_ID;
                eventLogEventGids[index2++] = eventLog.EVENT_GID;
            }

            // Mapped outside the try, so a mapping failure reaches the caller before any push or
            // local write.
            var dtoEventLogs = WmsAutoMapper.Mapper.Map<List<event_log>, List<DTOEventLog>>(eventLogs);

            try
            {
                LogEx.LogInfo("AcceptAsynMsgs开始执行,SysId:" + (sysId) +
                              ";EventCode:" + eventCode + ";EventGid:" + eventLogEventGids.Plain() + ";TransactionId:" +
                              transcationID + "-" + group +
                              ";MercyId:" + eventLogMercyBillIds.Plain() + ",Time:" + DateTime.Now.ToString(timeNow));
                SCMMessageClinet.GetInstance().AcceptAsynMsgs(dtoEventLogs);

                LogEx.LogInfo("AcceptAsynMsgs执行完成,SysId:" + (sysId) +
                              ";EventCode:" + eventCode + ";EventGid:" + eventLogEventGids.Plain() + ";TransactionId:" +
                              transcationID + "-" + group +
                              ";MercyId:" + eventLogMercyBillIds.Plain() + ",Time:" + DateTime.Now.ToString(timeNow));
            }
            catch (Exception e)
            {
                // Only the first record of the batch is logged by id when the central call fails;
                // every record in the batch is written to the local table. The list is never empty
                // at this point, because empty input returns at the top.
                var eventLog = eventLogs.First();
                if (dtoEventLogs == null)
                {
                    LogEx.LogError(
                        $"AcceptAsynMsgs执行异常,SysId:{eventLog.SYSID};EventCode:{eventLog.EVENT_CODE};EventGid:{eventLog.EVENT_GID};TransactionId:{eventLog.GROUP}-{group};MercyId:{eventLog.MERCY_ID},Time:{DateTime.Now.ToString(timeNow)};异常信息:{e},消息内容null");
                }
                else
                {
                    var serial = dtoEventLogs.JsonSerializer();
                    LogEx.LogError(
                        $"AcceptAsynMsgs执行异常,SysId:{eventLog.SYSID};EventCode:{eventLog.EVENT_CODE};EventGid:{eventLog.EVENT_GID};TransactionId:{eventLog.GROUP}-{group};MercyId:{eventLog.MERCY_ID},Time:{DateTime.Now.ToString(timeNow)};异常信息:{e},消息内容:{serial}");
                }

                // The inserts share one commit, so a failed commit stores none of the batch; that
                // failure is logged, not thrown.
                try
                {
                    //保存本地事件记录
                    using (var container = UnityTool.GetUnityContainerByWareHouse(loginUser, whModel))
                    {
                        var eventlogRepository = container.Resolve<CrudRepository<event_log>>();
                        var unitOfWork = container.Resolve<UnitOfWork<scmwmsContext>>();
                        foreach (var item in eventLogs)
                        {
                            eventlogRepository.Insert(item);
                        }
                        unitOfWork.Commit(true);
                    }
                }
                catch (Exception e2)
                {
                    LogEx.LogError("消息写入WMS异常1：" + e2.Message);
                    LogEx.LogError("消息写入WMS异常2：" + e2.StackTrace);
                    LogEx.LogError($"消息写入WMS异常3：{e2.InnerException}");
                }
            }
        }

        /// <summary>
        /// 发送Email
        /// </summary>
        public static void SendEmail(string mailTitle, string mail, string mailBody)
        {
            try
            {
                // A null or empty address sends nothing and raises nothing.
                if (!string.IsNullOrEmpty(mail))
                {
                    // The sender comes from the root service provider, and Wait blocks the calling
                    // thread until the send task finishes.
                    var emailSender =
                        Context.RootServiceProvider.GetRequiredService<IEmailSender>();
                    //timeout=60s
                    emailSender.SendSystemMailAsync(mailTitle, mailBody, mail, null, "", 60000).Wait();
                }
            }
            catch (Exception ex)
            {
                // Any error, including one from the awaited send, is logged through the localised
                // format and not rethrown.
                LogEx.LogError(string.Format(C.R("Tools_000869"), ex.Message, Environment.NewLine, ex.StackTrace));
            }
        }
    }
}
