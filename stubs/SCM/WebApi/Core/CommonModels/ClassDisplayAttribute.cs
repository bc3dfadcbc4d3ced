// Stand-in for another system of the suite (SCM.WebApi.Core.CommonModels), which can't be had: declared from its uses in src/.
using System;

namespace SCM.WebApi.Core.CommonModels
{
    public class ClassDisplayAttribute : Attribute
    {
    }
}
