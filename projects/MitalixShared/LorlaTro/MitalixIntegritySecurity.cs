using System;
using System.Runtime.InteropServices;
using SolleNor;

namespace LorlaTro
{
    public static class MitalixIntegritySecurity
    {
        private const string LowIntegritySddl = "S:(ML;OICI;NW;;;LW)";
        private const int SE_FILE_OBJECT = 1;
        private const int LABEL_SECURITY_INFORMATION = 0x10;

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(string stringSecurityDescriptor, uint revision, out IntPtr securityDescriptor, out uint securityDescriptorSize);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetSecurityDescriptorSacl(IntPtr securityDescriptor, out bool saclPresent, out IntPtr sacl, out bool saclDefaulted);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern uint SetNamedSecurityInfo(string objectName, int objectType, int securityInfo, IntPtr owner, IntPtr group, IntPtr dacl, IntPtr sacl);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr memory);

        /// <summary>
        /// Gives the folder (and what it will hold) the Low mandatory integrity label, so that an app container can write to it.
        /// </summary>
        public static bool SetFolderLowIntregity(string folder)
        {
            IntPtr securityDescriptor = IntPtr.Zero;
            try
            {
                if (!ConvertStringSecurityDescriptorToSecurityDescriptor(LowIntegritySddl, 1, out securityDescriptor, out uint size) ||
                    !GetSecurityDescriptorSacl(securityDescriptor, out bool present, out IntPtr sacl, out bool defaulted))
                {
                    MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Low integrity label for {0}: error {1}", folder, Marshal.GetLastWin32Error()));
                    return false;
                }

                uint result = SetNamedSecurityInfo(Environment.ExpandEnvironmentVariables(folder), SE_FILE_OBJECT, LABEL_SECURITY_INFORMATION, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, sacl);
                MitalixLogger.Log(result == 0 ? LoggingLevel.VERBOSE : LoggingLevel.ERROR, string.Format("Low integrity label for {0}: result {1}", folder, result));
                return result == 0;
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, ex, string.Format("Low integrity label for {0}", folder));
                return false;
            }
            finally
            {
                if (securityDescriptor != IntPtr.Zero)
                {
                    LocalFree(securityDescriptor);
                }
            }
        }
    }
}
