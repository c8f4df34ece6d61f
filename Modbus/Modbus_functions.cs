namespace Modbus
{
    /// <summary>
    /// Standard Modbus function codes plus user function 65, which carries the subfunctions below.
    /// </summary>
    public enum MB_Functions
    {
        MB_NOT_A_FUNCTION = 0,
        MB_READ_COILS = 0x01,            /// Чтение статуса выходов
        MB_READ_DISCRETE_INPUTS = 0x02,  /// Чтение состояния входа
        MB_READ_HOLDING_REGISTERS = 0x03,/// Чтение содержимого области хранения
        MB_FUNC_READ_HOLDING = MB_READ_HOLDING_REGISTERS,
        MB_READ_INPUT_REGISTERS = 0x04,  /// Чтение содержимого входного регистра
        MB_WRITE_SINGLE_COIL = 0x05,     /// Запись одного выхода
        MB_WRITE_SINGLE_REGISTER = 0x06, /// Запись отдельного регистра
        MB_WRITE_MULTIPLE_REGISTERS = 0x10,/// Запись нескольких регистров
        MB_USER_FUNCTION_65 = 65,          /// Пользовательская функция ModBus
    }

    /// <summary>
    /// Subfunction codes for function 65; the numbers are sent on the wire, so existing values must
    /// not change.
    /// </summary>
    public enum mbuf65_SubfunctionCode
    {
        MBUF65_SC_OPEN_SESSION = 1,    ///< Открытие сессии обмена с устройством
        MBUF65_SC_CLOSE_SESSION = 2,   ///< Закрытие сессии обмена с устройством
        MBUF65_SC_UPDATE_FIRMWARE = 3, ///< Приём файла обновления с последующей перезагрузкой
        MBUF65_SC_GET_TIME = 4,        ///< Запрос внутренних часов
        MBUF65_SC_SET_TIME = 5,        ///< Корректировка внутренних часов
        MBUF65_SC_GET_SUMMER_TIME = 6, ///< Запрос летнего времени, как правило, на 1 год
        MBUF65_SC_SET_SUMMER_TIME = 7, ///< Установка нового или снятие летнего времени на выбранный год
        MBUF65_SC_SET_OPERATION_MODE = 8, ///< Перевод в некоторые режимы работы
        MBUF65_SC_GET_OPERATION_MODE = 9, ///< Запрос возможности перехода в режимы сервиса и включения регистраторов
        MBUF65_SC_GET_PARAMETERS = 10,   ///< Запрос параметров защит
        MBUF65_SC_SET_SETTINGS = 11,     ///< Запись нового комплекта уставок
        MBUF65_SC_SET_PROGRAMME_OF_SETTINGS = 12,  ///< Запись программы смены уставок в зависимости от времени
        MBUF65_SC_GET_PROGRAMME_OF_SETTINGS = 13,  ///< Запрос программы смены уставок в зависимости от времени
        MBUF65_SC_READ_DISPLAY_BUFFER = 14,   ///< Запрос отображения дисплея
        MBUF65_SC_SET_LEVEL_OF_ONE = 15,      ///< Увеличение или сброс уровня доступа первой подгруппы
        MBUF65_SC_GET_BINARY_INPUTS = 16,     ///< Запрос сигналов ДВХ
        MBUF65_SC_GET_BINARY_OUTPUTS = 17,    ///< Запрос сигналов ДВЫХ
        MBUF65_SC_GET_BINARY_INPUT_SIGNALS = 18,  ///< Запрос сигналов на входах ДВХ
        MBUF65_SC_GET_BINARY_OUTPUT_SIGNALS = 19, ///< Запрос сигналов защит на ДВЫХ
        MBUF65_SC_GET_LIST_OF_BINARIES = 20,   ///< Запрос списка бинарных сигналов, сохраняемых в осциллограмме
        MBUF65_SC_GET_PICTURE_RECORDS_COUNT = 21, ///< Запрос числа записей <Осциллограмма>
        MBUF65_SC_GET_PICTURE_RECORDS = 22,       ///< Запрос записей <Осциллограмма>
        MBUF65_SC_GET_FLASH_INFO = 23,            ///< Запрос информации о FLASH памяти устройства
        MBUF65_SC_GET_PICTURE_RECORDS_ver2 = 24,  ///< Запрос записей <ОСциллограмма> (версия 2)
        MBUF65_SC_GET_FULL_LOG_RECORDS = 25,      ///< Запрос записей <Журнал> полный
        MBUF65_SC_GET_BRIEF_LOG_RECORDS = 26,     ///< Запрос записей <Журнал> краткий
        MBUF65_SC_FETCH_LOG_RECORDS = 27,         ///< Запрос записей <Журнал> - автомат
        MBUF65_SC_OPEN_DIRECTORY = 28,            ///< Открыть диретоктрию в устройстве
        MBUF65_SC_READ_NEXT_DIRECTORY_ITEM = 29,  ///< Считать следующий элемент директории
        MBUF65_SC_GET_FILE_INFO = 30,   /// Запрос информации о файле
        MBUF65_SC_OPEN_FILE = 31,				   ///< Открыть файл
        MBUF65_SC_WRITE_FILE = 32,				   ///< Записать файл
        MBUF65_SC_READ_FILE = 33,				   ///< Запрос записей из файла
        MBUF65_SC_CLOSE_FILE = 34,				   ///< Закрыть файл
        MBUF65_SC_DELETE_FILE = 35,				   ///< Удалить файл
        MBUF65_SC_APPLY_PROJECT = 36,			   ///< Сообщить прибору, что к нему был прикреплен новый проект
        MBUF65_SC_SEND_CLIENT_STATUS = 37,		   ///< Отправить клиентом статус (для ОС)
        MBUF65_SC_SEND_CLIENT_ID_DATA = 38,		   ///< Отправить клиентом идентификационные данные (для ОС)
        MBUF65_SC_EXECUTE_COMMAND = 39,			   ///< Выполнить определенную команду
        MBUF65_SC_SEND_MESSAGE = 40,			   ///< Отправить на ПК с программой сообщение (для ОС)
        MBUF65_SC_GET_DESCRIPTOR_OF_ALARM_ACK_LOG_RECORD = 41, ///< Получить сведения о характеристиках памяти сигнализации и квитирования
        /// <summary>
        /// 239 marks a command too long to fit a single length byte of up to 255.
        /// </summary>
        MBUF65_SC_SEND_LONG_COMMAND = 239,		   ///< Дополнительный код для приема длинных команд более 255 в длину
        MBUF65_SC_GET_BUFFER_INFO = 240,			/// Запрос информации об определенном буфере
        MBUF65_SC_READ_BUFFER = 241 ,			/// Запрос записей из определенного буфера
        MBUF65_SC_NOTIFY_BUFFER_READING_FINISHED = 242,/// Получено подтверждение о прочтении
        MBUF65_SC_READ_RS485_PARAMETERS = 250,	/// Запрос параметров порта RS485 Модбас-RTU
        MBUF65_SC_WRITE_RS485_PARAMETERS = 251, /// Записать параметры порта RS485 Модбас-RTU
        MBUF65_SC_CLEAR_DIAGNOSTICS = 252,		/// Сбросить диагностические данные
        MBUF65_SC_GET_DIAGNOSTICS = 253,		/// Запросить диагностические данные
        MBUF65_SC_GET_DEVICE_INFO = 254,		/// Запросить информацию о подключенном устройстве
}

/// <summary>
/// Parameter type values for the settings requests; only 0 and 29 are defined.
/// </summary>
public enum mbuf65_ParameterType_TAG
    {
        MBUF65_PT_CURRENT_VALUES_OF_SETTINGS = 0,               ///< Обновленные параметры уставок или номер текущей выбранной группы.
        MBUF65_PT_CURRENT_VALUES_AND_PARAMETERS_OF_SETTINGS = 29, ///< Параметры уставок (и передача при необходимости обновленного значения).
    }
}
