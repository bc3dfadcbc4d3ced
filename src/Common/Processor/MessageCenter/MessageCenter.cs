/*
 * Keeps a running notification text on a stored record of type TMessage and later delivers it to
 * recipients through the message center proxy. Push builds or merges the text from the subclass's
 * record (id, owner, SKU, quantity) and converts the quantity into the SKU's case pack, or into
 * its each pack when there is no case pack; it then marks the record unsent. Send delivers unsent
 * text to every recipient from GetMsgTo and marks it sent. Both read TMessage through an
 * AutoMapper mapping to MessageCenterContent and write changes back the same way. Nothing is
 * committed unless SetIsCommit(true) was called.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.Message.DTO.Model;
using SCM.Contract.Message.IService.Proxy;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.Inbound;
using SCM.WMS7.Service.SkuManage;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace SCM.WMS7.Service.Common.Processor.MessageCenter
{
    public abstract partial class MessageCenter<TMessage>
    {
        private IWmsWorkContext _unity;

        private CrudRepositoryBase _repo;

        private UnitOfWork<scmwmsContext> _unitOfWork;

        private BaseService _baseService;

        protected MessageCenter(IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            _baseService = new BaseService();
        }

        private string _templatePattern;

        private TMessage _message;

        /// <summary>
        /// Created on first use from the same work context.
        /// </summary>
        private SkuPackService _skuPackService;

        /// <summary>
        /// False by default, so PushMessage only updates the mapped entity and leaves committing to
        /// the caller.
        /// </summary>
        private bool _isCommit;

        /// <summary>
        /// 消息内容模板
        /// </summary>
        protected abstract string CotentTemplate { get; }

        /// <summary>
        /// 是否需要合并消息, false不合并
        /// </summary>
        protected virtual bool MessageCanAppend => true;

        /// <summary>
        /// 获取消息对象
        /// </summary>
        /// <returns></returns>
        protected abstract TMessage GetMessage();

        /// <summary>
        /// 是否提交事务
        /// </summary>
        /// <param name="isCommit"></param>
        public void SetIsCommit(bool isCommit)
        {
            _isCommit = isCommit;
        }


        /// <summary>
        /// 消息正则表达式
        /// </summary>
        private string TemplatePattern
        {
            get
            {
                if (_templatePattern == null)
                {
                    // Turns the content template into a regex. Placeholder 2, the quantity,
                    // becomes the only capturing groups: the integer part in group 1 and an
                    // optional decimal part in group 2. The other placeholders match any non-space
                    // text. The pattern is built once per instance and cached.
                    _templatePattern = CotentTemplate.Replace("{0}", @"\S*")
                                                .Replace("{1}", @"\S+")
                                                .Replace("{2}", @"(\d+)(\.\d+)?")
                                                .Replace("{3}", @"\S+");
                }

                return _templatePattern;
            }
        }

        /// <summary>
        /// 消息
        /// </summary>
        protected TMessage Message
        {
            get => _message;
            set => _message = value;
        }

        protected CrudRepositoryBase Repo { get => _repo; private set => _repo = value; }

        public SkuPackService SkuPackService
        {
            get
            {
                if (_skuPackService == null)
                {
                    _skuPackService = new SkuPackService(_unity);
                }
                return _skuPackService;
            }
        }

        /// <summary>
        /// 设置消息内容
        /// </summary>
        public void Push()
        {
            // GetMessage gives the subclass's record, and CheckExist throws a business error when
            // it is null, so nothing below runs on a missing record.
            Message = GetMessage();
            CheckExist();

            MessageCenterContent content = WmsAutoMapper.Mapper.Map<TMessage, MessageCenterContent>(Message);
            MessageCenterArgs record = BuildRecrod();

            // A zero quantity leaves the record and its text untouched.
            if (record.Qty == 0)
            {
                return;
            }

            string strContent = null;

            SkuPackService.SetData(record.OwnerId, record.SkuId);
            // The case pack is preferred over the each pack, so quantities are shown in cases when
            // the SKU has one.
            pack_detail pack = SkuPackService.CasePack != null ? SkuPackService.CasePack : SkuPackService.EAPack;

            if (string.IsNullOrEmpty(content.IS_PUSHED))
            {
                content.IS_PUSHED = "N";
            }

            //可合并
            if (MessageCanAppend && content.IS_PUSHED == "N" && !string.IsNullOrEmpty(content.MSG_CONTENT))
            {
                // Text is merged only when the subclass allows it, the record has not been sent
                // yet and it already holds text.
                decimal contentQty = ParseContentQty(content.MSG_CONTENT);
                // Merging adds to the quantity already in the text, e.g. "3 CS" plus 2 more cases
                // gives "5 CS". Only the matched quantity part of the text is replaced.
                Match match = Regex.Match(content.MSG_CONTENT, TemplatePattern);
                if (match.Success)
                {
                    // The replaced span runs from the start of the integer part to the end of the
                    // decimal part when there is one. For example, in text holding "3.5" both
                    // groups are covered, and the sum is put in their place.
                    int start = match.Groups[1].Index;
                    int end = match.Groups[2].Success ? match.Groups[2].Index + match.Groups[2].Length : match.Groups[1].Index + match.Groups[1].Length;
                    strContent = content.MSG_CONTENT.Substring(0, start) + (contentQty + ConvertPackQty(record, pack)).ToString() + content.MSG_CONTENT.Substring(end);
                }
                else
                {
                    // When the stored text no longer fits the template, it is rebuilt from the
                    // current record alone and the earlier quantity is dropped.
                    strContent = string.Format(CotentTemplate, record.Id, record.SkuId, ConvertPackQty(record, pack), pack.UOM_ID);
                }
            }
            else
            {
                strContent = string.Format(CotentTemplate, record.Id, record.SkuId, ConvertPackQty(record, pack), pack.UOM_ID);
            }

            // Reset to unsent in every case, so a record that was already sent gets fresh text
            // that Send will deliver again.
            content.IS_PUSHED = "N";
            content.MSG_CONTENT = strContent;         

            PushMessage(content);
        }


        /// <summary>
        /// 转换数字--箱数
        /// </summary>
        /// <returns></returns>
        private static decimal ConvertPackQty(MessageCenterArgs record, pack_detail pack)
        {
            // Gives the quantity in packs rounded to two decimals. For example, 25 units with
            // PACK_QTY 12 gives 2.0833… and so 2.08, while 24 units gives 2.
            decimal value = record.Qty / pack.PACK_QTY.GetValueOrDefault();
            decimal valueRounded = Math.Round(value, 2);

            if (valueRounded != value)
            {
                return valueRounded;
            }

            return value;
        }

        /// <summary>
        /// 获取转换后的箱数
        /// </summary>
        /// <param name="cotent"></param>
        /// <returns></returns>
        private decimal ParseContentQty(string cotent)
        {
            Match match = Regex.Match(cotent, TemplatePattern);

            if (match.Success && match.Groups.Count >= 2)
            {
                // Joins the integer and decimal groups back into one number, so "3" and ".5" give
                // 3.5. With no match, the existing quantity counts as 0.
                return Convert.ToDecimal(string.Format("{0}{1}", match.Groups[1].Value, match.Groups.Count == 3 ? match.Groups[2].Value : string.Empty));
            }

            return 0;
        }


        /// <summary>
        /// 发送消息
        /// </summary>
        public void Send()
        {
            Message = GetMessage();
            CheckExist();

            MessageCenterContent content = WmsAutoMapper.Mapper.Map<TMessage, MessageCenterContent>(Message);

            // An already-sent record, empty text and no recipients each end the call with no
            // changes.
            if (content.IS_PUSHED == "Y")
            {
                return;
            }

            if (string.IsNullOrEmpty(content.MSG_CONTENT))
            {
                return;
            }

            List<string> toes = GetMsgTo();

            if (toes.Count == 0)
            {
                return;
            }

            // The record is marked sent and written back only when every recipient was reached
            // without an exception.
            if (SendMessage(content, toes))
            {
                content.IS_PUSHED = "Y";
                PushMessage(content);
            }
        }


        /// <summary>
        /// 获取消息接收人
        /// </summary>
        /// <returns></returns>
        protected abstract List<string> GetMsgTo();


        /// <summary>
        /// 获取消息记录
        /// </summary>
        /// <returns></returns>
        protected abstract MessageCenterArgs BuildRecrod();

        /// <summary>
        /// 检查是否存在
        /// </summary>
        protected void CheckExist()
        {
            if (Message == null)
            {
                throw new BusinessException(C.R("AssetsManager_000018"));
            }
        }

        /// <summary>
        /// 推送消息
        /// </summary>
        /// <param name="content"></param>

        private void PushMessage(MessageCenterContent content)
        {
            // Maps the content fields back onto the existing entity rather than onto a new one, so
            // the record being tracked carries the change.
            Message = WmsAutoMapper.Mapper.Map<MessageCenterContent, TMessage>(content, Message);

            if (_isCommit)
            {
                _unitOfWork.Commit(true);
            }
        }

        /// <summary>
        /// 发送到消息中心
        /// </summary>
        private bool SendMessage(MessageCenterContent content, List<string> toes)
        {
            try
            {
                // Sends one message per recipient. Any exception ends the loop, is logged and
                // yields false, so the record stays unsent and the next Send tries all recipients
                // again.
                foreach (string to in toes)
                {
                    MsgServiceProxy.GetInstance().InsertPersonMsg(BuildPersonMsg(content.MSG_CONTENT, to),true);
                }

                return true;
            }
            catch (Exception ex)
            {
                LogEx.LogError(C.R("Processor_MessageCenter_000001") + ex.Message);
                return false;
            }
        }

        private person_msg BuildPersonMsg(string content, string to)
        {
            // Each message gets a new GUID and the current local time, and is marked as system and
            // unread.
            return new person_msg()
            {
                GUID = CommonMethod.GenerateGUID(),
                M_FROM = C.R("Processor_MessageCenter_000002"),
                M_TO = to,
                IS_SYS = "Y",
                IS_READ = "N",
                IS_PUSHED = "N",
                CREATED_DATE = DateTime.Now,
                MSG_CONTENT = content
            };
        }

    }
}
