namespace Zalsaria
{
	/// <summary>
	/// Типы состояния прибора
	/// </summary>
	public enum DeviceSearchStatus
	{
		/// <summary>
		/// Only Ok has an explicit value, so inserting a member renumbers all the ones after it.
		/// </summary>
		Ok = 0,
		Warning,
		Alarm,
		Failure,
	}
}
