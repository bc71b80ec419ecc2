/*
 * Carries a value of any type to event handlers, together with the DownloadResult of its download.
 */
using System;
using lorriRo.Updating;

internal class DownloadEventArgs<T> : EventArgs
{
	public T Value;
	public DownloadResult Result;

	public DownloadEventArgs(T value, DownloadResult result)
	{
		Value = value;
		Result = result;
	}
}
