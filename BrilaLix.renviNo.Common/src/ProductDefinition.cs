namespace BrilaLix.renviNo.Common
{
    /// <summary>
    /// The product's version, as the installer and the uninstaller write and compare it.
    /// </summary>
    public static class ProductDefinition
    {
        public const string VERSION = "2.60.84.3414";
    }
}
