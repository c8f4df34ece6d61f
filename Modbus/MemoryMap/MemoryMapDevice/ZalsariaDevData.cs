namespace Modbus.MemoryMap.MemoryMapDevice
{
    using global::Modbus.Utility;
	/// <summary>
	/// Класс для работы с универсальными данными диагностики Кактус.
	/// </summary>
	public class ZalsariaDevData : DevData
	{
		#region Constructor.

		/// <summary>
		/// Adds nothing to DevData; all setup comes from the base constructor.
		/// </summary>
		public ZalsariaDevData() : base()
		{
		}
		#endregion
	}
}
