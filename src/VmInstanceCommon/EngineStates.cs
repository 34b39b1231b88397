/*
 * Declares four state enums, each holding a single named value.
 */
namespace BrilaLix.renviNo.VmInstanceCommon
{
	public enum EngineState
	{
		Inactive
	}

	public enum TimelineStatsState
	{
		Disabled
	}

	public enum CpuHvmState
	{
		Enabled
	}

	public enum BiosHvmState
	{
		Enabled
	}
}
