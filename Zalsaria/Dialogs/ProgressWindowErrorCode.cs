/*
 * Outcome codes: zero for success, negative values for cancellation and failure.
 */
namespace Zalsaria.Dialogs
{
	public enum ProgressWindowErrorCode
	{
		Success = 0,
		Canceled = -1,
		Failure = -2
	}
}
