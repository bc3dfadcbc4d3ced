/*
 * Groups validations behind one IValidation: Add collects them and Valid runs each against the
 * same data, so the first one that throws stops the rest.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.Validation
{
    /// <summary>
    /// 组合校验
    /// </summary>
    public class CompositeValidation : IValidation
    {
        /// <summary>
        /// A set, so an equal validation added twice runs once, and run order is the set's
        /// enumeration order, not necessarily insertion order.
        /// </summary>
        private HashSet<IValidation> validations;
        public CompositeValidation()
        {
            validations = new HashSet<IValidation>();
        }

        public void Add(IValidation validation)
        {
            validations.Add(validation);
        }

        public void Valid(object data)
        {
            foreach (IValidation validation in validations)
            {
                validation.Valid(data);
            }
        }
    }
}
