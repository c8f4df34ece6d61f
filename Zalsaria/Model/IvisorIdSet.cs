/*
 * Enumerates device setting identifiers as consecutive integers from zero, since only the first
 * member has an explicit value. Groups cover system parameters, the k_k1..k_k10 and b1..b10
 * coefficient series, output and serial-link options, multi-slot text fields, protocol 101 link
 * parameters, time-zone and summer-time fields, and overheat settings for two stages. Some members
 * carry a System.ComponentModel Description attribute holding a Russian caption, readable through
 * reflection; the others have none. Values are positional, so inserting, removing or reordering a
 * member changes the number of every member after it.
 */
using Zalsaria.Model;
using System.ComponentModel;

namespace Zalsaria.Model
{
	public enum IvisorIdSet
	{
		/// <summary>
		/// The explicit zero anchors the numbering, and each later member is the previous value
		/// plus one, so IVISOR_ID_SET_SYS_k_rs is 14 and IVISOR_ID_SET_T_SRAB is 39.
		/// </summary>
		IVISOR_ID_SET_SYS_RS485 = 0,
		IVISOR_ID_SET_SYS_matrFreq,
		IVISOR_ID_SET_SYS_matrType,
		IVISOR_ID_SET_SYS_dinCount,
		IVISOR_ID_SET_SYS_doutCount,
		IVISOR_ID_SET_SYS_analogOutCount,
		IVISOR_ID_SET_SYS_timeout_rs485,
		IVISOR_ID_SET_SYS_timeout_bt,
		IVISOR_ID_SET_SYS_power,
		IVISOR_ID_SET_SYS_mic,
		IVISOR_ID_SET_SYS_RUNTIME_COUNTER_UPDATE_PERIOD_MIN,
		IVISOR_ID_SET_SYS_SOUND_KHZ,
		IVISOR_ID_SET_SYS_SOUND_SIZE_KB,
		IVISOR_ID_SET_SYS_T_MAX,
		IVISOR_ID_SET_SYS_k_rs,	///КЗ для расчета задержки срабатывания
		IVISOR_ID_SET_SYS_k_med,
		/// <summary>
		/// IVISOR_ID_SET_SYS_k_k1 through k_k10 take 16..25, and b1 through b10 then take 26..35,
		/// so changing the length of either series moves every setting after it.
		/// </summary>
		IVISOR_ID_SET_SYS_k_k1,
		IVISOR_ID_SET_SYS_k_k2,
		IVISOR_ID_SET_SYS_k_k3,
		IVISOR_ID_SET_SYS_k_k4,
		IVISOR_ID_SET_SYS_k_k5,
		IVISOR_ID_SET_SYS_k_k6,
		IVISOR_ID_SET_SYS_k_k7,
		IVISOR_ID_SET_SYS_k_k8,
		IVISOR_ID_SET_SYS_k_k9,
		IVISOR_ID_SET_SYS_k_k10,
		IVISOR_ID_SET_SYS_b1,
		IVISOR_ID_SET_SYS_b2,
		IVISOR_ID_SET_SYS_b3,
		IVISOR_ID_SET_SYS_b4,
		IVISOR_ID_SET_SYS_b5,
		IVISOR_ID_SET_SYS_b6,
		IVISOR_ID_SET_SYS_b7,
		IVISOR_ID_SET_SYS_b8,
		IVISOR_ID_SET_SYS_b9,
		IVISOR_ID_SET_SYS_b10,
		IVISOR_ID_SET_objN,
		IVISOR_ID_SET_l,
		IVISOR_ID_SET_K_MAX,	///коэффициент в формуле расчета задержки скабатывания старшей ступени
		/// <summary>
		/// Where a Description is present it is the only caption this enum attaches to a member;
		/// members such as IVISOR_ID_SET_COMPENSATION_ENABLE carry none.
		/// </summary>
		[Description("Задержка срабатывания 1 ступень")]IVISOR_ID_SET_T_SRAB,	///задержка срабатывания, c
		[Description("DO1")]IVISOR_ID_SET_DOUT1_FUNC,
		[Description("DO2")]IVISOR_ID_SET_DOUT2_FUNC,
		IVISOR_ID_SET_COMPENSATION_ENABLE,
		[Description("Адрес Modbus")]IVISOR_ID_SET_address,
		[Description("Скорость, бод")]IVISOR_ID_SET_speed,///битовая маска
		[Description("Четность")]IVISOR_ID_SET_parity,	///0 - нет, выбор из списка
		[Description("Стоп-бит")]IVISOR_ID_SET_stopbits,///выбор из списка
		IVISOR_ID_SET_PWD_USER,
		IVISOR_ID_SET_USER_UNITS,
		/// <summary>
		/// Text fields are split across numbered slots: btname0..2 are 49..51, organization0..7 are
		/// 52..59, object0..7 are 60..67, shkaf0..7 are 68..75 and comment0..15 are 76..91; in the
		/// btname, organization, object and shkaf groups only one slot carries a Description.
		/// </summary>
		IVISOR_ID_SET_btname0,
		IVISOR_ID_SET_btname1,
		[Description("Имя сети(BT)")]IVISOR_ID_SET_btname2,
		IVISOR_ID_SET_organization0,///Организация
		[Description("Организация")]IVISOR_ID_SET_organization1,
		IVISOR_ID_SET_organization2,
		IVISOR_ID_SET_organization3,
		IVISOR_ID_SET_organization4,
		IVISOR_ID_SET_organization5,
		IVISOR_ID_SET_organization6,
		IVISOR_ID_SET_organization7,
		IVISOR_ID_SET_object0,
		[Description("Название")]IVISOR_ID_SET_object1,///Название
		IVISOR_ID_SET_object2,
		IVISOR_ID_SET_object3,
		IVISOR_ID_SET_object4,
		IVISOR_ID_SET_object5,
		IVISOR_ID_SET_object6,
		IVISOR_ID_SET_object7,
		IVISOR_ID_SET_shkaf0,
		[Description("Шкаф")]IVISOR_ID_SET_shkaf1,
		IVISOR_ID_SET_shkaf2,
		IVISOR_ID_SET_shkaf3,
		IVISOR_ID_SET_shkaf4,
		IVISOR_ID_SET_shkaf5,
		IVISOR_ID_SET_shkaf6,
		IVISOR_ID_SET_shkaf7,
		IVISOR_ID_SET_comment0,
		IVISOR_ID_SET_comment1,
		IVISOR_ID_SET_comment2,
		IVISOR_ID_SET_comment3,
		IVISOR_ID_SET_comment4,
		IVISOR_ID_SET_comment5,
		IVISOR_ID_SET_comment6,
		IVISOR_ID_SET_comment7,
		IVISOR_ID_SET_comment8,
		IVISOR_ID_SET_comment9,
		IVISOR_ID_SET_comment10,
		IVISOR_ID_SET_comment11,
		IVISOR_ID_SET_comment12,
		IVISOR_ID_SET_comment13,
		IVISOR_ID_SET_comment14,
		IVISOR_ID_SET_comment15,
		/// <summary>
		/// The protocol 101 block runs from prot101 at 92 to timezone101 at 107.
		/// </summary>
		[Description("Флаг разрешения протокола")]IVISOR_ID_SET_prot101,
		[Description("Адрес канального уровня")]IVISOR_ID_SET_chAd101,
		[Description("Общий адрес ASDU")]IVISOR_ID_SET_asduAd101,
		[Description("Длина адреса канального уровня, байт")]IVISOR_ID_SET_chL101,
		[Description("Длина общего адреса ASDU, байт")]IVISOR_ID_SET_asduL101,
		[Description("Длина причины передачи (COT), байт")]IVISOR_ID_SET_cotL101,
		[Description("Длина адреса объекта информации (IOA), байт")]IVISOR_ID_SET_ioaL101,
		[Description("Таймаут подтверждения, мс")]IVISOR_ID_SET_acceptTimeout101,
		[Description("Таймаут повторной передачи, мс")]IVISOR_ID_SET_repeatTimeout101,
		[Description("Флаг однобайтового потверждения")]IVISOR_ID_SET_useSingleCharACK101,
		[Description("Таймаут разрыва сеанса, мс")]IVISOR_ID_SET_linkTimeout101,
		[Description("Флаг спорадической рассылки")]IVISOR_ID_SET_useSpontaneous101,
		[Description("Интервал фонового сканирования, с")]IVISOR_ID_SET_backgroundPeriodSec101,
		[Description("Ожидаемое время синхронизации, с")]IVISOR_ID_SET_timesyncPeriodSec101,
		[Description("Очистка буфера передачи при подключении")]IVISOR_ID_SET_clearbuff101,
		[Description("Учет часового пояса")]IVISOR_ID_SET_timezone101,
		/// <summary>
		/// The stated range of -780..+780 minutes spans plus or minus 13 hours.
		/// </summary>
		IVISOR_ID_SET_timezoneMinute,		///смещение в минутах, [-780 .. +780], доступно если defaultTimeShift = 63
		IVISOR_ID_SET_ST_START_MONTH,		///месяц начала летнего времени (1..12)
		IVISOR_ID_SET_ST_START_DAY,		///день начала летнего времени (1..31)
		IVISOR_ID_SET_ST_START_TIME,		///время начала летнего времени
		IVISOR_ID_SET_ST_END_MONTH,			///месяц завершения летнего времени (1..12)
		IVISOR_ID_SET_ST_END_DAY,			///день завершения летнего времени (1..31)
		IVISOR_ID_SET_ST_END_TIME,			///время завершения летнего времени
		IVISOR_ID_SET_ST_DIFFERENCE,		///Разница московского и летнего времени
		IVISOR_ID_SET_N0,
		IVISOR_ID_SET_emissivity,
		[Description("Допустимая температура 1 ступень")]IVISOR_ID_SET_Tust,
		[Description("Инверсия DO1")]IVISOR_ID_SET_DOUT1_INVERSE,
		[Description("Инверсия DO2")]IVISOR_ID_SET_DOUT2_INVERSE,
		[Description("Возврат % 1 ступень")]IVISOR_ID_SET_OVERHEAT_RET_COEFF,
		[Description("Режим DO1")]IVISOR_ID_SET_OVERHEAT_TRIGGER_TYPE1,
		[Description("Режим DO2")]IVISOR_ID_SET_OVERHEAT_TRIGGER_TYPE2,
		IVISOR_ID_SET_r8,			///Величина защитного резистора матричных входов сигнализации
		/// <summary>
		/// The second-stage members take 125..127, after r8 at 124, apart from their first-stage
		/// counterparts T_SRAB at 39, Tust at 118 and OVERHEAT_RET_COEFF at 121.
		/// </summary>
		[Description("Задержка срабатывания 2 ступень")]IVISOR_ID_SET_T_SRAB_2,	///задержка срабатывания, c
		[Description("Допустимая температура 2 ступень")]IVISOR_ID_SET_Tust_2,
		[Description("Возврат % 2 ступень")]IVISOR_ID_SET_OVERHEAT_RET_COEFF_2,

		IVISOR_ID_SET_SAVE_COUNT,	///кол-во сохранений
		IVISOR_ID_SET_SERIAL_NUM,	///серийный номер прибора
		/// <summary>
		/// IVISOR_ID_SET_dummy is 130, equal to the number of members declared before it.
		/// </summary>
		IVISOR_ID_SET_dummy
	};
}
