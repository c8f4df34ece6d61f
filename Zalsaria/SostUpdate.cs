namespace Zalsaria
{
	/// <summary>
	/// Состояние автомата обмена с диалогом обновления
	/// </summary>	
	public enum SostUpdate
	{
		/// <summary>
		/// SU_NotAction is zero, so a default value means no exchange with the dialog.
		/// </summary>
		SU_NotAction = 0,		///не производить обмен с диалогом
		SU_DialogUpdate,		///произвести обмен с диалогом до выполнения задачи диалога
		SU_EndDown,				///выполняется завершение с потерей связи
	}
}
