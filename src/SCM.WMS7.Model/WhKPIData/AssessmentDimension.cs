using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.WhKPIData
{
    public static partial class AssessmentDimension
    {
    }
}
