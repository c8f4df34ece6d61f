namespace Zalsaria.ModelView
{
	/// <summary>
	/// Состояние кнопок по завершению задания
	/// </summary>
	public enum SostMessage
	{
		/// <summary>
		/// Cancel is zero, so a default-initialised value reads as Cancel.
		/// </summary>
		SM_Cancel = 0,			///кнопка Отмена
		SM_Ok,					///кнопка Ок
		SM_Repeat,				///кнопка Повторить 
	}
}
