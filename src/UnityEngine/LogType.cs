/*
 * Declares log kinds with pinned numbers; Error is zero, Exception four.
 */
namespace UnityEngine
{
	public enum LogType
	{
		Error = 0,
		Assert = 1,
		Warning = 2,
		Log = 3,
		Exception = 4,
	}
}
