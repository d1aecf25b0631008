/*
 * HasRestrictions is always false, so CommandSequence.Add always returns true.
 */
using Vice.Core;

namespace Commands2
{
    public class ImplicationSet
    {
        public bool HasRestrictions
        {
            get
            {
                return false;
            }
        }
    }
}
