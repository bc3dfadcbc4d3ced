/*
 * Holds one business error code string for callers to reference.
 */
using Quantum.Framework.Core;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    sealed class QuaretorBusinessErrorCode
    {
        /// <summary>
        /// Const values are copied into calling assemblies when they compile.
        /// </summary>
        public const string LOC_CONVERGE_ALREADY_BINDING = "QUARETOR000001";
    }
}
