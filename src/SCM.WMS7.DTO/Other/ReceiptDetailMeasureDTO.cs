using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class ReceiptDetailMeasureDTO
    {
    }
}
