/*
 * Checks a fixed-layout GS1 serial string and splits it into named fields. The caller calls
 * SetParam with the serial, which clears both rules, then SetSkuRule, then GS1SerialAnalysis. The
 * layout table is built on the first analysis and kept for the life of the instance. Analysis
 * checks the length and the fixed-position values first, then looks up the 13-character SKU
 * barcode among the SKU's barcodes. Finally it copies every named field into a SerialEntity by
 * matching property names.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.WebUI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.Serial
{
    public class GS1SerialAnalysisService
    {
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase _crud;
        private Quantum.FrameWorkCore.EFEx.UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> _unitofWork;
        private Quantum.Framework.IWmsWorkContext _unity;
        public GS1SerialAnalysisService(Quantum.FrameWorkCore.EFEx.CrudRepositoryBase crud, Quantum.FrameWorkCore.EFEx.UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> unitOfWork, Quantum.Framework.IWmsWorkContext unity)
        {
            _crud = crud;
            _unitofWork = unitOfWork;
            _unity = unity;
        }

        private SCM.WMS7.Model.Models.serial_rule _serialModel;
        private SCM.WMS7.Model.Models.sku_rule _skuRule;
        private List<GS1SerialFormat> _gs1SerialFormat;
        private string _serialNo;
        /// <summary>
        /// 设置参数
        /// </summary>
        /// <param name="serialNo"></param>
        public void SetParam(string serialNo)
        {
            _serialNo = serialNo;
            // Reset clears the SKU and serial rules, so SetSkuRule and SetSerialRule must follow
            // SetParam. The layout table is not cleared.
            Reset();
        }
        /// <summary>
        /// 重置
        /// </summary>
        private void Reset()
        {
            _skuRule = null;
            _serialModel = null;
        }
        /// <summary>
        /// serial_rule
        /// </summary>
        /// <param name="serialModel"></param>
        public void SetSerialRule(SCM.WMS7.Model.Models.serial_rule serialModel)
        {
            _serialModel = serialModel;
        }
        /// <summary>
        /// sku_rule
        /// </summary>
        /// <param name="skuRule"></param>
        public void SetSkuRule(SCM.WMS7.Model.Models.sku_rule skuRule)
        {
            _skuRule = skuRule;
        }
        /// <summary>
        /// Parses the serial set by SetParam: the format is checked first, then the SKU barcode part
        /// against the SKU's barcodes, and the parsed fields are returned.
        /// </summary>
        public SCM.WMS7.DTO.Query.SerialEntity GS1SerialAnalysis()
        {
            // The layout is fixed and built once per instance, so later serials reuse the same
            // list.
            _gs1SerialFormat = _gs1SerialFormat ?? InitGS1SerialFormat();
            CheckSerialFormat();
            // The built layout has one entry named SKU_BARCODE. CheckSerialFormat has already
            // required a length that covers indexes 3 to 15, which this substring reads.
            var barcode = _gs1SerialFormat.First(n => n.FieldName == "SKU_BARCODE");
            CheckSkuBarcode(_serialNo.Substring(barcode.Begin_Index, barcode.Length));
            return BuildSerialEntity();
        }

        /// <summary>
        /// 校验
        /// </summary>
        /// <param name="skuBarcode"></param>
        private void CheckSkuBarcode(string skuBarcode)
        {
            // Reads the barcode rows for the rule's owner and SKU, and the analysed value must
            // equal one of them. _skuRule must be set, because both OWNER_ID and SKU_ID come from
            // it.
            var any = _crud.GetByQuery<SCM.WMS7.Model.Models.sku_barcode_list>(n => n.OWNER_ID == _skuRule.OWNER_ID && n.SKU_ID == _skuRule.SKU_ID, true).Any(n => n.BARCODE == skuBarcode);
            if (!any)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("Processor_Serial_000016"), _skuRule.OWNER_ID, _skuRule.SKU_ID, skuBarcode));
            }
        }
        /// <summary>
        /// 设置条码解析数据
        /// </summary>
        /// <returns></returns>
        private SCM.WMS7.DTO.Query.SerialEntity BuildSerialEntity()
        {
            SCM.WMS7.DTO.Query.SerialEntity serialEntity = new SCM.WMS7.DTO.Query.SerialEntity();
            var appendL_No = _serialNo;
            var propertys = serialEntity.GetType().GetProperties();
            // Only entries with a FieldName are copied. The unnamed entries are the format checks
            // already applied.
            var gs1SerialFormats = _gs1SerialFormat.Where(n => !string.IsNullOrWhiteSpace(n.FieldName)).ToList();
            foreach (var item in gs1SerialFormats)
            {
                string value = string.Empty;
                // Length -1 means the field runs to the end of the string. EXTERNAL_LOT starts at
                // index 26, so a 30-character serial gives a 4-character lot.
                if (item.Length == -1)
                {
                    value = appendL_No.Substring(item.Begin_Index);
                }
                else
                {
                    value = appendL_No.Substring(item.Begin_Index, item.Length);
                }
                var fieldName = item.FieldName;
                // Fields with no same-named property on SerialEntity are skipped. A matching
                // property gets the raw substring, so it has to accept a string.
                var property = propertys.FirstOrDefault(f => f.Name == fieldName);
                if (property != null)
                {
                    property.SetValue(serialEntity, value);
                }
            }
            return serialEntity;
        }
        /// <summary>
        /// 初始化GS1序列号格式
        /// </summary>
        /// <returns></returns>
        private List<GS1SerialFormat> InitGS1SerialFormat()
        {
            // Unnamed entries list the allowed values at fixed positions; named entries say where
            // each field is cut out. Index 2 is both checked and extracted. For "01", type "0", 13
            // barcode characters, "17", six characters, "10", then "LOTA": SERIAL_TYPE is "0",
            // SKU_BARCODE is the 13 characters, EXPIRE_DATE_STR is the six, and EXTERNAL_LOT is
            // "LOTA".
            return new List<GS1SerialFormat>()
                {
                    new GS1SerialFormat(){ Begin_Index=0,Length=2,ValidValues=new List<string>() { "01" } },
                    new GS1SerialFormat(){ Begin_Index=16,Length=2,ValidValues=new List<string>() { "17" } },
                    new GS1SerialFormat(){ Begin_Index=24,Length=2,ValidValues=new List<string>() { "10" } },
                    new GS1SerialFormat(){ Begin_Index=2,Length=1,ValidValues=new List<string>() { "0","2" } },
                    new GS1SerialFormat(){ Begin_Index=2,Length=1,FieldName= "SERIAL_TYPE" },
                    new GS1SerialFormat(){ Begin_Index=3,Length=13,FieldName="SKU_BARCODE" },
                    new GS1SerialFormat(){ Begin_Index=18,Length=6,FieldName= "EXPIRE_DATE_STR" },
                    new GS1SerialFormat(){ Begin_Index=26,Length=-1,FieldName= "EXTERNAL_LOT" },
                };
        }
        /// <summary>
        /// 检查序列号格式
        /// </summary>
        private void CheckSerialFormat()
        {
            // 27 is the shortest length that leaves at least one character for EXTERNAL_LOT after
            // index 26. It also covers every fixed-position check below.
            if (_serialNo.Length < 27)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("Processor_Serial_000017"));
            }
            var noValidList = string.Empty;
            var gs1SerialFormats = _gs1SerialFormat.Where(n => string.IsNullOrWhiteSpace(n.FieldName)).ToList();
            foreach (var gs1Serial in gs1SerialFormats)
            {
                // Every failing position is collected before throwing, so one message lists them
                // all. Positions are shown 1-based: the check at index 2 prints "3", the
                // two-character check at index 16 prints "17-18", and the allowed values are
                // joined with "或".
                if (!gs1Serial.ValidValues.Contains(_serialNo.Substring(gs1Serial.Begin_Index, gs1Serial.Length)))
                {
                    string text = string.Empty;
                    if (gs1Serial.Length == 1)
                    {
                        text = (gs1Serial.Begin_Index + 1).ToString();
                    }
                    else
                    {
                        text = string.Format("{0}-{1}", gs1Serial.Begin_Index + 1, gs1Serial.Begin_Index + gs1Serial.Length);
                    }
                    noValidList += string.Format(C.R("Processor_Serial_000018"), text, string.Join("或", gs1Serial.ValidValues));
                }
            }
            if (!string.IsNullOrWhiteSpace(noValidList))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(C.R("Processor_Serial_000019"), noValidList));
            }
        }
    }
}
