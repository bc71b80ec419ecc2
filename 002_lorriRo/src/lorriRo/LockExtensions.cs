using System;

namespace lorriRo
{
	/// <summary>
	/// lockObject.Execute(reason, method): the call form ThreadLoop writes for Lock.Execute on
	/// its own lock object (same timeout, retries and forced run).
	/// </summary>
	public static class LockExtensions
	{
		public static bool Execute(this object lockObject, string reason, Action method)
		{
			return Lock.Execute(lockObject, reason, method);
		}
	}
}
