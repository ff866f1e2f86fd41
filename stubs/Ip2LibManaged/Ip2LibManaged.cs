// Stand-in for the SoftwareKey Instant PLUS licence library (Ip2LibManaged.dll) that the add-in links to.
// It always refuses: there is never a licence ID, and activation always fails. Return codes: 0 = success.
using System;

namespace com.softwarekey.ClientLib.InstantPLUS
{
    public static class Ip2LibManaged
    {
        public static int WR_GetLicenseID(ref int licenseID)
        {
            licenseID = 0;
            return 1; // no licence
        }

        public static int WR_Activate(int option1, int option2, int option3, IntPtr ownerWindow)
        {
            return 2; // activation refused
        }
    }
}
