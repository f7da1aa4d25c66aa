/*
 * Keeps a deny-list bit string only when it is non-null and its length equals the expected size.
 */
using CyneDex.Api;

namespace CyneDex.Configuration
{
    class DenyListConfiguration
    {
        public DenyListConfiguration(string denyListBits, int bitsSize)
        {
            // On invalid input the constructor returns early and DenyListBits stays null. For
            // example, 8 characters with bitsSize 16 is logged and rejected.
            if (!IsValidInput(denyListBits, bitsSize))
            {
                return;
            }

            DenyListBits = denyListBits;
        }

        private bool IsValidInput(string denyListBits, int bitsSize)
        {
            if (denyListBits == null || denyListBits.Length != bitsSize)
            {
                CyneDex.Log.Error("Invalid denyListBits: " + denyListBits + ".");
                return false;
            }

            return true;
        }

        public string DenyListBits { get; private set; }
    }
}
