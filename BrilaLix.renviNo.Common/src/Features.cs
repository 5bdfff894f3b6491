namespace BrilaLix.renviNo.Common
{
    /// <summary>
    /// The product's feature bits: 64 bits, kept in the registry as two 32-bit values (Features
    /// the low half, FeaturesHigh the high half).
    /// </summary>
    public static class Features
    {
        public static void GetHighLowFeatures(ulong features, out uint high, out uint low)
        {
            high = (uint)(features >> 32);
            low = (uint)(features & 0xFFFFFFFF);
        }

        /// <summary>
        /// True when every bit of feature is set in the features the registry holds.
        /// </summary>
        public static bool IsFeatureEnabled(ulong feature)
        {
            ulong features = ((ulong)(uint)RegistryManager.Instance.FeaturesHigh << 32) | (uint)RegistryManager.Instance.Features;
            return (features & feature) == feature;
        }
    }
}
