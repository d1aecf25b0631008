/*
 * Message with no fields of its own, so its type alone carries the meaning.
 */
namespace Vice.Core
{
    public class MExpandBond
        : BondMessage
    {
        public MExpandBond()
        {
        }
    }
}
