namespace BrilaLix.renviNo.VmInstanceCommon
{
    /// <summary>
    /// Names that differ between the VM instances: the VM the running program works on.
    /// </summary>
    public static class MultiInstanceStrings
    {
        private static string sVmName = "Android";

        public static string VmName
        {
            get { return sVmName; }
            set { sVmName = value; }
        }
    }
}
