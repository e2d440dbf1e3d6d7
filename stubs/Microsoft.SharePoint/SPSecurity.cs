// Stand-in for SharePoint (Microsoft.SharePoint.dll), the host program that calls ExchangeServerHelper.
// It holds only what the library calls: the code runs on the calling thread, as the calling user.
namespace Microsoft.SharePoint
{
    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            secureCode();
        }
    }
}
