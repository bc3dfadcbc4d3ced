/*
 * Builds the recount (REC) lines for one stock-count task from its first-count (FST) lines and
 * saves them, then moves the task to RCReleased status. FST lines with IS_WITHOUT_OVERAGE "N" are
 * matched back to current inventory through a SQL query built from the count rule's tracked fields
 * plus per-line conditions. Each such line yields one REC line per matching inventory row, or a
 * copy of itself when nothing matches. FST lines not marked "N" are copied directly as added,
 * differing lines. The collected lines are held, filtered and checked before insertion, and the
 * header status, status timestamps and an outbound event record are committed inside one database
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Domain.GenerateQuery.InvInfo;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.WebUI;
using System.Text;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Query.OutInfo;
using SCM.WMS7.Service.Tools;
using SCM.Contract.Cloud;
using Dapper;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.InvCount;
using SCM.WMS7.Service.Common.InvCount.Generate;
using SCM.WMS7.Service.Common.InvCount.GenerateDetail;
using Quantum.FrameWorkCore.Common;
using SCM.WMS7.Service.RulesEngine;
using SCM.WMS7.DTO.Common.RulesEngine;
using SCM.WMS7.DTO.Para;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common.InvCount.Generate.DTO;
using SCM.WMS7.Service.Common.InvCount.Generate.TransferRule.Rules;
using SCM.WMS7.Service.Common.InvCount.ProcessCountDetail;
using SCM.WMS7.Service.Common.RefreshInventory;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Plt.OutNotice;
using SCM.WMS7.Service.Plt.Query;
using SCM.WMS7.Service.Pub;
using SCM.WMS7.Service.Pub.Message;
using SCM.WMS7.Service.Sys;
using SCM.WMS7.Service.Sys.BusinessLog;
using SCM.WMS7.Service.Sys.HoldInv;
using SCM.WMS7.Service.Tools.Constants;
using SCM.WMS7.Service.Tools.ConvertValue;
using SCM.WMS7.Service.Tools.SettingConstants;

namespace SCM.WMS7.Service
    {
    /// <summary>
    /// 作业单核心服务
    /// </summary>
    public partial class InvInfoService : BaseService, IService.IOutboundInfoService
        {
        #region 生成复盘单明细
        /// <summary>
        /// 根据盘点任务单中的盘点明细生成复盘单
        /// </summary>
        /// <param name="invCountId"></param> 盘点任务单ID
        /// <param name="ownerId"></param> 货主ID
        /// <param name="detailFilter"></param> 过滤条件
        public void GenSecondCountDetail( string invCountId , string ownerId , Expression<Func<inv_count_detail , bool>> detailFilter = null )
        {
            // 操作上下文
            IWmsWorkContext uow = UnityTool.GetUnityContainer();
            #region 预处理
            // pUOW is the unit of work committed near the end, after uow2 has staged the event
            // record; every other helper below is resolved from the same work context uow.
            UnitOfWork<scmwmsContext> pUOW = uow.Resolve<UnitOfWork<scmwmsContext>>();
            CrudRepository<inv_count_rule> icrcr = uow.Resolve<CrudRepository<inv_count_rule>>();
            CrudRepository<inv_count_rule_detail> cicrcDetailr = uow.Resolve<CrudRepository<inv_count_rule_detail>>();
            CrudRepository<inv_count> icr = uow.Resolve<CrudRepository<inv_count>>();
            CrudRepository<inv_count_detail> icdr = uow.Resolve<CrudRepository<inv_count_detail>>();
            CrudRepository<inv_count_status> ict = uow.Resolve<CrudRepository<inv_count_status>>();
            DbContextFactory<scmwmsContext> dbFactory = uow.Resolve<DbContextFactory<scmwmsContext>>();
            CrudRepository<sku_barcode> skuBarcodeRep = uow.Resolve<CrudRepository<sku_barcode>>();
            CrudRepository<pack_detail> packrep = uow.Resolve<CrudRepository<pack_detail>>();
            // cre is resolved here but is not used anywhere in this method body.
            CrudRepositoryBase cre = uow.Resolve<CrudRepositoryBase>();
            InvHoldService invHoldService = uow.Resolve<InvHoldService>();
            // uow2 stages the outbound event record inside the transaction at the end of the
            // method, separately from pUOW.
            UnitOfWorkWrap<scmwmsContext> uow2 = uow.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            // Loads the task header by ID; a missing task throws a business exception before any
            // query runs or anything is written.
            inv_count invCountModel = icr.GetByID( invCountId );
            if ( invCountModel == null )
                {
                throw new BusinessException( C.R( "InvInfoService_000487" ) );
                }
            #endregion

            // log is true when a caller passes a filter or the task is not in Counted status, and
            // then every FST line matching the filter feeds the recount. When it is false (an
            // unfiltered call on a Counted task), both passes keep only lines with IS_DIFF "Y", so
            // only differing lines are recounted. The same flag is passed to GetGenerateRECDetails
            // and CheckHasDiffInvCountDetail.
            bool log = ( detailFilter != null || invCountModel.INVCOUNT_STATUS_SC != InvCountStatus.Counted ); //判断是第一盘点输入还是复盘输入
            // count totals the FST lines selected in both passes and is handed to
            // CheckHasDiffInvCountDetail together with the generated lines.
            int count = 0;
            // rule drives hold-inventory behaviour, device-task fields, holding and SKU filtering
            // later on; it is fetched by the task's rule ID and is not null-checked here.
            inv_count_rule rule = icrcr.GetByID( invCountModel.INVCOUNT_RULE_ID );

            #region 拼接盘点区域查询条件
            // The rule's detail rows decide which columns the inventory query returns: a FIELD_ID
            // counts as tracked only when some row with that FIELD_ID has IS_REC_COUNT_TRACKING
            // "Y".
            var countRuleDetails = cicrcDetailr.GetByQuery( q => q.INVCOUNT_RULE_ID == invCountModel.INVCOUNT_RULE_ID );
            // The SYS-10189 switch affects two things below: LPN_ID is always selected, and the
            // count template is swapped for grayBoxCountSql.
            var isEntrayCaseGrayBox = CacheSysSetting.IsSettingSwitchOn( uow , "SYS-10189" );  //扫灰盒开关
            // sql collects the select-column fragment. Each block appends either the real column
            // or a constant under the same alias, so the column set and order stay the same
            // whatever the rule tracks, and the result always maps onto InventoryDTO. Every
            // fragment after the first begins with a comma.
            StringBuilder sql = new StringBuilder();

            // LPN_ID is returned from inventory when the rule tracks it or when the SYS-10189
            // switch is on, even if the rule does not track it.
            if ( countRuleDetails.Where( q => q.FIELD_ID == "LPN_ID" && q.IS_REC_COUNT_TRACKING == "Y" ).Any( ) || isEntrayCaseGrayBox )
                {
                sql.Append( " INV_LOT_LOC_LPN_CASE.LPN_ID AS LPN_ID" );
                }
            else
                {
                // Untracked text fields come back as empty strings, so REC lines mapped from
                // inventory carry blank values for them.
                sql.Append( " '' AS LPN_ID" );
                }
            // CASE_ID, unlike LPN_ID, depends only on the rule; the switch does not force it.
            if ( countRuleDetails.Where( q => q.FIELD_ID == "CASE_ID" && q.IS_REC_COUNT_TRACKING == "Y" ).Any( ) )
                {
                sql.Append( ",INV_LOT_LOC_LPN_CASE.CASE_ID AS CASE_ID" );
                }
            else
                {
                sql.Append( ",'' AS CASE_ID" );
                }
            if ( countRuleDetails.Where( q => q.FIELD_ID == "EXTERNAL_LOT" && q.IS_REC_COUNT_TRACKING == "Y" ).Any( ) )
                {
                sql.Append( ",LOT_ATTRIBUTE.EXTERNAL_LOT" );
                }
            else
                {
                sql.Append( ",'' AS EXTERNAL_LOT" );
                }
            if ( countRuleDetails.Where( q => q.FIELD_ID == "PRODUCE_DATE" && q.IS_REC_COUNT_TRACKING == "Y" ).Any( ) )
                {
                sql.Append( ",LOT_ATTRIBUTE.PRODUCE_DATE" );
                }
            else
                {
                // Untracked date fields are filled with a database date literal for
                // DateTime.MinValue, built by StrUtils.DB_ToDate for the current context. The
                // where-clause code in the loop treats DateTime.MinValue as having no value.
                sql.Append( $",{StrUtils.DB_ToDate( DateTime.MinValue , dbFactory.GetDBContext( ) )} AS PRODUCE_DATE" );
                }
            if ( countRuleDetails.Where( q => q.FIELD_ID == "EXPIRE_DATE" && q.IS_REC_COUNT_TRACKING == "Y" ).Any( ) )
                {
                sql.Append( ",LOT_ATTRIBUTE.EXPIRE_DATE" );
                }
            else
                {
                sql.Append( $",{StrUtils.DB_ToDate( DateTime.MinValue , dbFactory.GetDBContext( ) )} AS EXPIRE_DATE" );
                }
            // RECEIPT_ID and SKU_PROPERTY come from LOT_ATTRIBUTE like the lot fields; a blank
            // SKU_PROPERTY is later replaced with skuPropertyDefaultValue on mapped lines.
            if ( countRuleDetails.Where( q => q.FIELD_ID == "RECEIPT_ID" && q.IS_REC_COUNT_TRACKING == "Y" ).Any( ) )
                {
                sql.Append( ",LOT_ATTRIBUTE.RECEIPT_ID" );
                }
            else
                {
                sql.Append( ",'' AS RECEIPT_ID" );
                }
            if ( countRuleDetails.Where( q => q.FIELD_ID == "SKU_PROPERTY" && q.IS_REC_COUNT_TRACKING == "Y" ).Any( ) )
                {
                sql.Append( ",LOT_ATTRIBUTE.SKU_PROPERTY" );
                }
            else
                {
                sql.Append( ",'' AS SKU_PROPERTY" );
                }
            // Vendor tracking selects two columns, the vendor ID and VENDOR.VENDOR_NAME, so the
            // template's FROM clause must make VENDOR available; when the field is untracked, both
            // come back blank.
            if ( countRuleDetails.Where( q => q.FIELD_ID == "VENDOR_ID" && q.IS_REC_COUNT_TRACKING == "Y" ).Any( ) )
                {
                sql.Append( ",LOT_ATTRIBUTE.VENDOR_ID,VENDOR.VENDOR_NAME" );
                }
            else
                {
                sql.Append( ",'' AS VENDOR_ID,'' AS VENDOR_NAME" );
                }
            //输入批次属性
            if ( countRuleDetails.Where( q => q.FIELD_ID == "LOT_ATTR01" && q.IS_REC_COUNT_TRACKING == "Y" ).Any( ) )
                {
                // LOT_ATTR01 through LOT_ATTR30 each follow the same select-or-blank pattern.
                // Adding an attribute means adding a select block here and a matching where block
                // inside the loop.
                sql.Append( ",LOT_ATTRIBUTE.LOT_ATTR01" );
                }
            else
                {
                sql.Append( ",'' AS LOT_ATTR01" );
                }
            if ( countRuleDetails.Where( q => q.FIELD_ID == "LOT_ATTR02" && q.IS_REC_COUNT_TRACKING == "Y" ).Any( ) )
                {
                sql.Append( ",LOT_ATTRIBUTE.LOT_ATTR02" );
                }
            else
                {
                sql.Append( ",'' AS LOT_ATTR02" );
                }
            if ( countRuleDetails.Where( q => q.FIELD_ID == "LOT_ATTR03" && q.IS_REC_COUNT_TRACKING == "Y" ).Any( ) )
                {
                sql.Append( ",LOT_ATTRIBUTE.LOT_ATTR03" );
                }
            else
                {
                sql.Append( ",'' AS LOT_ATTR03" );
                }
            if ( countRuleDetails.Where( q => q.FIELD_ID == "LOT_ATTR04" && q.IS_REC_COUNT_TRACKING == "Y" ).Any( ) )
                {
                sql.Append( ",LOT_ATTRIBUTE.LOT_ATTR04" );
                }
            else
                {
                sql.Append( ",'' AS LOT_ATTR04" );
                }
            if ( countRuleDetails.Where( q => q.FIELD_ID == "LOT_ATTR05" && q.IS_REC_COUNT_TRACKING == "Y" ).Any( ) )
                {
                sql.Append( ",LOT_ATTRIBUTE.LOT_ATTR05" );
                }
            else
                {
                sql.Append( ",'' AS LOT_ATTR05" );
                }
            if ( countRuleDetails.Where( q => q.FIELD_ID == "LOT_ATTR06" && q.IS_REC_COUNT_TRACKING == "Y" ).Any( ) )
                {
                sql.Append( ",LOT_ATTRIBUTE.LOT_ATTR06" );
                }
            else
                {
                sql.Append( ",'' AS LOT_ATTR06" );
                }
            if ( countRuleDetails.Where( q => q.FIELD_ID == "LOT_ATTR07" && q.IS_REC_COUNT_TRACKING == "Y" ).Any( ) )
                {
                sql.Append( ",LOT_ATTRIBUTE.LOT_ATTR07" );
                }
            else
                {
                sql.Append( ",'' AS LOT_ATTR07" );
                }
            if ( countRuleDetails.Where( q => q.FIELD_ID == "LOT_ATTR08" && q.IS_REC_COUNT_TRACKING == "Y" ).Any( ) )
                {
                sql.Append( ",LOT_ATTRIBUTE.LOT_ATTR08" );
                }
            else
                {
                sql.Append( ",'' AS LOT_ATTR08" );
                }
            if ( countRuleDetails.Where( q => q.FIELD_ID == "LOT_ATTR09" && q.IS_REC_COUNT_TRACKING == "Y" ).Any( ) )
                {
                sql.Append( ",LOT_ATTRIBUTE.LOT_ATTR09" );
                }
            else
                {
                sql.Append( ",'' AS LOT_ATTR09" );
                }
            if ( countRuleDetails.Where( q => q.FIELD_ID == "LOT_ATTR10" && q.IS_REC_COUNT_TRACKING == "Y" ).Any( ) )
                {
                sql.Append( ",LOT_ATTRIBUTE.LOT_ATTR10" );
                }
            else
                {
                sql.Append( ",'' AS LOT_ATTR10" );
                }
            if ( countRuleDetails.Where( q => q.FIELD_ID == "LOT_ATTR11" && q.IS_REC_COUNT_TRACKING == "Y" ).Any( ) )
                {
                sql.Append( ",LOT_ATTRIBUTE.LOT_ATTR11" );
                }
            else
                {
                sql.Append( ",'' AS LOT_ATTR11" );
                }
            if ( countRuleDetails.Where( q => q.FIELD_ID == "LOT_ATTR12" && q.IS_REC_COUNT_TRACKING == "Y" ).Any( ) )
                {
                sql.Append( ",LOT_ATTRIBUTE.LOT_ATTR12" );
                }
            else
                {
                sql.Append( ",'' AS LOT_ATTR12" );
                }
            if ( countRuleDetails.Where( q => q.FIELD_ID == "LOT_ATTR13" && q.IS_REC_COUNT_TRACKING == "Y" ).Any( ) )
                {
                sql.Append( ",LOT_ATTRIBUTE.LOT_ATTR13" );
                }
            else
                {
                sql.Append( ",'' AS LOT_ATTR13" );
                }
            if ( countRuleDetails.Where( q => q.FIELD_ID == "LOT_ATTR14" && q.IS_REC_COUNT_TRACKING == "Y" ).Any( ) )
                {
                sql.Append( ",LOT_ATTRIBUTE.LOT_ATTR14" );
                }
            else
                {
                sql.Append( ",'' AS LOT_ATTR14" );
                }
            if ( countRuleDetails.Where( q => q.FIELD_ID == "LOT_ATTR15" && q.IS_REC_COUNT_TRACKING == "Y" ).Any( ) )
                {
                sql.Append( ",LOT_ATTRIBUTE.LOT_ATTR15" );
                }
            else
                {
                sql.Append( ",'' AS LOT_ATTR15 " );
                }
            if ( countRuleDetails.Where( q => q.FIELD_ID == "LOT_ATTR16" && q.IS_REC_COUNT_TRACKING == "Y" ).Any( ) )
                {
                sql.Append( ",LOT_ATTRIBUTE.LOT_ATTR16" );
                }
            else
                {
                sql.Append( ",'' AS LOT_ATTR16 " );
                }
            if ( countRuleDetails.Where( q => q.FIELD_ID == "LOT_ATTR17" && q.IS_REC_COUNT_TRACKING == "Y" ).Any( ) )
                {
                sql.Append( ",LOT_ATTRIBUTE.LOT_ATTR17" );
                }
            else
                {
                sql.Append( ",'' AS LOT_ATTR17 " );
                }
            if ( countRuleDetails.Where( q => q.FIELD_ID == "LOT_ATTR18" && q.IS_REC_COUNT_TRACKING == "Y" ).Any( ) )
                {
                sql.Append( ",LOT_ATTRIBUTE.LOT_ATTR18" );
                }
            else
                {
                sql.Append( ",'' AS LOT_ATTR18 " );
                }
            if ( countRuleDetails.Where( q => q.FIELD_ID == "LOT_ATTR19" && q.IS_REC_COUNT_TRACKING == "Y" ).Any( ) )
                {
                sql.Append( ",LOT_ATTRIBUTE.LOT_ATTR19" );
                }
            else
                {
                sql.Append( ",'' AS LOT_ATTR19 " );
                }
            if ( countRuleDetails.Where( q => q.FIELD_ID == "LOT_ATTR20" && q.IS_REC_COUNT_TRACKING == "Y" ).Any( ) )
                {
                sql.Append( ",LOT_ATTRIBUTE.LOT_ATTR20" );
                }
            else
                {
                sql.Append( ",'' AS LOT_ATTR20 " );
                }
            if ( countRuleDetails.Where( q => q.FIELD_ID == "LOT_ATTR21" && q.IS_REC_COUNT_TRACKING == "Y" ).Any( ) )
                {
                sql.Append( ",LOT_ATTRIBUTE.LOT_ATTR21" );
                }
            else
                {
                sql.Append( ",'' AS LOT_ATTR21 " );
                }
            if ( countRuleDetails.Where( q => q.FIELD_ID == "LOT_ATTR22" && q.IS_REC_COUNT_TRACKING == "Y" ).Any( ) )
                {
                sql.Append( ",LOT_ATTRIBUTE.LOT_ATTR22" );
                }
            else
                {
                sql.Append( ",'' AS LOT_ATTR22 " );
                }
            if ( countRuleDetails.Where( q => q.FIELD_ID == "LOT_ATTR23" && q.IS_REC_COUNT_TRACKING == "Y" ).Any( ) )
                {
                sql.Append( ",LOT_ATTRIBUTE.LOT_ATTR23" );
                }
            else
                {
                sql.Append( ",'' AS LOT_ATTR23 " );
                }
            if ( countRuleDetails.Where( q => q.FIELD_ID == "LOT_ATTR24" && q.IS_REC_COUNT_TRACKING == "Y" ).Any( ) )
                {
                sql.Append( ",LOT_ATTRIBUTE.LOT_ATTR24" );
                }
            else
                {
                sql.Append( ",'' AS LOT_ATTR24 " );
                }
            if ( countRuleDetails.Where( q => q.FIELD_ID == "LOT_ATTR25" && q.IS_REC_COUNT_TRACKING == "Y" ).Any( ) )
                {
                sql.Append( ",LOT_ATTRIBUTE.LOT_ATTR25" );
                }
            else
                {
                sql.Append( ",'' AS LOT_ATTR25 " );
                }
            if ( countRuleDetails.Where( q => q.FIELD_ID == "LOT_ATTR26" && q.IS_REC_COUNT_TRACKING == "Y" ).Any( ) )
                {
                sql.Append( ",LOT_ATTRIBUTE.LOT_ATTR26" );
                }
            else
                {
                sql.Append( ",'' AS LOT_ATTR26 " );
                }
            if ( countRuleDetails.Where( q => q.FIELD_ID == "LOT_ATTR27" && q.IS_REC_COUNT_TRACKING == "Y" ).Any( ) )
                {
                sql.Append( ",LOT_ATTRIBUTE.LOT_ATTR27" );
                }
            else
                {
                sql.Append( ",'' AS LOT_ATTR27 " );
                }
            if ( countRuleDetails.Where( q => q.FIELD_ID == "LOT_ATTR28" && q.IS_REC_COUNT_TRACKING == "Y" ).Any( ) )
                {
                sql.Append( ",LOT_ATTRIBUTE.LOT_ATTR28" );
                }
            else
                {
                sql.Append( ",'' AS LOT_ATTR28 " );
                }
            if ( countRuleDetails.Where( q => q.FIELD_ID == "LOT_ATTR29" && q.IS_REC_COUNT_TRACKING == "Y" ).Any( ) )
                {
                sql.Append( ",LOT_ATTRIBUTE.LOT_ATTR29" );
                }
            else
                {
                sql.Append( ",'' AS LOT_ATTR29 " );
                }
            if ( countRuleDetails.Where( q => q.FIELD_ID == "LOT_ATTR30" && q.IS_REC_COUNT_TRACKING == "Y" ).Any( ) )
                {
                sql.Append( ",LOT_ATTRIBUTE.LOT_ATTR30" );
                }
            else
                {
                sql.Append( ",'' AS LOT_ATTR30 " );
                }
            //增加工厂跟库存地点作为匹配条件
            if ( countRuleDetails.Where( q => q.FIELD_ID == "FACTORY_CODE" && q.IS_REC_COUNT_TRACKING == "Y" ).Any( ) )
                {
                // FACTORY_CODE and STORAGE_LOCATION close the column list; the whole fragment is
                // then substituted for @CONDITIONFIELD@.
                sql.Append( ",LOT_ATTRIBUTE.FACTORY_CODE" );
                }
            else
                {
                sql.Append( ",'' AS FACTORY_CODE " );
                }
            if ( countRuleDetails.Where( q => q.FIELD_ID == "STORAGE_LOCATION" && q.IS_REC_COUNT_TRACKING == "Y" ).Any( ) )
                {
                sql.Append( ",LOT_ATTRIBUTE.STORAGE_LOCATION" );
                }
            else
                {
                sql.Append( ",'' AS STORAGE_LOCATION " );
                }
            // With the SYS-10189 switch on, the countSql field itself is overwritten with
            // grayBoxCountSql before substitution, so the replacement stays in the instance field
            // after this call.
            if ( isEntrayCaseGrayBox ) countSql = grayBoxCountSql;
            // Only @CONDITIONFIELD@ is filled here; the loop fills @ORDERBY@ and @CONDITIONWHERE@
            // for each FST line, so this string serves as a template shared by all iterations.
            string countQuerySql = countSql.Replace( "@CONDITIONFIELD@" , sql.ToString( ) );
            #endregion
            // Reused for every FST line; the Clear at the top of each iteration stops one line's
            // conditions from leaking into the next.
            var whereInCommonRule = new StringBuilder( );

            #region 处理第一次(取输入模式为准)
            //第一次盘点输入的任务明细找到(盘点明细)
            var firstCountDetailsQueryable = icdr.GetQueryableByQuery( q => q.INVCOUNT_ID == invCountId && q.INVCOUNT_DETAIL_TYPE == "FST" && q.IS_WITHOUT_OVERAGE == "N" );
            // The IS_DIFF and caller filters are applied to the queryable before ToList, so they
            // narrow the database query itself rather than an in-memory list.
            if ( !log ) firstCountDetailsQueryable = firstCountDetailsQueryable.Where( n => n.IS_DIFF == "Y" );
            if ( detailFilter != null ) firstCountDetailsQueryable = firstCountDetailsQueryable.Where( detailFilter );

            // Materialised once; count records how many lines the query selected, taken before
            // GetGenerateRECDetails replaces the list.
            var firstCountDetails = firstCountDetailsQueryable.ToList( );
            count += firstCountDetails.Count;
            // The check runs on the raw selection before GetGenerateRECDetails and
            // SetRECGenerated, so a line that cannot be recounted stops the method before anything
            // is marked as generated.
            CheckInvCountDetailCanRCounting( firstCountDetails );
            firstCountDetails = GetGenerateRECDetails( firstCountDetails , log );
            // SetRECGenerated runs on the list returned by GetGenerateRECDetails, which is the
            // list actually used as the source for REC lines below.
            SetRECGenerated( firstCountDetails );
            // Reads every detail of the task, of any type, only to find the next free LINE_ID.
            var invDetails = icdr.GetByQuery( x => x.INVCOUNT_ID == invCountId );
            // lpn starts one past the highest existing LINE_ID. For example, LINE_IDs 1, 2 and 5
            // give lpn 6, and a task with no details starts at 0. Each generated REC line takes
            // the current lpn and then increments it, across both passes, so the new IDs are
            // consecutive.
            decimal lpn = invDetails == null || invDetails.Count == 0 ? decimal.Zero : invDetails.FirstOrDefault( x => x.LINE_ID == invDetails.Max( xx => xx.LINE_ID ) ).LINE_ID + 1;

            #region 生成有效库存明细
            // Collects REC lines from both passes; none is inserted until CreateInvCountDetail
            // runs after the filters and checks.
            List<inv_count_detail> newInvDetails = new List<inv_count_detail>();
            // secInventroyByInvcountSql is reset to a new list on every call and receives one
            // inventory query text per first-pass FST line, built from countInvSql with the same
            // where conditions.
            secInventroyByInvcountSql = new List<string>();
            // Decided once from the rule; when true, every REC line mapped from inventory adds its
            // source FST line's AVAILABLE_QTY.
            bool isInHoldInv = IsHoldInv(rule);

            // context is used by EscapeSqlValue to escape string values, because the values are
            // spliced directly into the SQL text rather than passed as parameters.
            var context = dbFactory.GetDBContext( ) as scmwmsContext;
            // Each FST line yields at least one REC line: a copy of itself when no inventory
            // matches, otherwise one line per matched inventory row.
            for(int i = 0; i < firstCountDetails.Count; i++)
            {
                inv_count_detail item = firstCountDetails[i];
                #region 获取SQL
                // Reset so that only this FST line's own and fallback values shape its query.
                whereInCommonRule.Clear();
                // Identity fields (owner, SKU, location, LPN, case) come only from the FST line;
                // an empty value adds no condition and widens the match.
                if (!string.IsNullOrEmpty(item.OWNER_ID))
                {
                    whereInCommonRule.AppendFormat(" AND INV_LOT_LOC_LPN_CASE.OWNER_ID='{0}'", EscapeSqlValue(item.OWNER_ID, context));
                }
                if (!string.IsNullOrEmpty(item.SKU_ID))
                {
                    whereInCommonRule.AppendFormat(" AND INV_LOT_LOC_LPN_CASE.SKU_ID='{0}'", EscapeSqlValue(item.SKU_ID, context));
                }
                if (!string.IsNullOrEmpty(item.LOC))
                {
                    whereInCommonRule.AppendFormat(" AND INV_LOT_LOC_LPN_CASE.LOC='{0}'", EscapeSqlValue(item.LOC, context));
                }
                // LPN and case emptiness is tested with CommonMethod.CheckIsNull instead of
                // string.IsNullOrEmpty.
                if (!CommonMethod.CheckIsNull(item.LPN_ID))
                {
                    whereInCommonRule.AppendFormat(" AND INV_LOT_LOC_LPN_CASE.LPN_ID='{0}'", EscapeSqlValue(item.LPN_ID, context));
                }
                if (!CommonMethod.CheckIsNull(item.CASE_ID))
                {
                    whereInCommonRule.AppendFormat(" AND INV_LOT_LOC_LPN_CASE.CASE_ID='{0}'", EscapeSqlValue(item.CASE_ID, context));
                }
                //批次属性
                if (!string.IsNullOrEmpty(item.EXTERNAL_LOT))
                {
                    // For lot attributes, the FST line's value wins and the task header's value is
                    // the fallback; if both are empty, the attribute is unconstrained. For
                    // example, an empty line EXTERNAL_LOT with header value L1 adds AND
                    // LOT_ATTRIBUTE.EXTERNAL_LOT='L1'.
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.EXTERNAL_LOT='{0}'", EscapeSqlValue(item.EXTERNAL_LOT, context));
                }
                else if (!string.IsNullOrEmpty(invCountModel.EXTERNAL_LOT))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.EXTERNAL_LOT='{0}'", EscapeSqlValue(invCountModel.EXTERNAL_LOT, context));
                }

                // Vendor and receipt follow the same line-then-header rule as EXTERNAL_LOT.
                if (!string.IsNullOrEmpty(item.VENDOR_ID))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.VENDOR_ID='{0}'", EscapeSqlValue(item.VENDOR_ID, context));
                }
                else if (!string.IsNullOrEmpty(invCountModel.VENDOR_ID))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.VENDOR_ID='{0}'", EscapeSqlValue(invCountModel.VENDOR_ID, context));
                }

                if (!string.IsNullOrEmpty(item.RECEIPT_ID))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.RECEIPT_ID='{0}'", EscapeSqlValue(item.RECEIPT_ID, context));
                }
                else if (!string.IsNullOrEmpty(invCountModel.RECEIPT_ID))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.RECEIPT_ID='{0}'", EscapeSqlValue(invCountModel.RECEIPT_ID, context));
                }

                // SKU_PROPERTY has no header fallback; only the line's own value filters.
                if (!string.IsNullOrEmpty(item.SKU_PROPERTY))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.SKU_PROPERTY='{0}'", EscapeSqlValue(item.SKU_PROPERTY, context));

                }
                // A date counts as set only when it is non-null and not DateTime.MinValue,
                // matching the MinValue placeholder used for untracked date columns. The literal
                // from StrUtils.DB_ToDate goes into the format without quotes.
                if (item.PRODUCE_DATE != null && item.PRODUCE_DATE != DateTime.MinValue)
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.PRODUCE_DATE={0}", StrUtils.DB_ToDate(item.PRODUCE_DATE, dbFactory.GetDBContext( )));
                }
                else if (invCountModel.PRODUCE_DATE != null && invCountModel.PRODUCE_DATE != DateTime.MinValue)
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.PRODUCE_DATE={0}", StrUtils.DB_ToDate(invCountModel.PRODUCE_DATE, dbFactory.GetDBContext( )));
                }

                if (item.EXPIRE_DATE != null && item.EXPIRE_DATE != DateTime.MinValue)
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.EXPIRE_DATE={0}", StrUtils.DB_ToDate(item.EXPIRE_DATE, dbFactory.GetDBContext( )));
                }
                else if (invCountModel.EXPIRE_DATE != null && invCountModel.EXPIRE_DATE != DateTime.MinValue)
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.EXPIRE_DATE={0}", StrUtils.DB_ToDate(invCountModel.EXPIRE_DATE, dbFactory.GetDBContext( )));
                }
				// LOT_ATTR01 to LOT_ATTR25 are text attributes that follow the line-then-header
				// rule one by one.
				if (!string.IsNullOrEmpty(item.LOT_ATTR01))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR01='{0}'", EscapeSqlValue(item.LOT_ATTR01, context));
                }
                else if(!string.IsNullOrEmpty(invCountModel.LOT_ATTR01))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR01='{0}'", EscapeSqlValue(invCountModel.LOT_ATTR01, context));
                }

                if (!string.IsNullOrEmpty(item.LOT_ATTR02))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR02='{0}'", EscapeSqlValue(item.LOT_ATTR02, context));
                }
                else if (!string.IsNullOrEmpty(invCountModel.LOT_ATTR02))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR02='{0}'", EscapeSqlValue(invCountModel.LOT_ATTR02, context));
                }

                if (!string.IsNullOrEmpty(item.LOT_ATTR03))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR03='{0}'", EscapeSqlValue(item.LOT_ATTR03, context));
                }
                else if (!string.IsNullOrEmpty(invCountModel.LOT_ATTR03))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR03='{0}'", EscapeSqlValue(invCountModel.LOT_ATTR03, context));
                }
                if (!string.IsNullOrEmpty(item.LOT_ATTR04))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR04='{0}'", EscapeSqlValue(item.LOT_ATTR04, context));
                }
                else if (!string.IsNullOrEmpty(invCountModel.LOT_ATTR04))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR04='{0}'", EscapeSqlValue(invCountModel.LOT_ATTR04, context));
                }

                if (!string.IsNullOrEmpty(item.LOT_ATTR05))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR05='{0}'", EscapeSqlValue(item.LOT_ATTR05, context));
                }
                else if (!string.IsNullOrEmpty(invCountModel.LOT_ATTR05))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR05='{0}'", EscapeSqlValue(invCountModel.LOT_ATTR05, context));
                }

                if (!string.IsNullOrEmpty(item.LOT_ATTR06))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR06='{0}'", EscapeSqlValue(item.LOT_ATTR06, context));
                }
                else if (!string.IsNullOrEmpty(invCountModel.LOT_ATTR06))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR06='{0}'", EscapeSqlValue(invCountModel.LOT_ATTR06, context));
                }
                if (!string.IsNullOrEmpty(item.LOT_ATTR07))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR07='{0}'", EscapeSqlValue(item.LOT_ATTR07, context));
                }
                else if (!string.IsNullOrEmpty(invCountModel.LOT_ATTR07))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR07='{0}'", EscapeSqlValue(invCountModel.LOT_ATTR07, context));
                }

                if (!string.IsNullOrEmpty(item.LOT_ATTR08))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR08='{0}'", EscapeSqlValue(item.LOT_ATTR08, context));
                }
                else if (!string.IsNullOrEmpty(invCountModel.LOT_ATTR08))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR08='{0}'", EscapeSqlValue(invCountModel.LOT_ATTR08, context));
                }

                if (!string.IsNullOrEmpty(item.LOT_ATTR09))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR09='{0}'", EscapeSqlValue(item.LOT_ATTR09, context));
                }
                else if (!string.IsNullOrEmpty(invCountModel.LOT_ATTR09))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR09='{0}'", EscapeSqlValue(invCountModel.LOT_ATTR09, context));
                }

                if (!string.IsNullOrEmpty(item.LOT_ATTR10))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR10='{0}'", EscapeSqlValue(item.LOT_ATTR10, context));
                }
                else if (!string.IsNullOrEmpty(invCountModel.LOT_ATTR10))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR10='{0}'", EscapeSqlValue(invCountModel.LOT_ATTR10, context));
                }
                if (!string.IsNullOrEmpty(item.LOT_ATTR11))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR11='{0}'", EscapeSqlValue(item.LOT_ATTR11, context));
                }
                else if (!string.IsNullOrEmpty(invCountModel.LOT_ATTR11))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR11='{0}'", EscapeSqlValue(invCountModel.LOT_ATTR11, context));
                }

                if (!string.IsNullOrEmpty(item.LOT_ATTR12))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR12='{0}'", EscapeSqlValue(item.LOT_ATTR12, context));
                }
                else if (!string.IsNullOrEmpty(invCountModel.LOT_ATTR12))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR12='{0}'", EscapeSqlValue(invCountModel.LOT_ATTR12, context));
                }

                if (!string.IsNullOrEmpty(item.LOT_ATTR13))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR13='{0}'", EscapeSqlValue(item.LOT_ATTR13, context));
                }
                else if (!string.IsNullOrEmpty(invCountModel.LOT_ATTR13))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR13='{0}'", EscapeSqlValue(invCountModel.LOT_ATTR13, context));
                }

                if (!string.IsNullOrEmpty(item.LOT_ATTR14))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR14='{0}'", EscapeSqlValue(item.LOT_ATTR14, context));
                }
                else if (!string.IsNullOrEmpty(invCountModel.LOT_ATTR14))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR14='{0}'", EscapeSqlValue(invCountModel.LOT_ATTR14, context));
                }

                if (!string.IsNullOrEmpty(item.LOT_ATTR15))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR15='{0}'", EscapeSqlValue(item.LOT_ATTR15, context));
                }
                else if (!string.IsNullOrEmpty(invCountModel.LOT_ATTR15))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR15='{0}'", EscapeSqlValue(invCountModel.LOT_ATTR15, context));
                }
                if (!string.IsNullOrEmpty(item.LOT_ATTR16))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR16='{0}'", EscapeSqlValue(item.LOT_ATTR16, context));
                }
                else if (!string.IsNullOrEmpty(invCountModel.LOT_ATTR16))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR16='{0}'", EscapeSqlValue(invCountModel.LOT_ATTR16, context));
                }
                if (!string.IsNullOrEmpty(item.LOT_ATTR17))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR17='{0}'", EscapeSqlValue(item.LOT_ATTR17, context));
                }
                else if (!string.IsNullOrEmpty(invCountModel.LOT_ATTR17))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR17='{0}'", EscapeSqlValue(invCountModel.LOT_ATTR17, context));
                }
                if (!string.IsNullOrEmpty(item.LOT_ATTR18))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR18='{0}'", EscapeSqlValue(item.LOT_ATTR18, context));
                }
                else if (!string.IsNullOrEmpty(invCountModel.LOT_ATTR18))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR18='{0}'", EscapeSqlValue(invCountModel.LOT_ATTR18, context));
                }
                if (!string.IsNullOrEmpty(item.LOT_ATTR19))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR19='{0}'", EscapeSqlValue(item.LOT_ATTR19, context));
                }
                else if (!string.IsNullOrEmpty(invCountModel.LOT_ATTR19))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR19='{0}'", EscapeSqlValue(invCountModel.LOT_ATTR19, context));
                }
                if (!string.IsNullOrEmpty(item.LOT_ATTR20))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR20='{0}'", EscapeSqlValue(item.LOT_ATTR20, context));
                }
                else if (!string.IsNullOrEmpty(invCountModel.LOT_ATTR20))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR20='{0}'", EscapeSqlValue(invCountModel.LOT_ATTR20, context));
                }
                if (!string.IsNullOrEmpty(item.LOT_ATTR21))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR21='{0}'", EscapeSqlValue(item.LOT_ATTR21, context));
                }
                else if (!string.IsNullOrEmpty(invCountModel.LOT_ATTR21))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR21='{0}'", EscapeSqlValue(invCountModel.LOT_ATTR21, context));
                }
                if (!string.IsNullOrEmpty(item.LOT_ATTR22))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR22='{0}'", EscapeSqlValue(item.LOT_ATTR22, context));
                }
                else if (!string.IsNullOrEmpty(invCountModel.LOT_ATTR22))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR22='{0}'", EscapeSqlValue(invCountModel.LOT_ATTR22, context));
                }
                if (!string.IsNullOrEmpty(item.LOT_ATTR23))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR23='{0}'", EscapeSqlValue(item.LOT_ATTR23, context));
                }
                else if (!string.IsNullOrEmpty(invCountModel.LOT_ATTR23))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR23='{0}'", EscapeSqlValue(invCountModel.LOT_ATTR23, context));
                }
                if (!string.IsNullOrEmpty(item.LOT_ATTR24))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR24='{0}'", EscapeSqlValue(item.LOT_ATTR24, context));
                }
                else if (!string.IsNullOrEmpty(invCountModel.LOT_ATTR24))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR24='{0}'", EscapeSqlValue(invCountModel.LOT_ATTR24, context));
                }
                if (!string.IsNullOrEmpty(item.LOT_ATTR25))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR25='{0}'", EscapeSqlValue(item.LOT_ATTR25, context));
                }
                else if (!string.IsNullOrEmpty(invCountModel.LOT_ATTR25))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR25='{0}'", EscapeSqlValue(invCountModel.LOT_ATTR25, context));
                }
                // LOT_ATTR26 and LOT_ATTR27 are dates and are handled like PRODUCE_DATE, with
                // MinValue meaning unset.
                if (item.LOT_ATTR26 != null && item.LOT_ATTR26 != DateTime.MinValue)
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR26={0}", StrUtils.DB_ToDate(item.LOT_ATTR26, dbFactory.GetDBContext( )));
                }
                else if (invCountModel.LOT_ATTR26 != null && invCountModel.LOT_ATTR26 != DateTime.MinValue)
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR26={0}", StrUtils.DB_ToDate(invCountModel.LOT_ATTR26, dbFactory.GetDBContext( )));
                }

                if (item.LOT_ATTR27 != null && item.LOT_ATTR27 != DateTime.MinValue)
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR27={0}", StrUtils.DB_ToDate(item.LOT_ATTR27, dbFactory.GetDBContext( )));
                }
                else if (invCountModel.LOT_ATTR27 != null && invCountModel.LOT_ATTR27 != DateTime.MinValue)
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR27={0}", StrUtils.DB_ToDate(invCountModel.LOT_ATTR27, dbFactory.GetDBContext( )));
                }

                // LOT_ATTR28 to LOT_ATTR30 are numeric. Only values greater than zero filter, so 0
                // means unconstrained, and the number is written inside quotes by AppendFormat
                // without EscapeSqlValue.
                if (item.LOT_ATTR28 != null && item.LOT_ATTR28 > 0)
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR28='{0}'", item.LOT_ATTR28);
                }
                else if (invCountModel.LOT_ATTR28 != null && invCountModel.LOT_ATTR28 > 0)
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR28='{0}'", invCountModel.LOT_ATTR28);
                }

                if (item.LOT_ATTR29 != null && item.LOT_ATTR29 > 0)
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR29='{0}'", item.LOT_ATTR29);
                }
                else if (invCountModel.LOT_ATTR29 != null && invCountModel.LOT_ATTR29 > 0)
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR29='{0}'", invCountModel.LOT_ATTR29);
                }

                if (item.LOT_ATTR30 != null && item.LOT_ATTR30 > 0)
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR30='{0}'", item.LOT_ATTR30);
                }
                else if (invCountModel.LOT_ATTR30 != null && invCountModel.LOT_ATTR30 > 0)
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR30='{0}'", invCountModel.LOT_ATTR30);
                }

                //增加工厂跟库存地点作为匹配条件
                if (!string.IsNullOrEmpty(item.FACTORY_CODE))
                {
                    // Factory code and storage location close the where fragment, using the same
                    // line-then-header rule.
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.FACTORY_CODE='{0}'", EscapeSqlValue(item.FACTORY_CODE, context));
                }
                else if (!string.IsNullOrEmpty(invCountModel.FACTORY_CODE))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.FACTORY_CODE='{0}'", EscapeSqlValue(invCountModel.FACTORY_CODE, context));
                }
                if (!string.IsNullOrEmpty(item.STORAGE_LOCATION))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.STORAGE_LOCATION='{0}'", EscapeSqlValue(item.STORAGE_LOCATION, context));
                }
                else if (!string.IsNullOrEmpty(invCountModel.STORAGE_LOCATION))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.STORAGE_LOCATION='{0}'", EscapeSqlValue(invCountModel.STORAGE_LOCATION, context));
                }
                else if (!string.IsNullOrEmpty(invCountModel.VENDOR_ID))
                {
                    whereInCommonRule.AppendFormat(" AND LOT_ATTRIBUTE.VENDOR_ID='{0}'",EscapeSqlValue(invCountModel.VENDOR_ID, context));
                }
                // @ORDERBY@ is removed, so the template imposes no ordering. Mapped rows, and the
                // LINE_IDs they receive within one FST line, follow whatever order the database
                // returns. After the first iteration this replace finds nothing.
                countQuerySql = countQuerySql.Replace("@ORDERBY@", string.Empty);
                // Unless the header's IS_INV_INVENTORY is "Y", only inventory rows with positive
                // INV_QTY match. With "Y", zero-quantity rows can also produce REC lines.
                if (invCountModel.IS_INV_INVENTORY != "Y")
                {
                    whereInCommonRule.Append(" AND INV_LOT_LOC_LPN_CASE.INV_QTY>0 ");
                }
                // The same where fragment feeds two templates: the inventory query run now, and
                // the countInvSql text stored in secInventroyByInvcountSql.
                string query = countQuerySql.Replace( "@CONDITIONWHERE@" , whereInCommonRule.ToString( ) );
                secInventroyByInvcountSql.Add(countInvSql.Replace("@CONDITIONWHERE@", whereInCommonRule.ToString()));
                #endregion
                // The raw SQL result is mapped straight onto InventoryDTO by column alias, which
                // is why every selected column above keeps a fixed alias.
                var invs = dbFactory.GetDBContext().Database.SqlQuery<InventoryDTO>(query).ToList();
                // Quantity per case at pack level "3" of the line's pack; it sets CASE_LEVEL_QTY
                // and is used to derive INV_CASE_QTY.
                decimal packCaseQty = CommonMethod.GetPackQtyByPackLevel(packrep, item.PACK_ID, "3");
                // No matching inventory: the FST line itself becomes the REC line through
                // GenerateRecDetail, marked neither added nor differing.
                if (invs == null || !invs.Any())
                    {
                    // GenerateRecDetail receives the current lpn, which is incremented after the
                    // Add.
                    inv_count_detail countDetails = GenerateRecDetail(invCountModel, lpn, item);
                    countDetails.IS_ADD = "N";
                    countDetails.IS_DIFF = "N";
                    countDetails.CASE_LEVEL_QTY = packCaseQty;
                    // Only whole cases count. For example, INV_QTY 25 with 12 per case gives 25 /
                    // 12 = 2.08, truncated to 2. The division goes through
                    // CommonMethod.GetDecDivide.
                    countDetails.INV_CASE_QTY = Math.Truncate(CommonMethod.GetDecDivide(item.INV_QTY, packCaseQty));
                    // With no inventory to compare against, the FST line's own INV_QTY is kept as
                    // the original quantity.
                    countDetails.ORIGINAL_INV_QTY = item.INV_QTY;
                    // AutoFillModelData runs before SetDeviceTaskRelated, so the rule's
                    // device-task settings are applied after the generic fill.
                    CommonMethod.AutoFillModelData(countDetails, uow);
                    SetDeviceTaskRelated(countDetails, rule);
                    newInvDetails.Add(countDetails);
                    lpn++;
                    }
                else
                    {
                    var detailsList = new List<inv_count_detail>();
                    // Each inventory row becomes one REC line carrying the row's quantities and
                    // lot fields; the assignments below add task, line and FST-copied values.
                    WmsAutoMapper.Mapper.Map(invs, detailsList);
                    foreach (var countDetails in detailsList)
                        {
                        //全新sku一次只有一个barcode,可以从第一盘盘点单里面拿，已经上架的老sku根据skuid获取barcode
                        if (string.IsNullOrEmpty(item.B_UDF1))
                            {
                            // Barcode lookup keyed by SKU and owner; a missing barcode row leaves
                            // B_UDF1 null through the null-conditional access.
                            sku_barcode bar = skuBarcodeRep.GetByID(item.SKU_ID, item.OWNER_ID);
                            countDetails.B_UDF1 = bar?.B_UDF1;
                            }
                        else
                            {
                            // A barcode already on the FST line is reused as is.
                            countDetails.B_UDF1 = item.B_UDF1;
                            }
                        countDetails.INVCOUNT_ID = invCountId;
                        // Takes the running LINE_ID; lpn is incremented after the line is added at
                        // the end of this loop body.
                        countDetails.LINE_ID = lpn;
                        countDetails.INVCOUNT_STATUS_SC = CommonStatus.New;
                        // Type "REC" with status New separates these lines from the FST lines they
                        // come from.
                        countDetails.INVCOUNT_DETAIL_TYPE = "REC";
                        countDetails.UOM_ID = item.UOM_ID;
                        countDetails.EA_UOM_ID = item.EA_UOM_ID;
                        countDetails.PACK_QTY = item.PACK_QTY;
                        // Assignment fields are copied from the task header, not from the FST
                        // line.
                        countDetails.ASSIGN_BY = invCountModel.ASSIGN_BY;
                        countDetails.ASSIGN_DATE = invCountModel.ASSIGN_DATE;
                        countDetails.IS_ADD = "N";
                        countDetails.IS_DIFF = "N";
                        countDetails.IS_WITHOUT_OVERAGE = "N";
                        // The IC_DUDF fields and IC_REMARK are copied from the FST line, but
                        // IC_REMARK is cleared a few lines below, so REC lines built from
                        // inventory end up with no remark.
                        countDetails.IC_DUDF1 = item.IC_DUDF1;
                        countDetails.IC_DUDF2 = item.IC_DUDF2;
                        countDetails.IC_DUDF3 = item.IC_DUDF3;
                        countDetails.IC_DUDF4 = item.IC_DUDF4;
                        countDetails.IC_DUDF5 = item.IC_DUDF5;
                        countDetails.IC_DUDF6 = item.IC_DUDF6;
                        countDetails.IC_DUDF7 = item.IC_DUDF7;
                        countDetails.IC_DUDF8 = item.IC_DUDF8;
                        countDetails.IC_DUDF9 = item.IC_DUDF9;
                        countDetails.IC_DUDF10 = item.IC_DUDF10;
                        countDetails.IC_REMARK = item.IC_REMARK;
                        // VENDOR_ID is overwritten with the FST line's value, replacing whatever
                        // the inventory row mapped.
                        countDetails.VENDOR_ID = item.VENDOR_ID;
                        countDetails.CASE_LEVEL_QTY = packCaseQty;
                        // INV_CASE_QTY here uses the inventory row's quantity, not the FST line's,
                        // and ORIGINAL_INV_QTY snapshots that same inventory quantity.
                        countDetails.INV_CASE_QTY = Math.Truncate(CommonMethod.GetDecDivide(countDetails.INV_QTY, packCaseQty));
                        countDetails.ORIGINAL_INV_QTY = countDetails.INV_QTY;
                        // A blank SKU_PROPERTY falls back to skuPropertyDefaultValue, a member of
                        // this class.
                        countDetails.SKU_PROPERTY = string.IsNullOrEmpty(countDetails.SKU_PROPERTY) ? skuPropertyDefaultValue : countDetails.SKU_PROPERTY;
                        // Remark and difference reason are reset so the recount starts with no
                        // result text.
                        countDetails.IC_REMARK = null;
                        countDetails.INV_COUNT_DIFF_REASON = null;
                        CommonMethod.AutoFillModelData(countDetails,uow);
                        // Clearing these after AutoFillModelData guarantees that the REC line has
                        // no counter or count date, whatever the fill set.
                        countDetails.COUNTED_BY = null;
                        countDetails.COUNTED_DATE = null;
                        SetDeviceTaskRelated(countDetails, rule);
                        // Only applies when the rule holds inventory. The FST line's AVAILABLE_QTY
                        // is added to each mapped line's own value, so an FST line matching three
                        // inventory rows adds its quantity to all three.
                        if(isInHoldInv)
                        countDetails.AVAILABLE_QTY += item.AVAILABLE_QTY;
                        // Every REC line is added, including duplicates across FST lines that
                        // match the same inventory row.
                        newInvDetails.Add(countDetails);
                        lpn++;
                        }
                    }
                }
            #endregion
            // Runs between the two passes, so newInvDetails holds only the REC lines from FST
            // lines with IS_WITHOUT_OVERAGE "N".
            HoldSecInvs(dbFactory.GetDBContext(), invHoldService, rule, countRuleDetails, newInvDetails);
            // Second pass: FST lines whose IS_WITHOUT_OVERAGE is not "N", narrowed by the same
            // IS_DIFF and caller filters as the first pass.
            var secondCountDetails = icdr.GetQueryableByQuery( q => q.INVCOUNT_ID == invCountId && q.INVCOUNT_DETAIL_TYPE == "FST" && q.IS_WITHOUT_OVERAGE != "N" );
            if ( !log ) secondCountDetails = secondCountDetails.Where( n => n.IS_DIFF == "Y" );
            if ( detailFilter != null ) secondCountDetails = secondCountDetails.Where( detailFilter );
            var secInventroyByInvcountList =  secondCountDetails.ToList();
            // count now also includes this pass's selection, taken before GetGenerateRECDetails.
            count += secInventroyByInvcountList.Count;
            CheckInvCountDetailCanRCounting( secInventroyByInvcountList );
            // The firstCountDetails variable is reused for the second selection after the same
            // check and generation steps as the first pass.
            firstCountDetails = GetGenerateRECDetails( secInventroyByInvcountList, log );
            SetRECGenerated( firstCountDetails );
            // These lines are not matched against inventory; each becomes a single REC copy.
            foreach ( var item in firstCountDetails )
                {
                decimal packCaseQty = CommonMethod.GetPackQtyByPackLevel( packrep , item.PACK_ID , "3" );
                inv_count_detail countDetails = GenerateRecDetail( invCountModel , lpn , item );
                // Marked added and differing, unlike the first-pass copies made when no inventory
                // matched.
                countDetails.IS_ADD = "Y";
                countDetails.IS_DIFF = "Y";
                countDetails.CASE_LEVEL_QTY = packCaseQty;
                // Case quantity and original quantity come from the FST line's INV_QTY, as in the
                // no-inventory branch.
                countDetails.INV_CASE_QTY = Math.Truncate( CommonMethod.GetDecDivide( item.INV_QTY , packCaseQty ) );
                countDetails.ORIGINAL_INV_QTY = item.INV_QTY;
                CommonMethod.AutoFillModelData( countDetails , uow );
                SetDeviceTaskRelated( countDetails , rule );
                newInvDetails.Add( countDetails );
                lpn++;
                }
            #endregion

            // Runs on the combined list, using the owner cache and the rule, before the checks, so
            // the checks see its result.
            FilterSkusByRule( uow.Resolve<CacheOwnerInfo>(), rule, newInvDetails );
            // Receives the number of selected FST lines, the generated lines and log together.
            CheckHasDiffInvCountDetail(count, newInvDetails, log);
            // Validates the final list just before generation and insertion.
            CheckInvCountDetails(newInvDetails);

            // The order matters: the builder's Generate works on the list before
            // CreateInvCountDetail persists it.
            GenerateInvCountDetailBuilder.CreateInstance(uow,invCountModel,newInvDetails).Generate();
            CreateInvCountDetail( newInvDetails );
            // The header status is set only after the lines are created; AutoFillModelData with
            // true and then UpdateInvCount stage the header change.
            invCountModel.INVCOUNT_STATUS_SC = InvCountStatus.RCReleased;
            AutoFillModelData( invCountModel , true );
            UpdateInvCount( invCountModel );
            // Takes the first RCReleased status row of the task. Indexing [0] throws
            // ArgumentOutOfRangeException when no such row exists, so that row must exist by this
            // point.
            inv_count_status status = ict.GetByQuery( q => q.ORDER_ID == invCountId && q.STATUS == InvCountStatus.RCReleased ).ToList( )[ 0 ];
            // The begin and end execution times are both set to the same moment.
            status.EXECUTE_B_DATE = DateTime.Now;
            status.EXECUTE_E_DATE = DateTime.Now;
            AutoFillModelData( status , true );
            ict.Update( status );
            // Records the operation against the task ID in the COUNT module.
            this._operationLogProcessor.Log( new OperationInfo( )
                {
                BussnessId = invCountId ,
                OperationModule = OperationModule.COUNT ,
                Operation = OperationLog.Operation.NewRECCountDetail ,
                } );
            // The message tool comes from pubunity; it builds the event record now and sends it
            // after commit.
            MessageTool messageTool = pubunity.Resolve<MessageTool>();
            // The transaction is opened on _punitOfWork's DbContext. Inside it the event record is
            // staged, pUOW is committed, and only then is the transaction committed.
            using ( var tran = ( (DbContext)_punitOfWork.DataContext ).Database.BeginTransaction( ) )
            {
                try
                {
                    // The event record has source "WMS", the description of
                    // IN_POST_INVCOUNT_CREATE_REC resolved through C.R, and a key pairing the task
                    // ID with the warehouse ID from CommonMethod.GetWhGid.
                    uow2.Insert( messageTool.GenerateEventLog( "WMS" ,
                                                               C.R( StandardPostEventCode.IN_POST_INVCOUNT_CREATE_REC
                                                                                        .GetDescription( ) ) ,
                                                               new qj<string , string >( invCountId ,
                                                                                         CommonMethod.GetWhGid( uow ) ) ,
                                                               invCountId ) );
                    // uow2 only pushes its insert into the unit of work; pUOW.Commit(true) then
                    // saves the changes, and tran.Commit makes them durable.
                    uow2.OnlyCommitToUnitOfWork( );
                    pUOW.Commit( true );
                    tran.Commit( );
                    // Sending happens after tran.Commit. An exception while sending still reaches
                    // the catch below and is rethrown.
                    messageTool.SendEventLog( uow , null );
                }
                catch ( Exception )
                {
                    // A failed Rollback is only logged at debug level, so it cannot replace the
                    // original exception.
                    try
                    {
                        tran.Rollback( );
                    }
                    catch ( Exception e )
                    {
                        LogEx.LogDebug( e.Message );
                    }
                    // A bare throw rethrows the original exception with its stack trace intact.
                    throw;
                }
}
}
        #endregion
}
}
