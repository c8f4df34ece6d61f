namespace Zalsaria.Utilites
{

	/// <summary>
	/// Размерности, которые являются степенью десятки
	/// </summary>
	public enum Dimension
	{
		/// <summary>
		/// Each step is a factor of 1000; per the comment, K_KILO scales by 0.001, so a raw 12500
		/// shows as 12.5.
		/// </summary>
		K_ONE = 0,     ///<1
		K_KILO = 1,    ///0.001
		K_MEGA = 2,
	};

	/// <summary>
	/// Идентификаторы измерений
	/// </summary>
	public enum Meas
	{
		/// <summary>
		/// Only the first two values are explicit; the rest follow by position, ending with
		/// cosFi_av at 24.
		/// </summary>
		IVA_ID_MEASURE_ia_av = 0,	///< A Фаза
		IVA_ID_MEASURE_ic_av = 1,	///< C Фаза
		IVA_ID_MEASURE_3u0_av,		///< 3U0
		IVA_ID_MEASURE_uab_av,		///< Uab
		IVA_ID_MEASURE_ubc_av,		///< Ubc
		IVA_ID_MEASURE_p,							///< Активная мощность
		IVA_ID_MEASURE_q,							///< Реактивная мощность
		IVA_ID_MEASURE_s,							///< Полная мощность
		IVA_ID_MEASURE_p_av,		///< Активная мощность усредненный
		IVA_ID_MEASURE_q_av,		///< Реактивная мощность усредненный
		IVA_ID_MEASURE_s_av,		///< Полная мощность усредненный

		/// <summary>
		/// These capitalised names are separate members from the lower-case ones above, with Ia_av
		/// at 11 and ia_av at 0.
		/// </summary>
		IVA_ID_MEASURE_Ia_av,	///< A Фаза
		IVA_ID_MEASURE_Ic_av,	///< C Фаза
		IVA_ID_MEASURE_3U0_av,		///< 3U0
		IVA_ID_MEASURE_Uab_av,		///< Uab
		IVA_ID_MEASURE_Ubc_av,		///< Ubc
		IVA_ID_MEASURE_f_av,

		IVA_ID_MEASURE_P,							///< Активная мощность
		IVA_ID_MEASURE_Q,							///< Реактивная мощность
		IVA_ID_MEASURE_S,							///< Полная мощность
		IVA_ID_MEASURE_cosFi,

		IVA_ID_MEASURE_P_av,		///< Активная мощность усредненный
		IVA_ID_MEASURE_Q_av,		///< Реактивная мощность усредненный
		IVA_ID_MEASURE_S_av,		///< Полная мощность усредненный
		IVA_ID_MEASURE_cosFi_av,
	};

	/// <summary>
	/// Данные измерений, с учетом единицы измерения и размерности
	/// </summary>
	public struct MeasShowData
	{
		/// <summary>
		/// val is already scaled, so the k multiplier is for the displayed unit prefix, not for
		/// recomputing the number.
		/// </summary>
		public float val;		///< Значение измерения, уже в готовом виде к использованию
		/// <summary>
		/// For example, val 3.14159 with dp 2 displays as 3.14.
		/// </summary>
		public uint dp;			///< Количество знаков после запятой
		public Dimension k;			///< Если размерность измерения - степень 10, то здесь множитель степени
		public bool isAdcHi;	///< флаг высокого Ucm - команды
		/// <summary>
		/// When this flag is set, val does not hold a valid measurement.
		/// </summary>
		public bool isNotValid; ///< флаг невалидности измерения
	};
}
