using System;

namespace BrilaLix.hyperDroid.Common
{
    /// <summary>
    /// The 64 feature bits are kept as two dwords under Guests\Android\Config: Features holds the
    /// low 32 bits and FeaturesHigh the high 32 bits.
    /// </summary>
    public static class Features
    {
        public static void GetHighLowFeatures(ulong features, out uint high, out uint low)
        {
            high = (uint)(features >> 32);
            low = (uint)(features & 0xFFFFFFFF);
        }

        public static bool IsFeatureEnabled(ulong featureBit)
        {
            string configPath = Strings.AndroidKeyBasePath + "\\Config";
            ulong low = (uint)Convert.ToInt32(Strings.ReadValue(configPath, "Features", "0"));
            ulong high = (uint)Convert.ToInt32(Strings.ReadValue(configPath, "FeaturesHigh", "0"));
            return (((high << 32) | low) & featureBit) != 0;
        }
    }
}
