// Stand-in for the licence module SCPW32, which can't be had. It holds no licence and grants
// none: every check is refused.
namespace SCPW32
{
    public static class LicenceCheck
    {
        /// <summary>
        /// Whether the named product is licensed on this machine: never.
        /// </summary>
        public static bool IsLicensed(string product)
        {
            return false;
        }
    }
}
