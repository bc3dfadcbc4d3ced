/*
 * Sets or releases one of three text flags on a receipt, stored as entries in the receipt's R_UDF9
 * user field. Exceute and Cancel run the same steps and differ only in IsForward. Init registers
 * the receipt and parses R_UDF9 into flagInfos. The checks then reject a missing receipt, an
 * unknown flag, or a repeated or conflicting operation, after which UpdateFlag edits the list in
 * memory and SaveFlag rewrites the field and commits. SetFlag must be called first, because every
 * check reads the flag field.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SCM.WMS7.Service.Common.Processor.Customized.TorleRo
{
    public class ReceiptSignFlagProcessor : IRequestProcessor<string>, IRequestCancelProcessor<string>
    {
        /// <summary>
        /// The only flag values CheckFlag accepts.
        /// </summary>
        public class Udf9Flag{
            public const string Hold = "HOLD";
            public const string Urgent = "URGENT";
            public const string MustGo = "MUST GO";
        }
        /// <summary>
        /// One parsed R_UDF9 entry, written as prefix plus flag, a comma and a date, where the
        /// prefix 加 means set and 解 means released.
        /// </summary>
        private class Udf9FlagInfo
        {
            /// <summary>
            /// True when the entry text begins with 加, false otherwise.
            /// </summary>
            public bool IsForward
            {
                get;
                set;
            }
            public string Flag
            {
                get;
                set;
            }
            /// <summary>
            ///  上一次操作的时间
            /// </summary>
            public DateTime FlagDate
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Only flags listed here may sit beside another flag. Both have group 1, so HOLD and
        /// URGENT can coexist, while MUST GO, which has no group, conflicts with any other entry.
        /// </summary>
        private static readonly Dictionary<string, int> flagGroup = new Dictionary<string, int>()
        {
            {Udf9Flag.Hold, 1},
            {Udf9Flag.Urgent, 1},
        };
        /// <summary>
        /// 标识的分割符（;=>List)
        /// </summary>
        private const string MutliFlagSeparator=";";
        private IWmsWorkContext unity;
        private UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> unitOfWork;
        private CrudRepositoryBase repo;
        private SCM.WMS7.DTO.Other.ReceiptRelatedData relatedData;
        private IList<Udf9FlagInfo> flagInfos;
        private string flag;
        private bool isForward;

        public ReceiptSignFlagProcessor(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.unitOfWork = unity.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.relatedData = new SCM.WMS7.DTO.Other.ReceiptRelatedData(this.repo);
        }
        
        /// <summary>
        /// The value stays in the field across later Exceute or Cancel calls until it is set again.
        /// </summary>
        public void SetFlag(string flag)
        {
            this.flag = flag;
        }
        /// <summary>
        /// IsForward is assigned before Init so that the checks compare against the requested
        /// direction.
        /// </summary>
        public void Exceute(string receiptId)
        {
            this.IsForward = true;
            Init(receiptId);
            CheckExist();
            CheckFlag();
            CheckForword();
            UpdateFlag();
            SaveFlag();
        }
        /// <summary>
        /// For example, with R_UDF9 "加HOLD,d1" and flag HOLD, the directions differ, so CheckFlag
        /// passes and SaveFlag writes "解HOLD,&lt;today&gt;,&lt;d1&gt;".
        /// </summary>
        public void Cancel(string receiptId)
        {
            this.IsForward = false;
            Init(receiptId);
            CheckExist();
            CheckFlag();
            CheckForword();
            UpdateFlag();
            SaveFlag();
        }
        /// <summary>
        /// IsHold reads flagInfos, which stays null until this runs, and Receipt and ReceiptUdf
        /// depend on the registration done here.
        /// </summary>
        public void Init(string receiptId)
        {
            relatedData.Register(receiptId);
            DecomposeFlag();

        }
        /// <summary>
        /// True only while a HOLD entry is in the set state; a released HOLD entry does not count.
        /// </summary>
        public bool IsHold
        {
            get
            {
                return flagInfos.Any(flagInfo => flagInfo.IsForward && flagInfo.Flag == Udf9Flag.Hold);
            }
        }
        /// <summary>
        /// Rebuilds flagInfos on every call and leaves it empty when the field is blank or no
        /// receipt is registered.
        /// </summary>
        private void DecomposeFlag()
        {
            flagInfos=new List<Udf9FlagInfo>();
            if (string.IsNullOrEmpty(ReceiptUdf?.R_UDF9))
                return;
            if (!relatedData.IsRegistered)
                return;
            foreach(var f in ReceiptUdf.R_UDF9.Split(new string[]{MutliFlagSeparator},StringSplitOptions.RemoveEmptyEntries))
            {
                Udf9FlagInfo flagInfo = new Udf9FlagInfo();
                var fInfo = f.Split(',');
                // Any other leading text, including 解, marks the entry as released.
                flagInfo.IsForward = fInfo[0].StartsWith("加");
                //去除加标识
                flagInfo.Flag = fInfo[0].Replace(GetForwardName(flagInfo.IsForward), string.Empty);
                DateTime date = DateTime.Now;
                // Only the second comma-separated part is parsed. For a released entry this is its
                // last save date, and its trailing date is not read.
                DateTime.TryParse(fInfo[1], out date);
                flagInfo.FlagDate = date;

                flagInfos.Add(flagInfo);
            }
        }
        //操作标识
        private void UpdateFlag()
        {
            // Matches by flag name alone. Cancel reaches here only after CheckForword has found a
            // match, so only Exceute adds an entry. An existing entry keeps its FlagDate and only
            // its direction changes.
            var finded = flagInfos.FirstOrDefault(n => n.Flag == this.flag);
            if (finded == null)
            {
                //立标识(加标识)或第一次操作(解标识)
                flagInfos.Add(new Udf9FlagInfo() { Flag = this.flag, IsForward = this.IsForward, FlagDate = DateTime.Now });
            }
            else
            {
                //已操作过标识，仅当前操作行为
                finded.IsForward = this.IsForward;
            }
        }
        //保存标识
        private void SaveFlag()
        {
            // Every entry is rewritten with today's date, and a released entry also appends its
            // FlagDate. The list cannot be empty here, because UpdateFlag always found or added an
            // entry, so cutting the last character removes only the trailing separator.
            ReceiptUdf.R_UDF9 = flagInfos.Aggregate(new StringBuilder(), (sb, flagInfo) =>
             {
                 sb.Append(string.Format("{0}{1},{2}", GetForwardName(flagInfo.IsForward), flagInfo.Flag, DateTime.Now.ToDate("-")));
                 if (!flagInfo.IsForward)
                 {
                     sb.Append(string.Format(",{0}", flagInfo.FlagDate.ToDate("-")));
                 }
                 sb.Append(MutliFlagSeparator);
                 return sb;
             }, sb => sb.ToString(0, sb.Length - 1));
            repo.Update(ReceiptUdf);
            // Reached only if every check passed, so a failed check leaves R_UDF9 unchanged.
            unitOfWork.Commit(true);
        }

        private void CheckExist() { 
            if(Receipt == null)
                throw new BusinessException(string.Format(C.R("Processor_Customized_Jalvovik_000005"), C.R("RECEIPT_ID"), relatedData.OrderId));
        }
        private void CheckFlag()
        {
            if (string.IsNullOrEmpty(this.flag))
            {
                throw new BusinessException(C.R("Processor_Customized_TorleRo_000037"));
            }
            // Rejects anything other than the three Udf9Flag values.
            if (flag.IsNotIn(Udf9Flag.Hold, Udf9Flag.MustGo, Udf9Flag.Urgent))
            {
                throw new BusinessException(C.R("Processor_Customized_TorleRo_000038")+":"+flag);
            }
            // When there are no entries yet, any valid flag passes here; a Cancel is then rejected
            // by CheckForword.
            if (flagInfos.Count > 0)
            {
                var lastFlagInfo = flagInfos.FirstOrDefault(n => n.Flag == this.flag);
                //有相同的标识
                if (lastFlagInfo != null)
                {
                    // Repeating the current direction, such as setting HOLD while 加HOLD exists, is
                    // rejected. A released entry can be set again.
                    if (lastFlagInfo.IsForward == this.IsForward)
                    {
                        //操作的行为相同
                        throw new BusinessException(string.Format(C.R("Processor_Customized_TorleRo_000039"), C.R("RECEIPT_ID"), Receipt.RECEIPT_ID, GetForwardName(lastFlagInfo.IsForward), lastFlagInfo.Flag));
                    }


                }
                else if (flagGroup.ContainsKey(this.flag) && flagGroup.ContainsKey(flagInfos.First().Flag))
                {
                    //有相同组名标识
                    lastFlagInfo = flagInfos.First();
                    // Only the first entry is compared with the requested flag.
                    int groupFlag = flagGroup[this.flag];
                    int lastGroupFlag = flagGroup[lastFlagInfo.Flag];

                    if (groupFlag != lastGroupFlag)
                    {
                        throw new BusinessException(string.Format(C.R("Processor_Customized_TorleRo_000039"), C.R("RECEIPT_ID"), Receipt.RECEIPT_ID, GetForwardName(lastFlagInfo.IsForward), lastFlagInfo.Flag));
                    }
                }

                else
                {
                    // A flag outside the groups is involved, and released entries count too. For
                    // example, MUST GO cannot be set while any HOLD entry exists.
                    lastFlagInfo = flagInfos.First();
                    throw new BusinessException(string.Format(C.R("{0}[{1}]已操作{2}{3}"), C.R("RECEIPT_ID"), Receipt.RECEIPT_ID, GetForwardName(lastFlagInfo.IsForward), lastFlagInfo.Flag));
                }
            }
        }
        private void CheckForword()
        {
            //加标识不需要检测弹出标识
            if (IsForward)
                return;
            // Releasing needs an existing entry for this flag. The error message shows the set
            // prefix.
            if (!flagInfos.Any(n => n.Flag == flag))
            {
                throw new BusinessException(string.Format(C.R("Processor_Customized_TorleRo_000040"), GetForwardName(!IsForward), flag));
            }
        }
        /// <summary>
        /// Gives the prefix used both when building entries and in error messages.
        /// </summary>
        private string GetForwardName(bool forword)
        {
            if (!forword)
                return "解";
            return "加";
        }
        public SCM.WMS7.Model.Models.receipt Receipt
        {
            get
            {
                return relatedData.GetOrder();
            }
        }
        public SCM.WMS7.Model.Models.receipt_udf ReceiptUdf
        {
            get
            {
                return relatedData.GetUdf();
            }
        }
        /// <summary>
        /// Only Exceute and Cancel assign this.
        /// </summary>
        public bool IsForward
        {
            get
            {
                return isForward;
            }
            private set
            {
                isForward = value;
            }
        }
    }
}
