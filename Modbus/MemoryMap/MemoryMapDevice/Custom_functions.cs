namespace Modbus.MemoryMap.MemoryMapDevice
{
    /// <summary>
    /// Lookup of setting descriptors and Modbus addresses by setting identifier, for two identifier
    /// families.
    /// </summary>
    public interface IIvaUst
    {
        /// <summary>
        /// Получить адрес ModBus по идентификатору уставки
        /// </summary>
        /// <param name="ivaId">Идентификаор уставки</param>
        /// <returns></returns>
        ushort GetAddrSetting(IvaIdUst ivaId);

        /// <summary>
        /// Получить адрес ModBus по идентификатору уставки
        /// </summary>
        /// <param name="ivaId">Идентификаор уставки</param>
        /// <returns></returns>
        ushort GetAddrSetting(KakIdUst ivaId);

        /// <summary>
        /// Получить структуру, описывающую уставку по её идентификатору
        /// </summary>
        /// <param name="ivaId">Идентификатор уставки</param>
        /// <returns></returns>
        Settings GetSetting(int ivaId);

        /// <summary>
        /// Получить структуру, описывающую уставку по её идентификатору
        /// </summary>
        /// <param name="ivaId">Идентификатор уставки</param>
        /// <returns></returns>
        Settings GetSetting(IvaIdUst ivaId);

        /// <summary>
        /// Получить структуру, описывающую уставку по её идентификатору
        /// </summary>
        /// <param name="ivaId">Идентификатор уставки</param>
        /// <returns></returns>
        Settings GetSetting(KakIdUst ivaId);

        /// <summary>
        /// Returns all setting descriptors known to the implementation.
        /// </summary>
        Settings[] GetSettings();
    }


    /// <summary>
    /// Перечисление, определяющее силовые модули и причину их несрабатывания
    /// </summary>
    public enum IdPo
    {
        /// <summary>
        /// Защита по максимальному току от перегрузок и КЗ
        /// </summary>
        PO_MAX_I,

        /// <summary>
        /// Защита от потери фазы минимально допустимым по току
        /// </summary>
        PO_MIN_I,

        /// <summary>
        /// Пусковой орган защиты от замыкания на землю по полному току
        /// </summary>
        PO_MAX_3I0,

        /// <summary>
        /// Защита вольтметром от максимального напряжения от перенапряжения
        /// </summary>
        PO_MAX_U,

        /// <summary>
        /// Защита вольтметром от минимального напряжения от понижения
        /// </summary>
        PO_MIN_U,


        /// <summary>
        /// Защита напряжением равным по U0, независимо от подключения, 
        /// срабатывает при провалах входного напряжения приводящих к тому, 
        /// что любые две фазы становятся &lt; 3*U0
        /// </summary>
        PO_MAX_3U0,

        /// <summary>
        /// Количество силовых элементов
        /// </summary>
        PO_COUNT
    }



    // Используетя для функции отправляемой в устройство
    /// <summary>
    /// Перечисление, определяющее значение параметра ModBus-запроса холдингового регистра 0xF9.
    /// Используется для получения сигнала на форму Сигналы аналоговые
    /// 
    /// </summary>
    public enum IdReadSign
    {                     
        /// <summary>
        /// Ток в токоизмерительном фазном канале СИОЗНИ из выв.16, 17 "А" 1
        /// </summary>
        IVA_ID_MEASURE_id1,
        /// <summary>
        /// Ток в токоизмерительном фазном канале СИОЗНИ из выв.18, 19 "В" 2
        /// </summary>
        IVA_ID_MEASURE_id2,
        /// <summary>
        /// Ток в токоизмерительном фазном канале СИОЗНИ из выв.20, 21 "С" 3
        /// </summary>
        IVA_ID_MEASURE_id3,
        /// <summary>
        /// Напряжение в канале 1 СИОЗНИ из выв.22, 23 "А" 4
        /// </summary>
        IVA_ID_MEASURE_ud1,
        /// <summary>
        /// Напряжение в канале 2 СИОЗНИ из выв.24, 25 "В" 5
        /// </summary>
        IVA_ID_MEASURE_ud2,
        /// <summary>
        /// Напряжение в канале 3 СИОЗНИ из выв.26, 27 "С" 6
        /// </summary>
        IVA_ID_MEASURE_ud3,
        /// <summary>
        /// Частота f 7
        /// </summary>
        IVA_ID_MEASURE_f,


        /// <summary>
        /// Фаза тока Ia 8
        /// </summary>
        IVA_ID_MEASURE_ia_f,
        /// <summary>
        /// Фаза тока Ib 9
        /// </summary>
        IVA_ID_MEASURE_ib_f,
        /// <summary>
        /// Фаза тока Ic 10
        /// </summary>
        IVA_ID_MEASURE_ic_f,


        /// <summary>
        /// Фаза Uа 11
        /// </summary>
        IVA_ID_MEASURE_ua_f,
        /// <summary>
        /// Фаза Uв 12
        /// </summary>
        IVA_ID_MEASURE_ub_f,
        /// <summary>
        /// Фаза Uс 13
        /// </summary>
        IVA_ID_MEASURE_uc_f,

        /// <summary>
        /// Uаb 14
        /// </summary>
        IVA_ID_MEASURE_uab_f,
        /// <summary>
        /// Uвc 15
        /// </summary>
        IVA_ID_MEASURE_ubc_f,
        /// <summary>
        /// Uca 16
        /// </summary>
        IVA_ID_MEASURE_uca_f,
        /// <summary>
        /// 3U0 17
        /// </summary>
        IVA_ID_MEASURE_3u0_f,



        /// <summary>
        /// Ток в токоизмерительном фазном канале СИОЗНИ из выв.16, 17 1
        /// </summary>
        IVA_ID_MEASURE_ia,          
        /// <summary>
        /// Ток в токоизмерительном фазном канале СИОЗНИ  из выв.18, 19 2
        /// </summary>
        IVA_ID_MEASURE_ib,          
        /// <summary>
        /// This member has no comment of its own and sits between ib and ic, so every identifier
        /// after it is one higher than the number in its comment.
        /// </summary>
        IVA_ID_MEASURE_ib_r,
        /// <summary>
        /// Ток в токоизмерительном фазном канале СИОЗНИ  из выв.20, 21 3
        /// </summary>
        IVA_ID_MEASURE_ic,          
        /// <summary>
        /// ЭДС в канале 1 СИОЗНИ из выв.22, 23 "А" 4
        /// </summary>
        IVA_ID_MEASURE_ua,          
        /// <summary>
        /// ЭДС в канале 1 СИОЗНИ из выв.24, 25 "В" 5
        /// </summary>
        IVA_ID_MEASURE_ub,          
        /// <summary>
        /// ЭДС в канале 1 СИОЗНИ из выв.26, 27 "С" 6
        /// </summary>
        IVA_ID_MEASURE_uc,          
        /// <summary>
        /// Линейное напряжение Uab 7
        /// </summary>
        IVA_ID_MEASURE_uab,         
        /// <summary>
        /// Линейное напряжение Ubc 8
        /// </summary>
        IVA_ID_MEASURE_ubc,         
        /// <summary>
        /// Линейное напряжение Uca 9
        /// </summary>
        IVA_ID_MEASURE_uca,         
        /// <summary>
        /// 3U0 10
        /// </summary>
        IVA_ID_MEASURE_3u0,         
        /// <summary>
        /// 3I0 11
        /// </summary>
        IVA_ID_MEASURE_3i0,         
        /// <summary>
        /// Ia 12
        /// </summary>
        IVA_ID_MEASURE_ia_av,       
        /// <summary>
        /// Ic 13
        /// </summary>
        IVA_ID_MEASURE_ic_av,       
        /// <summary>
        /// 3U0 14
        /// </summary>
        IVA_ID_MEASURE_3u0_av,      
        /// <summary>
        /// Uab 15
        /// </summary>
        IVA_ID_MEASURE_uab_av,      
        /// <summary>
        /// Ubc 16
        /// </summary>
        IVA_ID_MEASURE_ubc_av,      
        /// <summary>
        /// f 17
        /// </summary>
        IVA_ID_MEASURE_f_av,        
        /// <summary>
        /// P 18
        /// </summary>
        IVA_ID_MEASURE_p,           
        /// <summary>
        /// Q 19
        /// </summary>
        IVA_ID_MEASURE_q,           
        /// <summary>
        /// S 20
        /// </summary>
        IVA_ID_MEASURE_s,           
        /// <summary>
        /// cosφ 21
        /// </summary>
        IVA_ID_MEASURE_cosFi,       
        /// <summary>
        /// P (усред.) 22
        /// </summary>
        IVA_ID_MEASURE_p_av,        
        /// <summary>
        /// Q (усред.) 23
        /// </summary>
        IVA_ID_MEASURE_q_av,        
        /// <summary>
        /// S (усред.) 24
        /// </summary>
        IVA_ID_MEASURE_s_av,        
        /// <summary>
        /// cosφ (усред.) 25
        /// </summary>
        IVA_ID_MEASURE_cosFi_av,    
        /// <summary>
        /// Усредненное значение Ib 26
        /// </summary>
        IVA_ID_MEASURE_ib_av,       
        /// <summary>
        /// Усредненное значение Ib 27
        /// </summary>
        IVA_ID_MEASURE_ib_r_av,     
        /// <summary>
        /// Ua 28
        /// </summary>
        IVA_ID_MEASURE_ua_av,       
        /// <summary>
        /// Ub 29
        /// </summary>
        IVA_ID_MEASURE_ub_av,
        /// <summary>
        /// Uc 30
        /// </summary>
        IVA_ID_MEASURE_uc_av,
        /// <summary>
        /// Uca (усред.) 31
        /// </summary>
        IVA_ID_MEASURE_uca_av,
        /// <summary>
        /// I1 (усред.) 32
        /// </summary>
        IVA_ID_MEASURE_id1_av,
        /// <summary>
        /// I2 (усред.) 33
        /// </summary>
        IVA_ID_MEASURE_id2_av,
        /// <summary>
        /// I3 (усред.) 34
        /// </summary>
        IVA_ID_MEASURE_id3_av,
        /// <summary>
        /// U1 (усред.) 35
        /// </summary>
        IVA_ID_MEASURE_ud1_av,
        /// <summary>
        /// U2 (усред.) 36
        /// </summary>
        IVA_ID_MEASURE_ud2_av,
        /// <summary>
        /// U3 (усред.) 37
        /// </summary>
        IVA_ID_MEASURE_ud3_av,
        /// <summary>
        /// Количество сигналов
        /// </summary>
        IVA_ID_MEASURE_COUNT
    }

}
