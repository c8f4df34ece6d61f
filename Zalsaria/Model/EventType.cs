namespace Zalsaria.Model
{
	/// <summary>
	/// Типы событий для журнала событий
	/// </summary>
	public enum EventType
	{
		/// <summary>
		/// Codes are explicit and leave gaps at 4 and 7, so a value must match the journal record's
		/// code, not its position.
		/// </summary>
		SkipEvents = 1,		///пропущенные события
		PowerOff = 2,		///пропадание питания
		PowerOn = 3,		///подача питания
		SetTime = 5,		///установка времени
		SetDi = 6,			///смена состояния входа
		ResetByModbus = 8,	///сброс ошибки по модбас
		ResetBy101 = 9,		///сброс по 101 протоколу
		ChangeSettings = 10, ///изменение настроек
	};
}
