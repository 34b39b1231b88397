namespace BrilaLix.renviNo.Common
{
	/// <summary>
	/// The OEM's 64-bit Windows feature mask.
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
			return (Oem.Instance.WindowsOEMFeatures & featureBit) != 0;
		}
	}
}
