/*
 * Splits a barcode into named fields, using a list of entries that each give a property name, a
 * start index and a length. InitData must be called first. Process then validates the input and
 * returns a dictionary from each PropertyName to the matching substring. For example, with entries
 * {A,0,4} and {B,4,6}, the barcode "ABCD123456" gives A="ABCD" and B="123456".
 */
using SCM.WMS7.DTO.Api.DALVAVEX;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.CustomsDeclaration.Dalvavex
{
    public class BarcodeAnalysisProcess
    {
        private List<BarcodeAnalysisEntity> preData;

        private string barcode;

        public void InitData(List<BarcodeAnalysisEntity> preData, string barcode)
        {
            this.preData = preData;
            this.barcode = barcode;
        }

        public object Process()
        {
            Checked();
            Dictionary<string, string> dic = new Dictionary<string, string>();
            foreach (var property in preData)
            {
                // Adding a PropertyName that is already in the dictionary makes Dictionary.Add
                // throw ArgumentException.
                dic.Add(property.PropertyName, barcode.Substring(property.StartIndex, property.Length));
            }
            return dic;
        }

        private void Checked()
        {
            if (preData == null || string.IsNullOrEmpty(barcode))
            {
                throw new BusinessException("请先初始化数据");
            }

            // Only the entry with the largest StartIndex sets the required barcode length, and
            // gaps or overlaps between entries are not checked. An empty preData list makes Last()
            // throw InvalidOperationException rather than BusinessException.
            var last = preData.OrderBy(n => n.StartIndex).Last();

            if (barcode.Length != (last.StartIndex + last.Length))
            {
                throw new BusinessException(C.R("BARCODE") + barcode + ",长度有误");
            }

            // This check runs after the length check, so a barcode whose length is wrong is
            // reported first.
            if (preData.Any(n => n.StartIndex < 0 || n.Length <= 0))
            {
                throw new BusinessException("preData参数有误");
            }

        }
    }
}
