/*
 * Base pre-processor for one-click inventory moves: Exceute passes the inventory rows to the
 * virtual Validation hook, which does nothing here, so subclasses such as the LPN variant add
 * their own checks by overriding it and calling base first.
 */
using Quantum.Framework.WorkContext;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Validation;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Mobile;
using SCM.WMS7.Service.PDA.Processing;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.PreProcess
{
    public class DefaultInvMoveOneClickConfirmPreProcessor : ICommandProcessor<List<vinventory>>
    {
        /// <summary>
        /// 一键移库时的前置处理方法 DefaultInvMoveOneClickConfirmPreProcessor
        /// </summary>
        #region 构造函数 属性定义

        public DefaultInvMoveOneClickConfirmPreProcessor()
        {

        }

       

        #endregion

        /// <summary>
        /// Empty by default, so an override that calls base adds only its own rules.
        /// </summary>
        protected virtual void Validation(List<vinventory> data)
        {
        }

        /// <summary>
        /// Validation is the only step, so any check that throws stops the move before anything
        /// else runs.
        /// </summary>
        public void Exceute(List<vinventory> data)
        {
            Validation(data);

        }
    }
}
