/*
 * Carries a language id, TASK_ID, pick location and SKU id as strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.Output.MyWork.PackUpTong
{
    public class PickDataHBinCodeOfHInDTO
    {
        public string LangId { get; set; }
        public string TASK_ID { get; set; }
        public string pickLocation { get; set; }
        public string skuId { get; set; }
    }
}
