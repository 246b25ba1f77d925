namespace NoQuarter.Scripting
{
	/// <summary>One status's own instance (Declarations.lua setupOwnStatuses): its own
	/// parameter table and timer, beside the flat numbers that feed the tint.</summary>
	public struct OwnStatus
	{
		public string DefId;         // DEF_STATUS_*
		/// <summary>
		/// Matched against OwnImmunity.SourceId to skip a blocked source.
		/// </summary>
		public int SourceId;         // who gave it; -1 nobody
		/// <summary>
		/// Removed when this reaches 0.
		/// </summary>
		public int TicksLeft;
		public float Value;          // DEF_VALUE_* read at apply
		public LuaData Vars;         // the per-instance script parameters
	}

	/// <summary>Immunity against one source for a number of ticks.</summary>
	public struct OwnImmunity
	{
		public int SourceId;
		public int TicksLeft;
	}

	/// <summary>How a resumed coroutine came back (Declarations.lua coroutineResume).</summary>
	public enum ResumeResult
	{
		Yielded,
		Ended,
		Suspended = Yielded,
	}

	public enum IssueSeverity
	{
		/// <summary>
		/// Warnings do not fail a check; an Error does.
		/// </summary>
		Warning,
		Error,
	}
}
