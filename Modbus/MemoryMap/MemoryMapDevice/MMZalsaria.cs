/*
 * Talks to one Modbus device model over the inherited modbusTransport. Most public methods turn a
 * call into holding-register reads or writes, or into a subfunction of user function 65, and
 * decode the reply bytes into numbers, flags, dates, strings or file contents. The nested Ust
 * class is a process-wide table, filled once by its static constructor, that maps setting ids to
 * register entries. It also holds id arrays that say which id sits at each register of a block.
 * ReadSettingsFromDevice and SetSettings walk those arrays to fill and send the 252-slot settings
 * cache, while GetUst and SetUst touch one setting by address and keep that cache in step once it
 * exists. Journal and snapshot readers page through records in small requests and stop on counters
 * that JournalListInformation reports back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Transport;
using Modbus.Utility;
using System.IO;
using System.Security.Cryptography;
using Modbus.ModbusClient.MemoryMapDevice;
using NLog;
using System.Collections.ObjectModel;
using Convert = Modbus.Utility.Convert;

namespace Modbus.MemoryMap.MemoryMapDevice
{
    /// <summary>
    /// Overrides MMBaseDevice with this model's register addresses and counts. The four uint arrays
    /// declared below are per-instance caches indexed by setting id, while the register table in
    /// Ust is shared by every instance.
    /// </summary>
    public class MMZalsaria : MMBaseDevice
    {

        /// <summary>
        /// Keeps the setting table as static state, so every Ust object, Instance included, reads
        /// the same AddrToUst. Lookups index it by the numeric value of a KakIdUst or IvaIdUst, so
        /// those values must stay below 252.
        /// </summary>
        public class Ust : IIvaUst
        {
            /// <summary>
            /// Created by the static constructor, which runs before any static member is read, so
            /// Instance hands out this object rather than building its own.
            /// </summary>
            protected static MMZalsaria.Ust _model;
            /// <summary>
            /// One slot per setting id; a null slot means the id has no register entry here. Its
            /// 252 length matches every cache array in MMZalsaria, so an id that is valid here is
            /// also a valid cache index.
            /// </summary>
            static Settings[] AddrToUst;
			/// <summary>
			/// Each s_pSETTINGS array lists, by position, the id whose value sits in consecutive
			/// registers from the block's first register: position 0 of this array is register
			/// 0x0300 and position 12 is 0x030C. Readers store reply word i in the cache slot of
			/// the id at position i.
			/// </summary>
			public static KakIdUst[] s_pSETTINGS_0x0300_0x030C;
			/// <summary>
			/// Read by both the full reader and the service reader; SetSettings does not write this
			/// range.
			/// </summary>
			public static KakIdUst[] s_pSETTINGS_0x0311_0x0331;
			public static KakIdUst[] s_pSETTINGS_0x0334_0x0334;
			/// <summary>
			/// Four registers from 0x033F; GetSettingsForService reads them after the 0x0311 block.
			/// </summary>
			public static KakIdUst[] s_pSETTINGS_0x033F_0x0342;
			/// <summary>
			/// The block SetSettings writes in full, 38 registers, and it repeats some ids that
			/// also sit in other blocks.
			/// </summary>
			public static KakIdUst[] s_pSETTINGS_0x0330_0x0355;
			public static KakIdUst[] s_pSETTINGS_0x0356_0x035E;
			/// <summary>
			/// Positions here count 32-bit values of two registers each, so the 45 ids cover 90
			/// registers from 0x0368, and position n starts at register 0x0368 + 2n.
			/// </summary>
			public static KakIdUst[] s_pSETTINGS_0x0368_0x03C0;

            /// <summary>
            /// Shared accessor used by MMZalsaria.IvaUst; _model is set during type initialization,
            /// so every caller gets the same object.
            /// </summary>
            public static Ust Instance
            {
                get
                {
                    if ((MMZalsaria.Ust._model == null) && (MMZalsaria.Ust._model == null))
                    {
                        MMZalsaria.Ust._model = new MMZalsaria.Ust();
                    }
                    return MMZalsaria.Ust._model;
                }
            }


            /// <summary>
            /// Returns 0 when the id has no entry, and GetUst and SetUst then address register 0.
            /// An id of 252 or more throws IndexOutOfRangeException.
            /// </summary>
            public ushort GetAddrSetting(KakIdUst ivaId)
            {
                if(AddrToUst[(int)ivaId] != null)
                {
                    return AddrToUst[(int)ivaId].AddrMb;
                }
                return 0;
            }

            /// <summary>
            /// Same lookup for an IvaIdUst. Both enums index one array, so an IvaIdUst and a
            /// KakIdUst with equal numeric values reach the same entry.
            /// </summary>
            public ushort GetAddrSetting(IvaIdUst ivaId)
            {
                if (AddrToUst[(int)ivaId] != null)
                {
                    return AddrToUst[(int)ivaId].AddrMb;
                }
                return 0;
            }


            /// <summary>
            /// Returns the shared Settings object itself, or null when the id has no entry. GetUst
            /// and SetUst read byteSize from the result without a null test, so they need an id
            /// that has an entry.
            /// </summary>
            public Settings GetSetting(KakIdUst ivaId)
            {
                return AddrToUst[(int)ivaId];
            }

            public Settings GetSetting(IvaIdUst ivaId)
            {
                return AddrToUst[(int)ivaId];
            }

            /// <summary>
            /// Raw-index overload for callers that walk the table by number rather than by enum.
            /// </summary>
            public Settings GetSetting(int ivaId)
            {
                return AddrToUst[ivaId];
            }

            /// <summary>
            /// Hands out the live static array, not a copy, so a write through it changes the table
            /// for every device.
            /// </summary>
            public Settings[] GetSettings()
            {
                return AddrToUst;
            }

			/// <summary>
			/// All state is static, so building more instances adds no separate table.
			/// </summary>
			public Ust()
			{
			}
            /// <summary>
            /// Entries are assigned in order. When an id is assigned twice (the DO1 and DO2
            /// result actions, and AVE_ID_SET_SYS_alertReturnProcent, 159, again as AddrToUst[159]),
            /// the later assignment wins.
            /// </summary>
            static Ust()
            {
                // The table is built once per process, the first time Ust is touched. Entries are
                // plain assignments, so order alone decides which entry an id keeps.
                _model = new MMZalsaria.Ust();
                // 252 slots, the same size as the device caches; each entry below lands in its
                // slot by casting the id to int.
                AddrToUst = new Settings[252];
                // 13 ids for registers 0x0300 through 0x030C. SetSettings writes only the last two
                // positions, registers 0x030B and 0x030C.
                s_pSETTINGS_0x0300_0x030C = new KakIdUst[13]
                {
                    KakIdUst.IVA_ID_SET_SYS_RS485,
                    KakIdUst.AVE_ID_SET_SYS_matrixFreq,
                    KakIdUst.AVE_ID_SET_SYS_matrixType,
                    KakIdUst.IVA_ID_SET_SYS_dinCount,
                    KakIdUst.IVA_ID_SET_SYS_doutCount,
                    KakIdUst.IVA_ID_SET_SYS_analogCount,
                    KakIdUst.IVA_ID_SET_SYS_time_r1,
                    KakIdUst.IVA_ID_SET_SYS_time_r2,
                    KakIdUst.IVA_ID_SET_SYS_DGs,
                    KakIdUst.AVE_ID_SET_SYS_microphoneCount,
                    KakIdUst.AVE_ID_SET_SYS_warringReturnProcent,
                    KakIdUst.AVE_ID_SET_SYS_alertReturnProcent,
                    KakIdUst.AVE_ID_SET_SYS_jounalMaxCount,
                };
                // 24 ids for 0x0311 through 0x0328. The first, KAK_ID_SET_tMax, matches its table
                // entry at 785, which is 0x0311.
                s_pSETTINGS_0x0311_0x0331 = new KakIdUst[24]
                {
                    KakIdUst.KAK_ID_SET_tMax,
                    KakIdUst.KAK_ID_SET_k_rs,
                    KakIdUst.KAK_ID_SET_k_med,
                    KakIdUst.KAK_ID_SET_k_k1,
                    KakIdUst.KAK_ID_SET_k_k2,
                    KakIdUst.KAK_ID_SET_k_k3,
                    KakIdUst.KAK_ID_SET_k_k4,
                    KakIdUst.KAK_ID_SET_k_k5,
                    KakIdUst.KAK_ID_SET_k_k6,
                    KakIdUst.KAK_ID_SET_k_k7,
                    KakIdUst.KAK_ID_SET_k_k8,
                    KakIdUst.KAK_ID_SET_k_k9,
                    KakIdUst.KAK_ID_SET_k_k10,
                    KakIdUst.KAK_ID_SET_b1,
                    KakIdUst.KAK_ID_SET_b2,
                    KakIdUst.KAK_ID_SET_b3,
                    KakIdUst.KAK_ID_SET_b4,
                    KakIdUst.KAK_ID_SET_b5,
                    KakIdUst.KAK_ID_SET_b6,
                    KakIdUst.KAK_ID_SET_b7,
                    KakIdUst.KAK_ID_SET_b8,
                    KakIdUst.KAK_ID_SET_b9,
                    KakIdUst.KAK_ID_SET_b10,
                    KakIdUst.KAK_ID_SET_objN,
                };
                // One id; the table places AVE_ID_SET_admissibleTemp at 820, which is 0x0334.
                s_pSETTINGS_0x0334_0x0334 = new KakIdUst[1]
                {
                    KakIdUst.AVE_ID_SET_admissibleTemp,
                };
                // Ids at 0x033F–0x0342. The table entries for overHeatSet and warrningDelay are
                // 831 and 832, that is 0x033F and 0x0340.
                s_pSETTINGS_0x033F_0x0342 = new KakIdUst[4]
                {
                    KakIdUst.AVE_ID_SET_overHeatSet,
                    KakIdUst.AVE_ID_SET_warrningDelay,
                    KakIdUst.KAK_ID_SET_DO1_RESULT_ACTION_0341,
                    KakIdUst.KAK_ID_SET_DO2_RESULT_ACTION_0342,
                };

                // 38 ids for 0x0330 through 0x0355. AVE_ID_SET_overHeatSet appears at positions 2
                // and 15 (0x0332 and 0x033F): a full read stores the later register, and
                // SetSettings sends the one cached value to both.
                s_pSETTINGS_0x0330_0x0355 = new KakIdUst[38]
                {
                    KakIdUst.AVE_ID_SET_reserved00,
                    KakIdUst.KAK_ID_SET_DOmode2,
                    KakIdUst.AVE_ID_SET_overHeatSet,
                    KakIdUst.AVE_ID_SET_reserved02,
                    KakIdUst.AVE_ID_SET_admissibleTemp,
                    KakIdUst.KAK_ID_SET_DO1inverse,
                    KakIdUst.KAK_ID_SET_DO2inverse,
                    KakIdUst.AVE_ID_SET_k_back,
                    KakIdUst.KAK_ID_SET_DOmode1,
                    KakIdUst.IVA_ID_SET_address,
                    KakIdUst.IVA_ID_SET_speed,
                    KakIdUst.IVA_ID_SET_parity,
                    KakIdUst.IVA_ID_SET_stopbits,
                    KakIdUst.AVE_ID_SET_pwd1,
                    KakIdUst.AVE_ID_SET_measureUnit,
                    KakIdUst.AVE_ID_SET_overHeatSet,
                    KakIdUst.AVE_ID_SET_warrningDelay,
                    KakIdUst.KAK_ID_SET_DO1_RESULT_ACTION_0341,
                    KakIdUst.KAK_ID_SET_DO2_RESULT_ACTION_0342,
                    KakIdUst.KAK_ID_SET_prot101,
                    KakIdUst.KAK_ID_SET_chAd101,
                    KakIdUst.KAK_ID_SET_asduAd101,
                    KakIdUst.KAK_ID_SET_chL101,
                    KakIdUst.KAK_ID_SET_asduL101,
                    KakIdUst.KAK_ID_SET_cotL101,
                    KakIdUst.KAK_ID_SET_ioaL101,
                    KakIdUst.KAK_ID_SET_acceptTimeout101,
                    KakIdUst.KAK_ID_SET_repeatTimeout101,
                    KakIdUst.KAK_ID_SET_ACK101,
                    KakIdUst.KAK_ID_SET_linkTimeout101,
                    KakIdUst.KAK_ID_SET_spontaneous101,
                    KakIdUst.KAK_ID_SET_backgroungPeriodSec101,
                    KakIdUst.KAK_ID_SET_timeSyncPeriodSec101,
                    KakIdUst.KAK_ID_SET_clearbuff101,
                    KakIdUst.KAK_ID_SET_timezone101,
                    KakIdUst.AVE_ID_SET_warrningDelayStage2,
                    KakIdUst.AVE_ID_SET_admissibleTempStage2,
                    KakIdUst.AVE_ID_SET_k_backStage2,
                }; 

                // Nine registers, 0x0356–0x035E, whose table entries run from 854 (0x0356) to 862
                // (0x035E). Both the read and the write of this block go on when the device gives
                // no reply.
                s_pSETTINGS_0x0356_0x035E = new KakIdUst[9]
                {
                    KakIdUst.KAK_ID_SET_dTust_1,
                    KakIdUst.KAK_ID_SET_dTust_2,
                    KakIdUst.KAK_ID_SET_dT_RET_COEFF_1,
                    KakIdUst.KAK_ID_SET_dT_RET_COEFF_2,
                    KakIdUst.KAK_ID_SET_dT_SRAB_1,
                    KakIdUst.KAK_ID_SET_dT_SRAB_2,
                    KakIdUst.KAK_ID_SET_dT_ENABLED_1,
                    KakIdUst.KAK_ID_SET_dT_ENABLED_2,
                    KakIdUst.KAK_ID_SET_NTC_TYPE,
                };


                // 45 ids, one per 32-bit value. Positions 5–12 hold the orgName parts, 13–20 the
                // objName parts, 21–28 the caseName parts and 29–44 the comment parts.
                // GetObjectNameFast relies on objName0 being at position 13, which is byte 52 of a
                // read from 0x0368.
                s_pSETTINGS_0x0368_0x03C0 = new KakIdUst[45]
                {
                    KakIdUst.IVA_ID_SET_btname0,
                    KakIdUst.IVA_ID_SET_btname1,
                    KakIdUst.IVA_ID_SET_btname2,
                    KakIdUst.AVE_ID_SET_warrningLevel,
                    KakIdUst.AVE_ID_SET_alertLevel,
                    KakIdUst.KAK_ID_SET_orgName0,
                    KakIdUst.KAK_ID_SET_orgName1,
                    KakIdUst.KAK_ID_SET_orgName2,
                    KakIdUst.KAK_ID_SET_orgName3,
                    KakIdUst.KAK_ID_SET_orgName4,
                    KakIdUst.KAK_ID_SET_orgName5,
                    KakIdUst.KAK_ID_SET_orgName6,
                    KakIdUst.KAK_ID_SET_orgName7,
                    KakIdUst.KAK_ID_SET_objName0,
                    KakIdUst.KAK_ID_SET_objName1,
                    KakIdUst.KAK_ID_SET_objName2,
                    KakIdUst.KAK_ID_SET_objName3,
                    KakIdUst.KAK_ID_SET_objName4,
                    KakIdUst.KAK_ID_SET_objName5,
                    KakIdUst.KAK_ID_SET_objName6,
                    KakIdUst.KAK_ID_SET_objName7,
                    KakIdUst.KAK_ID_SET_caseName0,
                    KakIdUst.KAK_ID_SET_caseName1,
                    KakIdUst.KAK_ID_SET_caseName2,
                    KakIdUst.KAK_ID_SET_caseName3,
                    KakIdUst.KAK_ID_SET_caseName4,
                    KakIdUst.KAK_ID_SET_caseName5,
                    KakIdUst.KAK_ID_SET_caseName6,
                    KakIdUst.KAK_ID_SET_caseName7,
                    KakIdUst.KAK_ID_SET_comment0,
                    KakIdUst.KAK_ID_SET_comment1,
                    KakIdUst.KAK_ID_SET_comment2,
                    KakIdUst.KAK_ID_SET_comment3,
                    KakIdUst.KAK_ID_SET_comment4,
                    KakIdUst.KAK_ID_SET_comment5,
                    KakIdUst.KAK_ID_SET_comment6,
                    KakIdUst.KAK_ID_SET_comment7,
                    KakIdUst.KAK_ID_SET_comment8,
                    KakIdUst.KAK_ID_SET_comment9,
                    KakIdUst.KAK_ID_SET_comment10,
                    KakIdUst.KAK_ID_SET_comment11,
                    KakIdUst.KAK_ID_SET_comment12,
                    KakIdUst.KAK_ID_SET_comment13,
                    KakIdUst.KAK_ID_SET_comment14,
                    KakIdUst.KAK_ID_SET_comment15,
                };
                // The first Settings argument is a register number in decimal: 768 is 0x0300 and
                // 769 is 0x0301. The object initializers set groupID and accessWriteLevel after
                // construction; this group uses 0 and 3.
                AddrToUst[(int)KakIdUst.KAK_ID_MTD_MATRIX_FREQ] = new Settings(768, 0u, 1u, 1u, 1u)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };
                // Entries that set no byteSize keep the Settings default, and GetUst and SetUst
                // move byteSize / 2 registers for them.
                AddrToUst[(int)KakIdUst.IVA_ID_SET_SYS_RS485] = new Settings(769, 0u, 7u, 1u, 1u)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };
                AddrToUst[(int)KakIdUst.IVA_ID_SET_SYS_CAN] = new Settings(770, 0u, 1u, 1u, 1u)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };
                // Assigned by raw index 140 rather than through an enum member; register 771 is
                // 0x0303.
                AddrToUst[140] = new Settings(771, 0u, 1u, 1u, 1u)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };
                AddrToUst[(int)KakIdUst.AVE_ID_SET_SYS_matrixFreq] = new Settings(772, 0u, 1u, 1u, 1u)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };
                AddrToUst[(int)KakIdUst.AVE_ID_SET_SYS_matrixType] = new Settings(773, 0u, 1u, 1u, 1u)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };
                AddrToUst[(int)KakIdUst.IVA_ID_SET_SYS_dinCount] = new Settings(774, 60u, 200u, 1u, 1u)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };
                AddrToUst[(int)KakIdUst.IVA_ID_SET_SYS_doutCount] = new Settings(775, 60u, 1200u, 1u, 1u)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };
                AddrToUst[(int)KakIdUst.IVA_ID_SET_SYS_analogCount] = new Settings(776, 24u, 220u, 1u, 1u)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };
                AddrToUst[(int)KakIdUst.IVA_ID_SET_SYS_DGs] = new Settings(777, 0u, 1u, 1u, 1u)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };
                AddrToUst[(int)KakIdUst.AVE_ID_SET_SYS_warringReturnProcent] = new Settings(778, 0u, 100u, 1u, 1u)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };
                AddrToUst[(int)KakIdUst.AVE_ID_SET_SYS_alertReturnProcent] = new Settings(779, 0u, 100u, 1u, 1u)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };
                AddrToUst[(int)KakIdUst.AVE_ID_SET_SYS_jounalMaxCount] = new Settings(780, 0u, 1u, 1u, 1u)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };

                // The k_ and b entries share a last constructor argument of 10000, where most
                // others use 1. Their registers climb by one per id, starting at 788 (0x0314).
                AddrToUst[(int)KakIdUst.KAK_ID_SET_k_med] = new Settings(788, 1u, 50u, 1u, 10000u)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_k_k1] = new Settings(789, 1u, 50u, 1u, 10000u)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_k_k2] = new Settings(790, 1u, 50u, 1u, 10000u)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_k_k3] = new Settings(791, 1u, 50u, 1u, 10000u)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_k_k4] = new Settings(792, 1u, 50u, 1u, 10000u)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_k_k5] = new Settings(793, 1u, 50u, 1u, 10000u)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_k_k6] = new Settings(794, 1u, 50u, 1u, 10000u)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_k_k7] = new Settings(795, 1u, 50u, 1u, 10000u)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_k_k8] = new Settings(796, 1u, 50u, 1u, 10000u)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_k_k9] = new Settings(797, 1u, 50u, 1u, 10000u)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_k_k10] = new Settings(798, 0u, 10000u, 1u, 10000u)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_b1] = new Settings(799, 0u, 10000u, 1u, 10000u)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_b2] = new Settings(800, 0u, 10000u, 1u, 10000u)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_b3] = new Settings(801, 0u, 10000u, 1u, 10000u)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_b4] = new Settings(802, 0u, 10000u, 1u, 10000u)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_b5] = new Settings(803, 0u, 10000u, 1u, 10000u)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_b6] = new Settings(804, 0u, 10000u, 1u, 10000u)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_b7] = new Settings(805, 0u, 10000u, 1u, 10000u)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_b8] = new Settings(806, 0u, 10000u, 1u, 10000u)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_b9] = new Settings(807, 0u, 10000u, 1u, 10000u)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_b10] = new Settings(817, 1u, 10u, 1u, 1u)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };
                // tMax, k_rs and k_prec take registers 785–787, that is 0x0311–0x0313, at the
                // start of the 0x0311 block.
                AddrToUst[(int)KakIdUst.KAK_ID_SET_tMax] = new Settings(785, 45u, 75u, 1u, 1u)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_k_rs] = new Settings(786, 0u, 1u, 1u, 1u)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_k_prec] = new Settings(787, 0u, 1u, 1u, 1u)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };
                // From here on, most entries set byteSize 2 (one register), groupID 1 or 2, and
                // accessWriteLevel 1.
                AddrToUst[(int)KakIdUst.KAK_ID_SET_DOmode2] = new Settings(817, 0u, 1u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 2u
                };
                AddrToUst[(int)KakIdUst.AVE_ID_SET_DO1] = new Settings(820, 0u, 120u, 1u, 1u)
                {
                    groupID = 1u,
                    accessWriteLevel = 1u
                };
                // overHeatSet is at 831 = 0x033F. That is the register whose value a block read
                // keeps, because position 15 is stored after position 2.
                AddrToUst[(int)KakIdUst.AVE_ID_SET_overHeatSet] = new Settings(831, 120u, 200u, 1u, 1u)
                {
                    groupID = 1u,
                    accessWriteLevel = 1u,
                    byteSize = 2u
                };
                AddrToUst[(int)KakIdUst.AVE_ID_SET_warrningDelay] = new Settings(832, 5u, 1800u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 2u
                };
                AddrToUst[(int)KakIdUst.AVE_ID_SET_k_back] = new Settings(823, 10u, 100u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 2u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_DO1_RESULT_ACTION_0341] = new Settings(833, 1u, 3u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 2u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_DO2_RESULT_ACTION_0342] = new Settings(834, 1u, 3u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 2u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_DO1inverse] = new Settings(821, 0u, 1u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 2u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_DO2inverse] = new Settings(822, 0u, 1u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 2u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_DOmode1] = new Settings(824, 0u, 1u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 2u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_DO1_RESULT_ACTION_0341] = new Settings(833, 0u, 7u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 2u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_DO2_RESULT_ACTION_0342] = new Settings(834, 0u, 7u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 2u
                };
                // The entries ending in 101 take consecutive registers 835–850 (0x0343–0x0352),
                // matching positions 19–34 of the 0x0330 array.
                AddrToUst[(int)KakIdUst.KAK_ID_SET_prot101] = new Settings(835, 0u, 1u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 2u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_chAd101] = new Settings(836, 1u, 65534u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 2u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_asduAd101] = new Settings(837, 1u, 65534u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 2u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_chL101] = new Settings(838, 1u, 2u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 2u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_asduL101] = new Settings(839, 1u, 2u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 2u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_cotL101] = new Settings(840, 1u, 2u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 2u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_ioaL101] = new Settings(841, 2u, 3u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 2u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_acceptTimeout101] = new Settings(842, 50u, 2000u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 2u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_repeatTimeout101] = new Settings(843, 50u, 2000u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 2u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_ACK101] = new Settings(844, 0u, 1u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 2u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_linkTimeout101] = new Settings(845, 1u, 65535u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 2u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_spontaneous101] = new Settings(846, 0u, 1u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 2u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_backgroungPeriodSec101] = new Settings(847, 0u, 360u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 2u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_timeSyncPeriodSec101] = new Settings(848, 0u, 6000u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 2u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_clearbuff101] = new Settings(849, 0u, 1u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 2u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_timezone101] = new Settings(850, 0u, 1u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 2u
                };
                // The Stage2 entries at 851–853 (0x0353–0x0355) close the 0x0330 block at
                // positions 35–37.
                AddrToUst[(int)KakIdUst.AVE_ID_SET_warrningDelayStage2] = new Settings(851, 5u, 1800u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 2u
                };
                // This Stage2 entry sets no byteSize, unlike its neighbours, so it keeps the
                // Settings default.
                AddrToUst[(int)KakIdUst.AVE_ID_SET_admissibleTempStage2] = new Settings(852, 0u, 120u, 1u, 1u)
                {
                    groupID = 1u,
                    accessWriteLevel = 1u
                };
                AddrToUst[(int)KakIdUst.AVE_ID_SET_k_backStage2] = new Settings(853, 10u, 100u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 2u
                };
                // These nine entries, 854 to 862, line up one to one with
                // s_pSETTINGS_0x0356_0x035E.
                AddrToUst[(int)KakIdUst.KAK_ID_SET_dTust_1] = new Settings(854, 5u, 80u, 1u, 1u)
                {
                    groupID = 1u,
                    accessWriteLevel = 1u,
                    byteSize = 2u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_dTust_2] = new Settings(855, 5u, 80u, 1u, 1u)
                {
                    groupID = 1u,
                    accessWriteLevel = 1u,
                    byteSize = 2u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_dT_RET_COEFF_1] = new Settings(856, 10u, 100u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 2u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_dT_RET_COEFF_2] = new Settings(857, 10u, 100u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 2u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_dT_SRAB_1] = new Settings(858, 5u, 1800u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 2u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_dT_SRAB_2] = new Settings(859, 5u, 1800u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 2u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_dT_ENABLED_1] = new Settings(860, 0u, 1u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 2u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_dT_ENABLED_2] = new Settings(861, 0u, 1u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 2u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_NTC_TYPE] = new Settings(862, 0u, 1u, 1u, 1u)
                {
                    groupID = 1u,
                    accessWriteLevel = 1u,
                    byteSize = 2u
                };
                // Group 1 entries from 819 to 830 set no byteSize. Some of these registers
                // (820–824) also appear above in entries for other ids; each id keeps its own
                // slot, so two ids can resolve to one register.
                AddrToUst[(int)KakIdUst.AVE_ID_SET_reserved02] = new Settings(819, 0u, 300u, 1u, 1u)
                {
                    groupID = 1u,
                    accessWriteLevel = 1u
                };
                AddrToUst[(int)KakIdUst.AVE_ID_SET_admissibleTemp] = new Settings(820, 0u, 120u, 1u, 1u)
                {
                    groupID = 1u,
                    accessWriteLevel = 1u
                };
                // Raw index 163, register 821, with the fourth and fifth arguments both 10.
                AddrToUst[163] = new Settings(821, 1u, 3400u, 10u, 10u)
                {
                    groupID = 1u,
                    accessWriteLevel = 1u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_netAdress] = new Settings(822, 1u, 65535u, 1u, 1u)
                {
                    groupID = 1u,
                    accessWriteLevel = 1u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_time_syncd] = new Settings(823, 0u, 0u, 1u, 1u)
                {
                    groupID = 1u,
                    accessWriteLevel = 1u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_DO] = new Settings(824, 0u, 1u, 1u, 1u)
                {
                    groupID = 1u,
                    accessWriteLevel = 1u
                };
                AddrToUst[(int)KakIdUst.IVA_ID_SET_address] = new Settings(825, 1u, 247u, 1u, 1u)
                {
                    groupID = 1u,
                    accessWriteLevel = 1u
                };
                AddrToUst[(int)KakIdUst.IVA_ID_SET_speed] = new Settings(826, 0u, 6u, 1u, 1u)
                {
                    groupID = 1u,
                    accessWriteLevel = 1u
                };
                AddrToUst[(int)KakIdUst.IVA_ID_SET_parity] = new Settings(827, 0u, 2u, 1u, 1u)
                {
                    groupID = 1u,
                    accessWriteLevel = 1u
                };
                AddrToUst[(int)KakIdUst.IVA_ID_SET_stopbits] = new Settings(828, 0u, 2u, 1u, 1u)
                {
                    groupID = 1u,
                    accessWriteLevel = 1u
                };
                AddrToUst[(int)KakIdUst.AVE_ID_SET_pwd1] = new Settings(829, 0u, 65535u, 1u, 1u)
                {
                    groupID = 1u,
                    accessWriteLevel = 1u
                };
                AddrToUst[(int)KakIdUst.AVE_ID_SET_measureUnit] = new Settings(830, 0u, 65535u, 1u, 1u)
                {
                    groupID = 1u,
                    accessWriteLevel = 1u
                };
                // byteSize 4 entries span two registers each, so their addresses step by 2: 866,
                // 868, 870 and so on.
                AddrToUst[(int)KakIdUst.KAK_ID_SET_DT_TRESH_1] = new Settings(866, 1000u, 65535u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_DT_TRESH_2] = new Settings(868, 1000u, 65535u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[159] = new Settings(870, 1000u, 65535u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                // The pwd entries and the string-part entries share one upper bound, 268435455,
                // whatever they hold.
                AddrToUst[(int)KakIdUst.KAK_ID_SET_pwd1] = new Settings(872, 0u, 268435455u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_pwd2] = new Settings(874, 0u, 268435455u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_pwd3] = new Settings(876, 0u, 268435455u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_diffbetweensensor1] = new Settings(878, 0u, 300000u, 1000u, 1000u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_diffbetweensensor2] = new Settings(880, 0u, 300000u, 1000u, 1000u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                // orgName0 at 882 is 0x0372, which is position 5 of the 0x0368 array at two
                // registers per position (0x0368 + 10).
                AddrToUst[(int)KakIdUst.KAK_ID_SET_orgName0] = new Settings(882, 0u, 268435455u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_orgName1] = new Settings(884, 0u, 268435455u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_orgName2] = new Settings(886, 0u, 268435455u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_orgName3] = new Settings(888, 0u, 268435455u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_orgName4] = new Settings(890, 0u, 268435455u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_orgName5] = new Settings(892, 0u, 268435455u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_orgName6] = new Settings(894, 0u, 268435455u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_orgName7] = new Settings(896, 0u, 268435455u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_objName0] = new Settings(898, 0u, 268435455u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_objName1] = new Settings(900, 0u, 268435455u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_objName2] = new Settings(902, 0u, 268435455u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_objName3] = new Settings(904, 0u, 268435455u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_objName4] = new Settings(906, 0u, 268435455u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_objName5] = new Settings(908, 0u, 268435455u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_objName6] = new Settings(910, 0u, 268435455u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_objName7] = new Settings(912, 0u, 268435455u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_caseName0] = new Settings(914, 0u, 268435455u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_caseName1] = new Settings(916, 0u, 268435455u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_caseName2] = new Settings(918, 0u, 268435455u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_caseName3] = new Settings(920, 0u, 268435455u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_caseName4] = new Settings(922, 0u, 268435455u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_caseName5] = new Settings(924, 0u, 268435455u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_caseName6] = new Settings(926, 0u, 268435455u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_caseName7] = new Settings(928, 0u, 268435455u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                // comment0 to comment15 take 930 to 960; the last pair, 960–961, is 0x03C0–0x03C1,
                // the end of SetSettings' 90-register write.
                AddrToUst[(int)KakIdUst.KAK_ID_SET_comment0] = new Settings(930, 0u, 268435455u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_comment1] = new Settings(932, 0u, 268435455u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_comment2] = new Settings(934, 0u, 268435455u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_comment3] = new Settings(936, 0u, 268435455u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_comment4] = new Settings(938, 0u, 268435455u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_comment5] = new Settings(940, 0u, 268435455u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_comment6] = new Settings(942, 0u, 268435455u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_comment7] = new Settings(944, 0u, 268435455u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_comment8] = new Settings(946, 0u, 268435455u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_comment9] = new Settings(948, 0u, 268435455u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_comment10] = new Settings(950, 0u, 268435455u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_comment11] = new Settings(952, 0u, 268435455u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_comment12] = new Settings(954, 0u, 268435455u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_comment13] = new Settings(956, 0u, 268435455u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_comment14] = new Settings(958, 0u, 268435455u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[(int)KakIdUst.KAK_ID_SET_comment15] = new Settings(960, 0u, 268435455u, 1u, 1u)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                // Replaces the earlier KAK_ID_MTD_MATRIX_FREQ entry with one built without an
                // initializer, so its groupID and accessWriteLevel fall back to whatever Settings
                // sets by default.
                AddrToUst[(int)KakIdUst.KAK_ID_MTD_MATRIX_FREQ] = new Settings(768, 0u, 1u, 1u, 1u);
            }
        }
        /// <summary>
        /// Start and end of two pixmap register windows. The bit window gives each (stage, kind)
        /// slot 48 registers and the 16-bit window gives each slot 768.
        /// </summary>
        public const ushort PIXMAP_BITS_BASE   = 0x8000;
        public const ushort PIXMAP_BITS_END    = 0x823F;
        public const ushort PIXMAP_I16_BASE    = 0x9000;
        public const ushort PIXMAP_I16_END     = 0xB3FF;

        /// <summary>
        /// 4 stages × 3 kinds gives 12 slots per window. 12 × 48 = 576 (0x240) registers end the
        /// bit window at 0x823F, and 12 × 768 = 9216 (0x2400) registers end the 16-bit window at
        /// 0xB3FF.
        /// </summary>
        public const int PIXMAP_STAGE_COUNT = 4;
        public const int PIXMAP_KIND_COUNT  = 3;

        public const int PIXMAP_BITS_REGS = 48;
        public const int PIXMAP_I16_REGS  = 768;

        /// <summary>
        /// The kind index picks the outer group of slots in the address helpers; each kind holds
        /// all of its stages back to back.
        /// </summary>
        public const int PIXMAP_KIND_RAW         = 0;
        public const int PIXMAP_KIND_AFTER_DELAY = 1;
        public const int PIXMAP_KIND_TRIGGER     = 2;

        /// <summary>
        /// Slots are laid out kind-major. For stage 1 and kind 2, (2 × 4 + 1) × 48 = 432 = 0x1B0,
        /// so the result is 0x81B0. The last slot, stage 3 of kind 2, starts at 0x8210 and ends at
        /// 0x823F. Out-of-range arguments wrap in the ushort cast.
        /// </summary>
        public static ushort PixmapBitsAddr(int stage, int kind, int stageCount = PIXMAP_STAGE_COUNT) {
            return (ushort)(PIXMAP_BITS_BASE + (kind * stageCount + stage) * PIXMAP_BITS_REGS);
        }

        /// <summary>
        /// Same layout with 768-register slots. Stage 3 of kind 2 is 11 × 768 = 8448 = 0x2100,
        /// giving 0x B100 as the start of the last slot, which ends at 0xB3FF.
        /// </summary>
        public static ushort PixmapI16Addr(int stage, int kind, int stageCount = PIXMAP_STAGE_COUNT) {
            return (ushort)(PIXMAP_I16_BASE + (kind * stageCount + stage) * PIXMAP_I16_REGS);
        }

        /// <summary>
        /// The calibration table spans 0x03C2 + 58 − 1 = 0x03FB.
        /// </summary>
        public const ushort NTC_CAL_BASE   = 0x03C2;
        public const ushort NTC_CAL_END    = 0x03FB;

        /// <summary>
        /// 29 points of two registers each make the 58 registers; each point is one 32-bit value.
        /// </summary>
        public const int NTC_CAL_POINTS    = 29;
        public const int NTC_CAL_REGS      = 58;
        /// <summary>
        /// Members count up from 0, so IVA_ID_MEASURE_COUNT equals 15, the number of members before
        /// it.
        /// </summary>
        public enum IdReadSign
        {
            KAK_ID_MEASURE_Tmin = 0,
            KAK_ID_MEASURE_Ta,
            KAK_ID_MEASURE_N_0,
            KAK_ID_MEASURE_mat_raw_min_5,
            KAK_ID_MEASURE_mat_raw_max_5,
            KAK_ID_MEASURE_ta_min_5,
            KAK_ID_MEASURE_ta_max_5,
            KAK_ID_MEASURE_Ta_min_5,
            KAK_ID_MEASURE_Ta_max_5,
            KAK_ID_MEASURE_reserve0x0712,
            KAK_ID_MEASURE_reserve0x0714,
            KAK_ID_MEASURE_reserve0x0716,
            KAK_ID_MEASURE_reserve0x0718,
            KAK_ID_MEASURE_reserve0x071A,
            KAK_ID_MEASURE_reserve0x071C,
            IVA_ID_MEASURE_COUNT
        }

        /// <summary>
        /// With a single member, every PO reader requests ceil(1 / 16) = 1 register and decodes one
        /// flag.
        /// </summary>
        public enum IdPo
        {
            PO_DO = 0,
            PO_COUNT
        }

        /// <summary>
        /// Same single-flag shape, used by GetPO_BT.
        /// </summary>
        public enum IdBt
        {
            PO_BT = 0,
            PO_COUNT
        }
        /// <summary>
        /// Per-channel data blocks of 96 registers from 0x1100; channel 5 starts at 0x1100 + 480 =
        /// 0x12E0.
        /// </summary>
        private const int StartAddrAosData = 0x1100;
        private const int LengthOneData = 96;

        /// <summary>
        /// Per-channel calibration blocks of 256 registers from 0x14E0; channel 5 starts at 0x14E0
        /// + 1280 = 0x19E0.
        /// </summary>
        private const int StartAddrAosSettings = 0x14E0;
        private const int LengthOneSetting = 256;



        /// <summary>
        /// Caches: settingsForSevice holds the service subset, settings the full map, ntcCalTable
        /// the 29 calibration points and fastsettings the quick subset. The 252-slot ones are
        /// indexed by setting id, and all four stay null until first requested.
        /// </summary>
        uint[] settingsForSevice;
        uint[] settings;
        uint[] ntcCalTable;
        uint[] fastsettings;

        /// <summary>
        /// Every address lookup below goes through this shared table.
        /// </summary>
        public override IIvaUst IvaUst { get { return Ust.Instance; } }

        public override string NAME_DEVICE { get { return "Кактус"; } }

        /// <summary>
        /// These counts size result arrays and register counts. COUNT_BIS of 24 makes GetBIS read
        /// ceil(24 / 16) = 2 registers; COUNT_BOS of 11 needs one.
        /// </summary>
        public override int COUNT_BLINKERS { get { return 7; } }

        public override int COUNT_ADC { get { return 6; } }

        public override int COUNT_AOS { get { return 12; } }

        public override int COUNT_DI { get { return 1; } }

        public override int COUNT_DO { get { return 2; } }

        public override int COUNT_DIAGNOSTIC { get { return 10; } }

        public override int COUNT_BOS { get { return 11; } }

        public override int COUNT_DIODS { get { return 6; } }

        public override int COUNT_BIS { get { return 24; } }

        /// <summary>
        /// 17 is how many flags GetSignalssSelfDiagnostic returns after skipping five bit
        /// positions.
        /// </summary>
        public override int COUNT_SIGN_DIAG { get { return 17; } }

        public MMZalsaria() : base()
        {
            idDevice_ = 27u;
            NAME_DEVICE = "ZALSARIA";
        }

        /// <summary>
        /// Reads two registers starting one past ADDR_ID_DEVICE and joins them with
        /// Convert.GetDWord. GetDeviceDataFromBuff takes the same value from bytes 2–5 of a read
        /// that starts at ADDR_ID_DEVICE.
        /// </summary>
        public override int GetSerialNum()
        {
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)(ADDR_ID_DEVICE + 0x01), (ushort)0x02, null, 1000);
            return Convert.GetDWord(recBuff, 0);
        }

        /// <summary>
        /// Always reads two registers from Addr and joins them into one 32-bit value, whatever the
        /// register holds.
        /// </summary>
        public override int GetHoldingReg(ushort Addr)
        {
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, Addr, (ushort)0x02, null, 1000);
            return Convert.GetDWord(recBuff, 0);
        }

        /// <summary>
        /// Splits the number into words with Convert.GetWords and writes them where GetSerialNum
        /// reads. The reply is not checked, so the caller gets no failure signal.
        /// </summary>
        public override void SetSerialNum(uint SerialNum)
        {
            ushort[] buffForSend = Convert.GetWords(SerialNum);
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, (ushort)(ADDR_ID_DEVICE + 0x01), buffForSend.Length, buffForSend, 1000);
        }

        /// <summary>
        /// Text that does not parse as a uint, including negative or too large numbers, is ignored
        /// and nothing is written.
        /// </summary>
        public override void SetSerialNum(string SerialNum)
        {
            uint serialNum;
            if (uint.TryParse(SerialNum, out serialNum))
            {
                this.SetSerialNum(serialNum);
            }
        }

        /// <summary>
        /// Reads the same two registers as GetVersionPO. The packed date fields are decoded, but
        /// only the revision from the second register is returned.
        /// </summary>
        public override string GetVersionPORev()
        {
            string resp = "";
            int bytenum = 0;
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 0x0105, 2, null, 1000);
            if (recBuff != null && recBuff.Length >= 4)
            {
                int day = (recBuff[bytenum] >> 3) & 0x1F;
                int month = (recBuff[bytenum] << 1 | recBuff[bytenum + 1] >> 6) & 0x0F;
                int year = recBuff[bytenum + 1] & 0x3F;
                int rev = Convert.GetWord(recBuff[2], recBuff[3]);
                resp = rev.ToString();
            }
            return resp;
        }

        public override string GetVersionPO()
        {
            string resp = "";
            int bytenum = 0;
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 0x0105, 2, null, 1000);
            if (recBuff != null && recBuff.Length >= 4)
            {
                // Byte 0 carries the day in its top five bits. The month takes byte 0's low bits
                // shifted up by one plus byte 1's top two bits, masked to four bits, and the year
                // is byte 1's low six bits. For bytes 49 C5: day 0x49 >> 3 = 9, month (0x92 | 3) &
                // 0xF = 3, year 0xC5 & 0x3F = 5.
                int day = (recBuff[bytenum] >> 3) & 0x1F;
                int month = (recBuff[bytenum] << 1 | recBuff[bytenum + 1] >> 6) & 0x0F;
                int year = recBuff[bytenum + 1] & 0x3F;
                int rev = Convert.GetWord(recBuff[2], recBuff[3]);
                // Joins day, month, year and revision with dots, each in plain decimal without
                // padding.
                resp = day.ToString() + "." + month.ToString() + "." + year.ToString() + "." + rev.ToString();
            }
            return resp;
        }

        /// <summary>
        /// Reads two registers at 0x0103 holding day, month, year, minute and hour. A null reply or
        /// an impossible date gives default(DateTime).
        /// </summary>
        public override DateTime GetDateTimeProductionDevice()
        {
            DateTime dateTime = new DateTime();
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 0x0103, 2, null, 1000);

            if (recBuff == null)
                return dateTime;

            int byteNum = 0;
            int day = (recBuff[byteNum] >> 3) & 0x1F;
            // The month here is zero-based: byte 0's low bits shifted up by one plus byte 1's top
            // bit, masked to four bits. One is added when the DateTime is built. The year is byte
            // 1's low seven bits plus 2000.
            int month = (recBuff[byteNum] << 1 | recBuff[byteNum + 1] >> 7) & 0x0F;
            int year = 2000 + (recBuff[byteNum + 1] & 0x7F);
            byteNum += 2;
            // Minute and hour are bytes 2 and 3, the second register.
            int min = recBuff[byteNum];
            byteNum += 1;
            int hour = recBuff[byteNum];

            // An impossible combination, such as day 0 or hour 24, makes the constructor throw,
            // and the catch keeps the default value.
            try
            {
                dateTime = new DateTime(year, month + 1, day, hour, min, 00);
            }
            catch { }
            return dateTime;
        }

        public override void SetDateTimeProductionDevice(DateTime dateTime)
        {
            // Packs the day into the top five bits of byte 0 and the zero-based month across byte
            // 0's low bits and byte 1's top bit, then the year offset from 2000, the minute and the
            // hour, one byte each.
            byte[] buff = new byte[] { 0, 0, 0, 0 };
            int numByte = 0;
            buff[numByte] = (byte)(dateTime.Day << 3);
            buff[numByte] = (byte)((buff[numByte] & 0xF8) | (dateTime.Month - 1) >> 1);
            numByte += 1;
            buff[numByte] = (byte)(((dateTime.Month - 1) & 0x01) << 7);
            buff[numByte] = (byte)((buff[numByte] & 0x80) | (dateTime.Year-2000));
            numByte += 1;
            buff[numByte] = (byte)dateTime.Minute;
            numByte += 1;
            buff[numByte] = (byte)dateTime.Hour;
            // Packs the four bytes into two register words with Convert.GetWord, the layout
            // GetDateTimeProductionDevice decodes. For day 20 and month 7, byte 0 is 20 << 3 | 6
            // >> 1 = 0xA3, and byte 1's top bit is 6 & 1 = 0.
            ushort[] buffForSend = new ushort[2];
            buffForSend[0] = Convert.GetWord(buff, 0);
            buffForSend[1] = Convert.GetWord(buff, 2);
            // Sent without a timeout argument, and the reply is ignored, so the caller gets no
            // success signal.
            modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, 0x0103, 2, buffForSend);
        }

        /// <summary>
        /// Reads one register at 0x0107 that holds only a date. Here the month gets its +1 inside
        /// the decode. A null reply or an invalid date gives default(DateTime).
        /// </summary>
        public override DateTime GetDateTimeProductionPO()
        {
            DateTime dateTime = new DateTime();
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 0x0107, 1, null, 1000);

            if (recBuff == null)
                return dateTime;

            int byteNum = 0;
            int day = (recBuff[byteNum] >> 3) & 0x1F;
            int month = ((recBuff[byteNum] << 1 | recBuff[byteNum + 1] >> 7) & 0x0F) + 1;
            int year = 2000 + (recBuff[byteNum + 1] & 0x7F);

            try
            {
                dateTime = new DateTime(year, month, day);
            }
            catch { }
            return dateTime;
        }

        public override DateTime GetDateTime(ref int TimeZoneOffset)
        {
            // Nine registers in the order SynchTime writes them: ms/0, second, minute, hour,
            // weekday, day, month, year and the signed offset in minutes. Each register is
            // big-endian.
            byte[] buff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 0x0108, 9,null, 1000);
            // A short or missing reply returns default(DateTime) and leaves TimeZoneOffset as the
            // caller passed it.
            if (buff == null || buff.Length < 9 * 2)
                return new DateTime ();
            
            // Index 17 is the low byte of the ninth register. Each value is the byte before it
            // shifted up by 8, ORed with this byte, and the index steps back 2 bytes per register.
            int bytenum = 8 * 2 + 1;
            

            // The short cast restores negative offsets: bytes FF C4 give 0xFFC4, which reads as
            // −60 minutes.
            int timeZoneOffset = (short)(buff[bytenum - 1] << 8 | buff[bytenum]);
            bytenum -= 2;
            int year = (buff[bytenum - 1] << 8 | buff[bytenum]);
            bytenum -= 2;
            int month = (buff[bytenum - 1] << 8 | buff[bytenum]);
            bytenum -= 2;
            int day = (buff[bytenum - 1] << 8 | buff[bytenum]);
            bytenum -= 2;
            // This second step skips the weekday register, which the DateTime does not need.
            bytenum -= 2;
            int hour = (buff[bytenum - 1] << 8 | buff[bytenum]);
            bytenum -= 2;
            int min = (buff[bytenum - 1] << 8 | buff[bytenum]);
            bytenum -= 2;
            int sec = (buff[bytenum - 1] << 8 | buff[bytenum]);
            bytenum -= 2;
            // The first register is read as milliseconds; SynchTime writes 0 there.
            int ms = (buff[bytenum - 1] << 8 | buff[bytenum]);

            // The caller receives the offset even if the fields below turn out invalid.
            TimeZoneOffset = timeZoneOffset;
            try
            {
                DateTime dateTime = new DateTime(year, month, day, hour, min, sec, ms);
                // The device fields are taken as UTC, the form SynchTime writes, and shifted by
                // the offset to local standard time; for example, 12:00 with offset 180 becomes
                // 15:00.
                dateTime = dateTime.AddMinutes(timeZoneOffset);
                Logger.Debug($"Получено имя дата/время:{dateTime}");
                return dateTime;
            }
            catch
            {
                // Impossible fields, such as month 0, end up here.
                return new DateTime();
            }
        }

        /// <summary>
        /// Sets exactly one bit of register 0x011F: numBit 3 writes 1 &lt;&lt; 3 = 8. A numBit of
        /// 16 or more becomes 0 in the ushort cast, so 0 is written.
        /// </summary>
        public bool SetTestDiods(int numBit)
        {
            ushort addr = 0x011F;
            ushort[] buffForSend = new ushort[] { (ushort)(1 << numBit)};
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, addr, buffForSend.Length, buffForSend, 1000);
            // True only means that some reply arrived.
            return recBuff != null;
        }


        /// <summary>
        /// сброс сигнализации(звук и диода высокой температуры)
        /// </summary>
        public override bool ResetSignalization()
        {
            // Register 1 takes command codes. This method writes 13, FreezeMatrix writes 14 and
            // UnfreezeMatrix writes 15, and CommandExec sends its codes to the same register.
            // Success here only means a non-null reply.
            ushort addr = 0x0001;
            ushort[] buffForSend = new ushort[] { 13 };
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, addr, buffForSend.Length, buffForSend, 1000);
            return recBuff != null;
        }

        /// <summary>
        /// заморозка показаний матрицы
        /// </summary>
        public override bool FreezeMatrix()
        {
            ushort addr = 0x0001;
            ushort[] buffForSend = new ushort[] { 14 };
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, addr, buffForSend.Length, buffForSend, 1000);
            return recBuff != null;
        }

        /// <summary>
        /// разморозка показаний матрицы
        /// </summary>
        public override bool UnfreezeMatrix()
        {
            ushort addr = 0x0001;
            ushort[] buffForSend = new ushort[] { 15 };
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, addr, buffForSend.Length, buffForSend, 1000);
            return recBuff != null;
        }


        /// <summary>
        /// Reads one setting straight from the device. The address and register count come from the
        /// Ust entry, so the id needs an entry, or the byteSize read fails on the null result.
        /// </summary>
        public override uint GetUst(IvaIdUst idUst)
        {
            uint setting = 0;
            ushort addr = IvaUst.GetAddrSetting(idUst);
            // byteSize 2 gives one register and byteSize 4 gives two; for example, KAK_ID_SET_pwd1
            // reads registers 872–873.
            uint ustCount = IvaUst.GetSetting(idUst).byteSize / 2;
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, addr, (int)ustCount, null, 1000);
            if (recBuff == null)
                return 0;
            // The reply length decides the decode: 2 bytes are read as a 16-bit word and 4 bytes
            // as a 32-bit value; any other length leaves 0.
            if (recBuff.Length == 2)
            {
                setting = Convert.GetWord(recBuff[0], recBuff[1]);
            }
            else if (recBuff.Length == 4)
            {
                setting = Convert.GetWord32(recBuff, 0);
            }

            // Updates the full-map cache only once GetSettings has allocated it; before that, the
            // value is just returned.
            if(this.settings!=null)
            {
                this.settings[(int)idUst] = setting;
            }

            return setting;
        }


        /// <summary>
        /// KakIdUst version of the method above, with the same register count, decode and cache
        /// rule.
        /// </summary>
        public override uint GetUst(KakIdUst idUst)
        {
            uint setting=0;
            ushort addr = IvaUst.GetAddrSetting(idUst);
            uint ustCount = IvaUst.GetSetting(idUst).byteSize / 2;
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, addr, (int)ustCount, null, 1000);
            if (recBuff == null)
                return 0;
            if (recBuff.Length == 2)
            {
                setting = Convert.GetWord(recBuff[0], recBuff[1]);
            }
            else if(recBuff.Length == 4)
            {
                setting = Convert.GetWord32(recBuff, 0);
            }
            
            if(this.settings != null)
            {
                this.settings[(int)idUst] = setting;
            }

            return setting;
        }

        /// <summary>
        /// Sends subfunction 21 of user function 65 with an empty payload and returns the first
        /// 16-bit word of the reply; a null reply counts as 0. ReadCountTermoSnapShot and
        /// GetSnapCount send the same request.
        /// </summary>
        public override uint GetPictureJournalCount()
        {
            ushort subID = 21;
            byte[] recBuff = modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, subID, 0, null, 1000);
            if (recBuff == null)
                return 0;
            return Convert.GetWord(recBuff, 0);
        }
        

        /// <summary>
        /// получение уребования к коммутирующему аппорару
        /// </summary>
        /// <param name="idUst"></param>
        /// <returns></returns>
        public uint? GetIsUst(KakIdUst idUst)
        {
            // No device access; the result is 0 for every id.
            return 0;
        }

        public override uint[] GetSettingsForService()
        {
            // The parameterless form never re-reads once the cache exists.
            return GetSettingsForService(false);
        }
        /// <summary>
        /// The first call allocates the service settings array before reading. After that, a read
        /// only happens when force is set.
        /// </summary>
        public override uint[] GetSettingsForService(bool force = false)
        {
            if (settingsForSevice == null)
            {
                // 252 slots, but only the ids of the 0x0311 and 0x033F blocks are filled here.
                settingsForSevice = new uint[252];
                ReadSettingsForServiceFromDevice();
            }
            else
                if (force)
            {
                // читают только необходимые для сервиса уставки
                ReadSettingsForServiceFromDevice();
            }
            return settingsForSevice;
        }
        /// <summary>
        /// Fills settingsForSevice from two blocks, 24 registers at 0x0311 and 4 at 0x033F. The
        /// array must already be allocated, which GetSettingsForService does.
        /// </summary>
        public override void ReadSettingsForServiceFromDevice()
        {
            uint[] stgs = settingsForSevice;
            int startAdrInBuff = 0;
            int count = 0;
            byte[] recBuff = null;

            ushort addr = 0;
    

            KakIdUst[] sections = Ust.s_pSETTINGS_0x0311_0x0331;
            addr = 0x0311;
            count = sections.Length;
            // Requesting exactly as many registers as the block has ids makes reply word i belong
            // to sections[i].
            recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, addr, count, null, 1000);
            if (recBuff == null)
            {
                // The message prints addr + count, one past the last register: 0x0311 + 24 =
                // 0x0329.
                throw new Exception("recive group s_pSETTINGS_0x" + addr.ToString("X4") + "_" + (addr + count).ToString("X4") + " error");
            }
            // Bounded by the reply's word count; each word comes from bytes i * 2 and i * 2 + 1
            // through Convert.GetWord.
            for (int i = 0; i < recBuff.Length / 2; i++)
            {
                stgs[(int)sections[i]] = Convert.GetWord(recBuff, i * 2);
            }
            startAdrInBuff += count;



            sections = Ust.s_pSETTINGS_0x033F_0x0342;
            addr = 0x033F;
            count = sections.Length;
            recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, addr, count, null, 1000);
            // A failure here throws after the first block's words are already stored, and those
            // values stay.
            if (recBuff == null)
            {
                throw new Exception("recive group s_pSETTINGS_0x" + addr.ToString("X4") + "_" + (addr + count).ToString("X4") + " error");
            }
            for (int i = 0; i < recBuff.Length / 2; i++)
            {
                stgs[(int)sections[i]] = Convert.GetWord(recBuff, i * 2);
            }
            startAdrInBuff += count;
        }
        /// <summary>
        /// Returns the cache without re-reading once it exists.
        /// </summary>
        public override uint[] GetSettings()
        {
            return this.GetSettings(false);
        }
        public override uint[] GetSettings(bool force = false)
        {
            // The first call allocates the array and forces a read. If that read throws, the array
            // stays allocated and partly filled, and later calls without force return it as it is.
            if (settings == null)
            {
                settings = new uint[252];
                force = true;
            }
            if (force == true)
            {
                ReadSettingsFromDevice();
            }
            return settings;
        }
        /// <summary>
        /// чтение всех уставок
        /// </summary>
        public override void ReadSettingsFromDevice() 
        {
            // Reads five blocks in address order into settings, which must already be allocated
            // (GetSettings does this). The 0x0300, 0x0311, 0x0330 and 0x0368 blocks throw when
            // there is no reply; the 0x0356 block only logs a warning.
            Logger.Info($"Чтение уставок начато");
            int startAdrInBuff = 0;
            int count = 0;
            byte[] recBuff = null;

            KakIdUst[] sections = null;
            ushort section = 0;

            sections = Ust.s_pSETTINGS_0x0300_0x030C;
            section = (ushort)0x0300;
            count = sections.Length;
            // 13 registers, 0x0300–0x030C, one word per id.
            recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, section, count, null, 1000);
            if (recBuff == null)
            {
                // A throw leaves in place the values this call has already stored and any older
                // ones; nothing is rolled back.
                throw new Exception("recive group s_pSETTINGS_0x" + section.ToString("X4") + "_" + (section + count).ToString("X4") + " error");
            }
            for (int i = 0; i < recBuff.Length / 2; i++)
            {
                settings[(int)sections[i]] = Convert.GetWord(recBuff, i * 2);
            }
            startAdrInBuff += count;

            // 24 registers from 0x0311. The range ends at 0x0328, so it does not overlap the
            // 0x0330 block read next.
            sections = Ust.s_pSETTINGS_0x0311_0x0331;
            section = (ushort)0x0311;
            count = sections.Length;
            recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, section, count, null, 1000);
            if (recBuff == null)
            {
                throw new Exception("recive group s_pSETTINGS_0x" + section.ToString("X4") + "_" + (section + count).ToString("X4") + " error");
            }
            for (int i = 0; i < recBuff.Length / 2; i++)
            {
                settings[(int)sections[i]] = Convert.GetWord(recBuff, i * 2);
            }
            startAdrInBuff += count;

            // 38 registers, 0x0330–0x0355. With overHeatSet at positions 2 and 15, the value from
            // 0x033F overwrites the one from 0x0332, because the loop runs in position order.
            sections = Ust.s_pSETTINGS_0x0330_0x0355;
            section = (ushort)0x0330;
            count = sections.Length;
            recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, section, count, null, 1000);
            if (recBuff == null)
            {
                throw new Exception("recive group s_pSETTINGS_0x" + section.ToString("X4") + "_" + (section + count).ToString("X4") + " error");
            }
            for (int i = 0; i < recBuff.Length / 2; i++)
            {
                settings[(int)sections[i]] = Convert.GetWord(recBuff, i * 2);
            }
            startAdrInBuff += count;

            // The nine registers 0x0356–0x035E are optional: when there is no reply, the
            // previously cached values stay and reading goes on.
            sections = Ust.s_pSETTINGS_0x0356_0x035E;
            section = (ushort)0x0356;
            count = sections.Length;
            recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, section, count, null, 1000);
            if (recBuff != null)
            {
                // The extra bound on sections.Length keeps a longer reply from indexing past the
                // id list.
                for (int i = 0; i < recBuff.Length / 2 && i < sections.Length; i++)
                {
                    settings[(int)sections[i]] = Convert.GetWord(recBuff, i * 2);
                }
                startAdrInBuff += count;
            }
            else
            {
                Logger.Warn("Не удалось прочитать уставки 0x0356-0x035E (превышение температуры / NTC)");
            }

            sections = Ust.s_pSETTINGS_0x0368_0x03C0;
            section = (ushort)0x0368;
            // This block holds 32-bit values, so 45 ids need 90 registers, and the reply is
            // decoded four bytes per id.
            count = sections.Length * 2;
            recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, section, count, null, 1000);
            if (recBuff == null)
            {
                throw new Exception("recive group s_pSETTINGS_0x0368_0x03C0 error");
            }
            for (int i = 0; i < recBuff.Length / 4; i++)
            {
                // Skips any id whose slot would fall outside the 252-slot cache.
                if ((int)sections[i] < 252)
                {
                    // Convert.GetWord32 at byte i * 4 joins register 0x0368 + 2i and the next one
                    // into the value for sections[i].
                    settings[(int)sections[i]] = Convert.GetWord32(recBuff, i * 4);
                }
                
            }
            startAdrInBuff += count;
            Logger.Info($"Чтение уставок окончено");

        }
        /// <summary>
        /// Makes data the cache (the same array, not a copy) and writes it in four requests. A
        /// missing reply on the first, second or fourth returns false at once, with earlier writes
        /// already applied on the device. The third write, 0x0356–0x035E, may fail without stopping
        /// the method.
        /// </summary>
        public override bool SetSettings(uint[] data, bool isAccessSettings = true)
        {
            settings = data;

            int startAdrInBuff = 0;
            int count = 0;

            int numUsto = 2;

            // count is 13 − 2 = 11, so the two words come from positions 11 and 12 of the 0x0300
            // array and go to registers 0x0300 + 11 = 0x030B and 0x030C.
            count = Ust.s_pSETTINGS_0x0300_0x030C.Length - numUsto;
            ushort[] buffForSend = new ushort[numUsto];
            for (int i = 0; i < buffForSend.Length; i++)
            {
                // The ushort cast keeps only the low 16 bits of each cached value.
                buffForSend[i] = (ushort)data[(int)Ust.s_pSETTINGS_0x0300_0x030C[count + i]];
            }

            var result = modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, (ushort)(0x0300 + count), numUsto, buffForSend);
            if (result == null)
            {
                return false;
            }

            startAdrInBuff += Ust.s_pSETTINGS_0x0300_0x030C.Length;

            // All 38 registers from 0x0330 in one request; overHeatSet's cached value fills both
            // of its positions.
            count = Ust.s_pSETTINGS_0x0330_0x0355.Length;
            buffForSend = new ushort[count];
            for (int i = 0; i < buffForSend.Length; i++)
            {
                // Ids outside the cache leave their word at 0.
                if ((int)Ust.s_pSETTINGS_0x0330_0x0355[i] < 252)
                {
                    buffForSend[i] = (ushort)data[(int)Ust.s_pSETTINGS_0x0330_0x0355[i]];
                }
            }
            result = modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, (ushort)(0x0330), count, buffForSend);
            if (result == null)
            {
                return false;
            }

            startAdrInBuff += Ust.s_pSETTINGS_0x0330_0x0355.Length;

            count = Ust.s_pSETTINGS_0x0356_0x035E.Length;
            buffForSend = new ushort[count];
            for (int i = 0; i < buffForSend.Length; i++)
            {
                if ((int)Ust.s_pSETTINGS_0x0356_0x035E[i] < 252)
                {
                    buffForSend[i] = (ushort)data[(int)Ust.s_pSETTINGS_0x0356_0x035E[i]];
                }
            }
            // Only the counter depends on this reply; a failure here does not make the method
            // return false.
            result = modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, (ushort)(0x0356), count, buffForSend);
            if (result != null)
            {
                startAdrInBuff += Ust.s_pSETTINGS_0x0356_0x035E.Length;
            }

            // Two registers per 32-bit value: 45 ids give 90 words, from 0x0368 through 0x03C1.
            count = Ust.s_pSETTINGS_0x0368_0x03C0.Length * 2;
            buffForSend = new ushort[count];
            for (int i = 0; i < buffForSend.Length / 2; i++)
            {
                // The two words that Convert.GetWords returns fill each pair in that order, so
                // value i lands at 0x0368 + 2i and the register after it.
                ushort[] sendData = Convert.GetWords(data[(int)Ust.s_pSETTINGS_0x0368_0x03C0[i]]);
                buffForSend[i * 2] = sendData[0];
                buffForSend[i * 2 + 1] = sendData[1];
            }

            result = modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, (ushort)(0x0368), count, buffForSend);
            if (result == null)
            {
                return false;
            }

            startAdrInBuff += Ust.s_pSETTINGS_0x0368_0x03C0.Length;

            return true;
        }

        public override uint[] GetFastSettings()
        {
            // The parameterless form passes force false; the overload below decides when to read.
            return GetFastSettings(false);
        }
        public override uint[] GetFastSettings(bool force = false)
        {
            // Every first or forced call allocates a fresh array before reading. A caller holding
            // the old array does not see the new values, and a failed read leaves the fresh array
            // mostly zero.
            if (fastsettings == null || force == true)
            {
                fastsettings = new uint[252];
                ReadFastSettingsFromDevice();
            }
            else
                if (force)
                    ReadFastSettingsFromDevice();
            return fastsettings;
        }


        public override void ReadFastSettingsFromDevice()
        {
            // Fills fastsettings from two reads: one register at 0x0316, then 45 registers from
            // 0x0358. The array must already exist, which GetFastSettings ensures; a missing reply
            // throws.
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 0x0316, 1, null, 1000);
            if (recBuff == null)
            {
                throw new Exception("recive group 0x030F error");
            }
            // The fast cache is indexed like the main settings cache, using the 0x0300 block's ids
            // by position; registers past that table have no id and are not kept.
            fastsettings[45] = (uint)Convert.GetDWord(recBuff, 0);

            int count = Ust.s_pSETTINGS_0x0368_0x03C0.Length;
            recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 0x0358, count, null, 1000);
            if (recBuff == null)
            {
                throw new Exception("recive group s_pSETTINGS_0x0368_0x03C0 error");
            }

            // Word 0 from 0x0358 goes to the slot of IVA_ID_SET_SYS_RS485, word 1 to
            // AVE_ID_SET_SYS_matrixFreq, and so on up to word 12.
            for (int i = 0; i < recBuff.Length / 2 && i < Ust.s_pSETTINGS_0x0300_0x030C.Length; i++)
            {
                fastsettings[(int)Ust.s_pSETTINGS_0x0300_0x030C[i]] = Convert.GetWord(recBuff, i * 2);
            }
        }

        public override uint[] GetFastSettings(ref ITransport serialPort, uint addrMb)
        {

            // The transport-and-address overloads keep the same cache; only the path that fills it
            // differs.
            return GetFastSettings(ref serialPort, addrMb, false);
        }
        public override uint[] GetFastSettings(ref ITransport serialPort, uint addrMb, bool force = false)
        {
            // Unlike GetFastSettings(bool), this allocates only when the cache is null, and
            // re-reads only when force is set; the reader then swaps in an array of its own.
            if (fastsettings == null)
            {
                fastsettings = new uint[252];
                ReadFastSettingsFromDevice(ref serialPort, addrMb);
            }
            else
                if (force)
                ReadFastSettingsFromDevice(ref serialPort, addrMb);
            return fastsettings;
        }
        public override void  ReadFastSettingsFromDevice(ref ITransport serialPort, uint addrMb)
        {
            // Builds into a temporary array and assigns it to fastsettings only after both reads
            // succeed, so a throw leaves the previous cache as it was.
            uint[] tmpfastsettings = new uint[252];

            int count = Ust.s_pSETTINGS_0x0368_0x03C0.Length;
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 0x0358, count, null, 1000);
            if (recBuff == null)
            {
                throw new Exception("recive group s_pSETTINGS_0x0368_0x03C0 error");
            }

            for (int i = 0; i < recBuff.Length / 2 && i < Ust.s_pSETTINGS_0x0300_0x030C.Length; i++)
            {
                tmpfastsettings[(int)Ust.s_pSETTINGS_0x0300_0x030C[i]] = Convert.GetWord(recBuff, i * 2);
            }

            count = Ust.s_pSETTINGS_0x0368_0x03C0.Length;
            // The second read repeats the first request, and its words replace the first pass's
            // words in the same 13 slots.
            recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 0x0358, count, null, 1000);
            if (recBuff == null)
            {
                throw new Exception("recive group s_pSETTINGS_0x0368_0x03C0 error");
            }

            for (int i = 0; i < recBuff.Length / 2 && i < Ust.s_pSETTINGS_0x0300_0x030C.Length; i++)
            {
                tmpfastsettings[(int)Ust.s_pSETTINGS_0x0300_0x030C[i]] = Convert.GetWord(recBuff, i * 2);
            }
            fastsettings = tmpfastsettings;
        }

    public override uint[] GetNtcCalTable(bool force = false)
        {
            // Returns the cached table unless force is set or nothing is cached. A failed read
            // keeps the old cache, so the result can be null when no read has ever succeeded.
            if (ntcCalTable != null && !force)
                return ntcCalTable;
            ReadNtcCalTableFromDevice();
            return ntcCalTable;
        }

        private void ReadNtcCalTableFromDevice()
        {
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, MMZalsaria.NTC_CAL_BASE, MMZalsaria.NTC_CAL_REGS, null, 1000);
            // Needs at least 29 × 4 = 116 bytes, the full 58-register reply; anything shorter only
            // logs a warning.
            if (recBuff == null || recBuff.Length < MMZalsaria.NTC_CAL_POINTS * 4)
            {
                Logger.Warn("Не удалось прочитать таблицу NTC 0x03C2-0x03FB");
                return;
            }
            uint[] table = new uint[MMZalsaria.NTC_CAL_POINTS];
            for (int i = 0; i < MMZalsaria.NTC_CAL_POINTS; i++)
            {
                // Point i is the 32-bit value in register 0x03C2 + 2i and the next one; point 28
                // ends at 0x03FB.
                table[i] = Convert.GetWord32(recBuff, i * 4);
            }
            // The cache is replaced only after every point has been decoded.
            ntcCalTable = table;
        }

        public override bool SetNtcCalTable(uint[] values)
        {
            // Writes all 29 points in one 58-register request. Entries beyond the 29th are
            // ignored; null or shorter arrays return false before any traffic.
            if (values == null || values.Length < MMZalsaria.NTC_CAL_POINTS)
                return false;
            ushort[] buffForSend = new ushort[MMZalsaria.NTC_CAL_REGS];
            for (int i = 0; i < MMZalsaria.NTC_CAL_POINTS; i++)
            {
                // Convert.GetDWord splits each value into the two words placed at positions 2i and
                // 2i + 1.
                ushort[] words = Convert.GetDWord(values[i]);
                buffForSend[i * 2] = words[0];
                buffForSend[i * 2 + 1] = words[1];
            }
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, MMZalsaria.NTC_CAL_BASE, MMZalsaria.NTC_CAL_REGS, buffForSend);
            // A reply starting FF FF 80 returns false and leaves the cache untouched, as does no
            // reply at all.
            if (recBuff != null && recBuff.Length >= 3 && recBuff[0] == 0xFF && recBuff[1] == 0xFF && recBuff[2] == 0x80)
                return false;
            if (recBuff == null)
            {
                Logger.Warn("Не удалось записать таблицу NTC 0x03C2-0x03FB");
                return false;
            }
            // The cache is created or updated only after a good reply, copying exactly 29 values.
            if (ntcCalTable == null)
                ntcCalTable = new uint[MMZalsaria.NTC_CAL_POINTS];
            Array.Copy(values, ntcCalTable, MMZalsaria.NTC_CAL_POINTS);
            return true;
        }

        public override bool SetNtcCalPoint(int index, uint value)
        {
            // Indexes outside 0–28 return false with no traffic. Index 28 writes 0x03C2 + 56 =
            // 0x03FA and 0x03FB.
            if (index < 0 || index >= MMZalsaria.NTC_CAL_POINTS)
                return false;
            ushort addr = (ushort)(MMZalsaria.NTC_CAL_BASE + index * 2);
            ushort[] buffForSend = Convert.GetDWord(value);
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, addr, 2, buffForSend);
            if (recBuff != null && recBuff.Length >= 3 && recBuff[0] == 0xFF && recBuff[1] == 0xFF && recBuff[2] == 0x80)
                return false;
            if (recBuff == null)
                return false;
            // Writing a point before any table read creates a cache of 29 zeros that holds just
            // this one value.
            if (ntcCalTable == null)
                ntcCalTable = new uint[MMZalsaria.NTC_CAL_POINTS];
            ntcCalTable[index] = value;
            return true;
        }

        public override bool SetUst(KakIdUst idUst, uint val)
        {
            // Splits val into two words with Convert.GetDWord and writes byteSize / 2 registers
            // from them at the id's address.
            ushort[] buffForSend = Convert.GetDWord(val);
            ushort addr = IvaUst.GetAddrSetting(idUst);
            uint ustCount = IvaUst.GetSetting(idUst).byteSize / 2;
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, addr, (int)ustCount, buffForSend);
            // A reply starting FF FF 80 returns false before the cache changes.
            if (recBuff != null && recBuff.Length >= 3 && recBuff[0] == 0xFF && recBuff[1] == 0xFF && recBuff[2] == 0x80)
                return false;
            // The cache takes val before the final null check, so it is updated even when no reply
            // came and the method returns false.
            if (this.settings != null)
            {
                this.settings[(int)idUst] = val;
            }
            return recBuff != null;
        }

        private bool WritePackedString(string val, int maxBytes, ushort baseAddr)
        {
            // Packs val into registers through DeviceStringCodec, with maxBytes as the limit, and
            // writes them from baseAddr. These writes do not touch the settings cache, so the
            // matching getter returns the old text until the map is read again.
            ushort[] buffForSend = global::Modbus.Utility.DeviceStringCodec.PackToRegisters(val, maxBytes);
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, baseAddr, buffForSend.Length, buffForSend);
            if (recBuff != null && recBuff.Length >= 3 && recBuff[0] == 0xFF && recBuff[1] == 0xFF && recBuff[2] == 0x80)
                return false;
            return recBuff != null;
        }

        /// <summary>
        /// Читает упакованную строку из нужных KakIdUst-уставок (берёт из кэша).
        /// </summary>
        private string ReadPackedString(params KakIdUst[] ids)
        {
            // GetSettings() reads the whole map from the device on its first call, so even a name
            // read can trigger the full block walk. After that, the dwords come from the cache in
            // the order given and are unpacked together.
            uint[] allSettings = this.GetSettings();
            uint[] dwords = new uint[ids.Length];
            for (int i = 0; i < ids.Length; i++)
            {
                dwords[i] = allSettings[(int)ids[i]];
            }
            return global::Modbus.Utility.DeviceStringCodec.UnpackFromDwords(dwords);
        }

        public override bool SetBluetothName(string val)
        {
            // 12 bytes match the three btname dwords read back by GetBluetothName, 3 × 4 bytes,
            // starting at 872 (0x0368).
            return WritePackedString(val, 12, 872);
        }

        public override bool SetOrganizationName(string val)
        {
            // 32 bytes cover the eight orgName dwords at registers 882–897.
            return WritePackedString(val, 32, 882);
        }

        public override bool SetObjectName(string val)
        {
            // Eight objName dwords from register 898.
            return WritePackedString(val, 32, 898);
        }

        public override bool SetCaseName(string val)
        {
            // Eight caseName dwords from register 914.
            return WritePackedString(val, 32, 914);
        }

        public override bool SetComment(string val)
        {
            // 64 bytes cover the sixteen comment dwords in registers 930 through 961.
            return WritePackedString(val, 64, 930);
        }

        /// <summary>
        /// Костыль для прошивки
        /// </summary>
        /// <returns></returns>
        public bool SetAccessAll()
        {
            // Writes a fixed value to 0x012A, the register SetAccess writes, and ignores the
            // reply; the result is always true.
            ushort[] buffForSend = new ushort[1] { 0x80F7 };
            modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, 0x012A, 1, buffForSend);
            return true;
        }

        public override bool SetAccess(ushort Pass)
        {
            ushort[] buffForSend = new ushort[1] { Pass };
            // Only a reply starting FF FF 80 returns false; with no reply at all, the method still
            // returns true.
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, 0x012A, 1, buffForSend);
            if (recBuff != null && recBuff.Length >= 3 && recBuff[0] == 0xFF && recBuff[1] == 0xFF && recBuff[2] == 0x80)
                return false;
            Logger.Debug($"Отправлен пароль на доступ");
            return true;
        }

        public override bool SetActivation(ushort Pass)
        {
            ushort[] buffForSend = new ushort[1] { Pass };
            // Same reply rule as SetAccess, for register 0x0241; GetActivationStatus reads 0x0240.
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, 0x0241, 1, buffForSend);
            if (recBuff != null && recBuff.Length >= 3 && recBuff[0] == 0xFF && recBuff[1] == 0xFF && recBuff[2] == 0x80)
                return false;
            Logger.Debug($"Отправлен код для активации");
            return true;
        }

        public override bool RestartWithUpdate()
        {
            ushort[] buffForSend = new ushort[1] { 5 };
            // Writes 5 to command register 1, the same value RestartDevice writes; same reply rule
            // as SetAccess.
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, 1, 1, buffForSend);
            if (recBuff != null && recBuff.Length >= 3 && recBuff[0] == 0xFF && recBuff[1] == 0xFF && recBuff[2] == 0x80)
                return false;
            Logger.Debug($"Отправлена команда на рестрат");
            return true;
        }

        public override bool SetNewPassAccess(ushort Pass)
        {
            ushort[] buffForSend = new ushort[1] { Pass };
            // The new password goes to 0x0329; same reply rule as SetAccess.
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, 0x0329, 1, buffForSend);
            if (recBuff != null && recBuff.Length >= 3 && recBuff[0] == 0xFF && recBuff[1] == 0xFF && recBuff[2] == 0x80)
                return false;
            Logger.Debug($"Отправлен новый пароль на установку");
            return true;
        }

        /// <summary>
        /// запрос уровня доступа
        /// </summary>
        public override byte? GetAccess()
        {
            Logger.Debug($"Запрос доступа");
            // The level is byte 1 of the reply, the low byte of the big-endian register, so only
            // values 0–255 come through. No reply, or a reply starting FF FF 80, gives null.
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 0x0129, 1, null, 1000);
            if (recBuff != null && recBuff.Length >= 3 && recBuff[0] == 0xFF && recBuff[1] == 0xFF && recBuff[2] == 0x80)
                return null;

            if (recBuff == null)
            {
                return null;
            }
            else
            {
                Logger.Debug($"получен уровнь доступа{(recBuff == null ? (byte?)null : recBuff[1]) }");
                return recBuff[1];
            }
        }

        public override byte? GetActivationStatus()
        {
            Logger.Debug($"Запрос статуса активации");
            // Reads 0x0240 and returns its low byte, with the same null cases as GetAccess.
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 0x0240, 1, null, 1000);

            if (recBuff != null && recBuff.Length >= 3 && recBuff[0] == 0xFF && recBuff[1] == 0xFF && recBuff[2] == 0x80)
                return null;

            if (recBuff == null)
            {
                return null;
            }
            else
            {
                Logger.Debug($"получен статус активации {(recBuff == null ? (byte?)null : recBuff[1]) }");
                return recBuff[1];
            }
        }
        #region Работа с временем

        public override bool SynchTime(DateTime dateTimelocal, TimeZoneInfo timeZone)
        {
            // ToUniversalTime converts by the value's Kind, and an Unspecified value is treated as
            // local time. The device gets UTC fields, and GetDateTime adds the offset back.
            DateTime dateTime = dateTimelocal.ToUniversalTime();

            Logger.Debug($"Начало установки времени:{dateTimelocal}");

            try
            {
                ushort addr = 0x0108;
                // Nine registers from 0x0108: 0, second, minute, hour, weekday, day, month, year
                // and offset. DayOfWeek + 1 makes Sunday 1 and Saturday 7.
                ushort[] buffForSend = new ushort[] {
                0,
                (ushort)dateTime.Second, //сек
                (ushort)dateTime.Minute, //мин
                (ushort)dateTime.Hour,//час
                (ushort)(((int)dateTime.DayOfWeek) + 1),//день недели
                (ushort)dateTime.Day, //день
                (ushort)dateTime.Month, //месяц
                (ushort)dateTime.Year, // год
                (ushort)(short)timeZone.BaseUtcOffset.TotalMinutes //часовой пояс 
        };
                // The offset word is BaseUtcOffset in minutes, without daylight saving; negative
                // values go out as two's complement, so −300 is sent as 0xFED4. Only a reply
                // starting FF FF 80 returns false.
                byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, addr, buffForSend.Length, buffForSend);
                if (recBuff != null && recBuff.Length >= 3 && recBuff[0] == 0xFF && recBuff[1] == 0xFF && recBuff[2] == 0x80)
                    return false;
                return true;
            }
            finally
            {
                // The finally logs the UTC time even when the write throws.
                Logger.Debug($"Окончание установки времени:{dateTime}");
            }
        }

        public override byte[] ReadTime()
        {
            // Returns the raw 18 bytes of the nine clock registers, or null when the reply starts
            // FF FF 80.
            ushort addr = 0x0108;
            byte[] buffer = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, addr, 9);
            if (buffer != null && buffer.Length >= 3 && buffer[0] == 0xFF && buffer[1] == 0xFF && buffer[2] == 0x80)
                return null;
            return buffer;
        }

        #endregion

        #region Самодиагностика  есть сигнал или нет

        public override bool[] GetSignalssSelfDiagnostic()
        {
            // Collects 17 flags from two registers at 0x0390, skipping bit numbers 3, 4, 9, 10 and
            // 11, so bits 0–21 are examined.
            ushort addr = 0x0390;
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, addr, 2);

            if (recBuff == null)
                return null;

            bool[] signalsAll = new bool[COUNT_SIGN_DIAG];
            int k = 0;
            int numBit = 0;
            while (k < COUNT_SIGN_DIAG)
            {
                int numByte = numBit / 8;
                // Registers arrive high byte first, so bit numbers 0–7 live in byte 1 and 8–15 in
                // byte 0. numBit 9 gives byte 1, swapped to 0; numBit 21 gives byte 2, swapped to
                // 3.
                numByte = (numByte % 2 == 1 ? (numByte - 1) : (numByte + 1));
                if (numBit!=3 && numBit!=4 && numBit!=9 && numBit!=10 && numBit!=11)
                {
                    // Flag k takes the next bit that is not skipped, so flag 3 is bit 5.
                    signalsAll[k] = (recBuff[numByte] & ((byte)(1 << (numBit % 8)))) > 0;
                    k++;
                }
                numBit++;
            }
            return signalsAll;
        }
        #endregion

        /// <summary>
        /// Запрашивает состояние дискретных входов
        /// </summary>
        /// <returns></returns>
        public override bool[] GetDI()
        {
            // One flag from register 0x0130, read after Convert.GetByteModbus reorders the reply;
            // the mask 1 << j is bit 0 for the single flag.
            bool[] resp = new bool[COUNT_DI];
            int addr = 0x0130;
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, (int)Math.Ceiling((double)COUNT_DI / 16), null, 1000);
            if (recBuff == null)
                return null;
            recBuff = Convert.GetByteModbus(recBuff);
            for (int j = 0; j < COUNT_DI; j++)
            {
                int numByte = j / 8;
                resp[j] = (recBuff[numByte] & (byte)(1 << j)) > 0;
            }
            return resp;
        }

        public override byte[] UpdatePixMatrix(short curr, short count)
        {
            // Asks for count pixel columns starting at curr. The reply comes back unparsed, and
            // UpdatePixMatrixInfo decodes it.
            ushort subID = 23; // Требование пакета
            
            byte[] bufForSend_currVal = Convert.GetInt16(curr); // Требование пакета, старший первый откуда мы читаем
            byte[] bufForSend_count = Convert.GetInt16(count); // Требование пакета, старший первый сколько мы читаем


            byte[] bufForSend_full = new byte[bufForSend_currVal.Length + bufForSend_count.Length]; 

            // Установка значения номера колонки (нуля)
            bufForSend_full[0] = bufForSend_currVal[0];
            bufForSend_full[1] = bufForSend_currVal[1];

            // Установка значения количества читаемых колонок
            bufForSend_full[2] = bufForSend_count[0];
            bufForSend_full[3] = bufForSend_count[1];

            // Формируем запрос
            byte[] recBuff = modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, subID, bufForSend_full.Length, bufForSend_full, 1000);
            
            return recBuff;
        }

        /// <summary>
        /// Запрашивает минимаьную температуру и контрольную температуру не более 4.5
        /// </summary>
        /// <returns></returns>
        public override float[] GetTminTa()
        {
            // Four registers at 0x0700 hold two floats, bytes 0–3 and 4–7. GetAOSPrimary and
            // GetAOSSecondary read from the same start, as the first two of fifteen.
            int addr = 0x0700;
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, 0x04);

            if (recBuff == null)
                return null;

            float[] resp = new float[]{
                Convert.GetFloat(recBuff, 0),
                Convert.GetFloat(recBuff, 4)
            };
            return resp;
        }
        /// <summary>
        /// получение состояний дискретных выводов
        /// </summary>
        /// <returns></returns>
        public override bool[] GetDO()
        {
            // Two output flags from register 0x0131, the register SetDo writes, using bit j % 8 of
            // the reordered bytes.
            bool[] resp = new bool[COUNT_DO];
            int addr = 0x0131;
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, (int)Math.Ceiling((double)COUNT_DO / 16), null, 1000);
            if (recBuff == null)
                return null;
            recBuff = Convert.GetByteModbus(recBuff);
            for (int j = 0; j < COUNT_DO; j++)
            {
                int numByte = j / 8;
                resp[j] = (recBuff[numByte] & (byte)(1 << (j % 8))) > 0;
            }
            return resp;
        }

        /// <summary>
        /// запрос метки времени установки аварии по перегреву
        /// </summary>
        /// <returns></returns>
        public override int[] GetDiagnosticTimestamp()
        {
            // Four registers at 0x0121 give two 32-bit values, from bytes 0–3 and 4–7.
            int addr = 0x0121;
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, 0x04);
            if (recBuff == null)
                return null;
            int[] resp = new int[] {
                    Convert.GetDWord(recBuff, 0),
                    Convert.GetDWord(recBuff, 4)
                };
            return resp;
        }
        public override byte[] GetMaximetrTimestamp()
        {
            // Four raw registers from 0x0600, returned undecoded.
            int addr = 0x0600;
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, 0x04);
            if (recBuff == null)
                return null;
            return recBuff;
        }

        /// <summary>
        /// Получаем флаги предупеприльного диагностического сигнала и перегрева
        /// True - сигнал прошел
        /// </summary>
        /// <returns></returns>
        public override bool[] GetDiagnostic()
        {
            // Ten flags from register 0x0120. After GetByteModbus, flags 0–7 come from byte 0 and
            // flags 8–9 from byte 1.
            bool[] resp = new bool[COUNT_DIAGNOSTIC];
            int addr = 0x0120;
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, (int)Math.Ceiling((double)COUNT_DIAGNOSTIC / 16), null, 1000);
            if (recBuff == null)
                return null;
            recBuff = Convert.GetByteModbus(recBuff);
            for (int j = 0; j < COUNT_DIAGNOSTIC; j++)
            {
                int numByte = j / 8;
                resp[j] = (recBuff[numByte] & (byte)(1 << (j % 8))) > 0;
            }
            return resp;
        }

        /// <summary>
        /// установка дискретных выводов
        /// </summary>
        /// <param name="numDo">0 или 1</param>
        /// <param name="val"></param>
        public override void SetDo(int numDo, bool val)
        {
            int addr = 0x0131;
            // numDo / 16 is 0 for outputs 0–15, so the buffer is one word. With val true, only bit
            // numDo % 16 is set, so output 1 writes 0x0002. With val false the word is 0, which
            // clears every output in that register.
            double m = Math.Floor((double)(numDo / 16));
            ushort[] buffForSend = new ushort[m == 0 ? 1 : (int)m];
            if (val)
            {
                buffForSend[numDo / 16] = (ushort)(1 << (numDo % 16));
            }

            // The reply is not checked.
            modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, (ushort)addr, buffForSend.Length, buffForSend);
        }

        /// <summary>
        /// пуск осцилографирования (осцилографирование проходит 1 сек)
        /// </summary>
        /// <returns></returns>
        public override bool GetProcessPuskOscill()
        {
            // Reads register 0x200 and reports whether its low byte is nonzero; no reply gives
            // false.
            int addr = 0x200;
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, 0x01);
            if (recBuff == null)
                return false;
            return recBuff[1] != 0;
        }

        /// <summary>
        /// состояние дискретных входов после кнопки
        /// </summary>
        /// <returns></returns>
        public override bool[] GetPO()
        {
            // The PO readers differ only in the register they read: 0x0140 here, 0x0141 for
            // GetPOOsc, 0x0380 for GetFlagOscPO and 0x0384 for GetFlagPO. Each decodes one flag
            // from bit 0 after GetByteModbus.
            bool[] resp = new bool[(int)IdPo.PO_COUNT];
            int addr = 0x0140;
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, (int)Math.Ceiling((double)(int)IdPo.PO_COUNT / 16), null, 1000);
            if (recBuff == null)
                return null;
            recBuff = Convert.GetByteModbus(recBuff);
            for (int j = 0; j < (int)IdPo.PO_COUNT; j++)
            {
                int numByte = j / 8;
                resp[j] = (recBuff[numByte] & (byte)(1 << j)) > 0;
            }
            return resp;
        }

        /// <summary>
        /// состояние дискретных входов после кнопки осциллографирования
        /// </summary>
        /// <returns></returns>
        public override bool[] GetPOOsc()
        {
            bool[] resp = new bool[(int)IdPo.PO_COUNT];
            int addr = 0x0141;
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, (int)Math.Ceiling((double)(int)IdPo.PO_COUNT / 16), null, 1000);
            if (recBuff == null)
                return null;
            recBuff = Convert.GetByteModbus(recBuff);
            for (int j = 0; j < (int)IdPo.PO_COUNT; j++)
            {
                int numByte = j / 8;
                resp[j] = (recBuff[numByte] & (byte)(1 << j)) > 0;
            }
            return resp;
        }

        /// <summary>
        /// флаг работы осциллографирования по входу
        /// </summary>
        /// <returns></returns>
        public override bool[] GetFlagOscPO()
        {
            bool[] resp = new bool[(int)IdPo.PO_COUNT];
            int addr = 0x0380;
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, (int)Math.Ceiling((double)(int)IdPo.PO_COUNT / 16), null, 1000);
            if (recBuff == null)
                return null;
            recBuff = Convert.GetByteModbus(recBuff);
            for (int j = 0; j < (int)IdPo.PO_COUNT; j++)
            {
                int numByte = j / 8;
                resp[j] = (recBuff[numByte] & (byte)(1 << j)) > 0;
            }
            return resp;
        }

        /// <summary>
        /// маска флагов о срабатывании входов
        /// </summary>
        /// <returns></returns>
        public override byte[] GetMaskFlagOscPO()
        {
            bool[] resp = new bool[(int)IdPo.PO_COUNT];
            int addr = 0x0380;
            // Returns the raw register 0x0380 for SetOscPoFlags' read-modify-write.
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, (int)Math.Ceiling((double)(int)IdPo.PO_COUNT / 16), null, 1000);
            if (recBuff == null)
                return null;
            return recBuff;
        }

        public override bool[] GetFlagPO()
        {
            bool[] resp = new bool[(int)IdPo.PO_COUNT];
            int addr = 0x0384;
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, (int)Math.Ceiling((double)(int)IdPo.PO_COUNT / 16), null, 1000);
            if (recBuff == null)
                return null;
            recBuff = Convert.GetByteModbus(recBuff);
            for (int j = 0; j < (int)IdPo.PO_COUNT; j++)
            {
                int numByte = j / 8;
                resp[j] = (recBuff[numByte] & (byte)(1 << j)) > 0;
            }
            return resp;
        }
        public override byte[] GetMaskFlagPO()
        {
            bool[] resp = new bool[(int)IdPo.PO_COUNT];
            int addr = 0x0384;
            // Returns the raw register 0x0384 for SetPoFlags' read-modify-write.
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, (int)Math.Ceiling((double)(int)IdPo.PO_COUNT / 16), null, 1000);
            if (recBuff == null)
                return null;

            return recBuff;
        }

        public override void SetPoFlag(int numDo, bool val)
        {
            // Same single-register write as SetDo, aimed at 0x0384: val true sets only bit numDo %
            // 16, and val false writes 0.
            int addr = 0x0384;
            double m = Math.Floor((double)(numDo / 16));
            ushort[] buffForSend = new ushort[m == 0 ? 1 : (int)m];
            if (val)
            {
                buffForSend[numDo / 16] = (ushort)(1 << (numDo % 16));
            }

            modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, (ushort)addr, buffForSend.Length, buffForSend);
        }
        public override void SetPoFlags(bool[] maskEdit, bool[] maskVal)
        {
            // Read-modify-write of 0x0384: reads the current value, sets or clears bit i for each
            // index where maskEdit is true, then writes the result back as words. Only PO_COUNT
            // indexes are visited, so both masks need at least one entry. A failed read returns
            // without writing.
            int addr = 0x0384;
            byte[] recBuff = GetMaskFlagPO();
            if (recBuff == null)
                return;
            int val = Convert.GetDWord(recBuff, 0);
            for (int i = 0; i < (int)IdPo.PO_COUNT; i++)
            {
                if (maskEdit[i] == true)
                {
                    if (maskVal[i] == false)
                        val = (val & (~(1 << i)));
                    else
                        val = val | (1 << i);
                }
            }
            //сделано в старом не трогаем
            ushort[] buffForSend = Convert.GetWords((uint)val);
            // A multi-register write here, where SetPoFlag uses a single-register write.
            modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, (ushort)addr, buffForSend.Length, buffForSend);
        }

        public override void SetOscPoFlag(int numDo, bool val)
        {
            // SetPoFlag's counterpart for register 0x0380.
            int addr = 0x0380;
            double m = Math.Floor((double)(numDo / 16));
            ushort[] buffForSend = new ushort[m == 0 ? 1 : (int)m];
            if (val)
            {
                buffForSend[numDo / 16] = (ushort)(1 << (numDo % 16));
            }

            modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, (ushort)addr, buffForSend.Length, buffForSend);
        }
        public override void SetOscPoFlags(bool[] maskEdit, bool[] maskVal)
        {
            // SetPoFlags' counterpart for register 0x0380, with the same read-modify-write and
            // mask rules.
            int addr = 0x0380;
            byte[] recBuff = GetMaskFlagOscPO();
            if (recBuff == null)
                return;
            int val = Convert.GetDWord(recBuff, 0);
            for (int i = 0; i < (int)IdPo.PO_COUNT; i++)
            {
                if (maskEdit[i] == true)
                {
                    if (maskVal[i] == false)
                        val = (val & (~(1 << i)));
                    else
                        val = val | (1 << i);
                }
            }
            //сделано в старом не трогаем
            ushort[] buffForSend = Convert.GetWords((uint)val);
            modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, (ushort)addr, buffForSend.Length, buffForSend);
        }

        /// <summary>
        /// получение данных по каналам
        /// </summary>
        /// <param name="numMaxim"></param>
        /// <returns></returns>
        public override Maximetr GetMaximetr(int numMaxim)
        {
            // Each record is 8 registers from 0x0168: numMaxim 3 reads 0x0168 + 24 = 0x0180
            // through 0x0187.
            int addr = 0x0168 + (((numMaxim * 16) / 2));
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, 0x08);
            if (recBuff == null)
                return null;
            Maximetr resp = new Maximetr(recBuff, 0);
            return resp;
        }

        public override List<Maximetr> GetMaximetrs()
        {
            List<Maximetr> maxlist = new List<Maximetr>();
            // One request for 96 registers covers 12 records of 16 bytes each, decoded at byte i *
            // 16.
            int addr = 0x0168;
            int cnt = 96;
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, cnt);
            if (recBuff == null)
                return null;
            for (int i = 0; i < 12; i++)
            {
                Maximetr maxTmp = new Maximetr(recBuff, i * 16);
                maxlist.Add(maxTmp);
            }

            return maxlist;
        }

        /// <summary>
        /// значения аналоговых выходов
        /// </summary>
        /// <param name="numAos"></param>
        /// <returns></returns>
        public override float GetAOSAdc(int numAos)
        {
            // Channel n's float is at register 512 + 2n, so channel 3 reads registers 518–519.
            int addr = 512 + (((numAos * 4) / 2));
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, 0x02);
            if (recBuff == null)
                return 0f;

            // Swaps the two bytes in each register before BitConverter, which reads in host byte
            // order. On a little-endian host, registers 0000 3F80 arrive as 00 00 3F 80, become 00
            // 00 80 3F and read as 1.0, so the low word comes first.
            for (int i = 0; i < 2; i++)//перестановка
            {
                int j = i * 2;
                byte tmp = recBuff[j];
                recBuff[j] = recBuff[j + 1];
                recBuff[j + 1] = tmp;
            }

            return BitConverter.ToSingle(recBuff,0);
        }

        public override float[] GetAOSAdc()
        {
            float[] vals = new float[COUNT_ADC];
            // Six separate requests, one per channel; a channel with no reply shows as 0f.
            for (int i = 0; i < COUNT_ADC; i++)
            {
                vals[i] = GetAOSAdc(i);
            }
            return vals;
        }

        public override float GetAOSSecondary(int numAos, int baseAddr)
        {
            // Reads the float at baseAddr + 2n with Convert.GetFloat, without GetAOSAdc's byte
            // swap; no reply yields 0f.
            int addr = baseAddr + (((numAos * 4) / 2));
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, 0x02);
            if (recBuff == null)
                return 0f;

            return Convert.GetFloat(recBuff, 0);
        }

        public override float[] GetAOSSecondary()
        {
            // Thirty registers from 0x0700, decoded as 15 floats at four-byte steps.
            int addr = 0x0700;
            float[] data = new float[15];
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, 30);
            if (recBuff == null)
                return null;
            for (int i = 0; i < 15; i++)
            {
                data[i] = Convert.GetFloat(recBuff, i * 4);
            }
            return data;
        }

        public override float[] GetAOSPowerSecondary()
        {
            // Three requests, at 0x0746, 0x0748 and 0x074A, through GetAOSSecondary.
            int addr = 0x0746;
            float[] data = new float[3];
            
            for (int i = 0; i < 3; i++)
            {
                data[i] = GetAOSSecondary(i, addr);
            }
            return data;
        }

        public override float GetAOSPrimary(int numAos, int baseAddr)
        {
            // Same address rule and decode as GetAOSSecondary.
            int addr = baseAddr + (((numAos * 4) / 2));
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, 0x02);
            if (recBuff == null)
                return 0f;

            return Convert.GetFloat(recBuff, 0);
        }

        public override float[] GetAOSPrimary()
        {
            // The same 15-float read from 0x0700 as GetAOSSecondary.
            int addr = 0x0700;
            float[] data = new float[15];
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, 30);
            if (recBuff == null)
                return null;
            for (int i = 0; i < 15; i++)
            {
                data[i] = Convert.GetFloat(recBuff, i * 4);
            }
            return data;
        }

        public override float[] GetAOSPowerPrimary()
        {
            // Four floats at 0x06C6, 0x06C8, 0x06CA and 0x06CC, one request each.
            int addr = 0x06C6;
            float[] data = new float[4];
            for (int i = 0; i < 4; i++)
            {
                data[i] = GetAOSPrimary(i, addr);
            }
            return data;
        }

        public override float GetAOSFreqPrimary()
        {
            // One float at 0x068C, read as channel 0 of GetAOSPrimary.
            int addr = 0x068C;
    
            return GetAOSPrimary(0, addr);
        }
        /// <summary>
        /// срабатывания порогов ??
        /// </summary>
        /// <returns></returns>
        public override bool[] GetBOS()
        {
            // Eleven flags from one register at 0x0134, read from the raw reply without
            // GetByteModbus: bits 0–7 come from the first byte received and 8–10 from the second.
            bool[] resp = new bool[COUNT_BOS];
            int addr = 0x0134;
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, (int)Math.Ceiling((double)COUNT_BOS/16), null, 1000);
            if (recBuff == null)
                return null;
            for (int j = 0; j < COUNT_BOS; j++)
            {
                int numByte = j / 8;
                resp[j] = (recBuff[numByte] & (byte)(1 << (j % 8))) > 0;
            }
            return resp;
        }

        /// <summary>
        /// состояние диодов
        /// </summary>
        /// <returns></returns>
        public override bool[] GetDiods()
        {
            // Six flags, all from the first raw byte of register 0x0135.
            bool[] resp = new bool[COUNT_DIODS];
            int addr = 0x0135;
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, (int)Math.Ceiling((double)COUNT_DIODS / 16), null, 1000);
            if (recBuff == null)
                return null;
            for (int j = 0; j < COUNT_DIODS; j++)
            {
                int numByte = j / 8;
                resp[j] = (recBuff[numByte] & (byte)(1 << (j % 8))) > 0;
            }
            return resp;
        }

        /// <summary>
        /// состояние звука
        /// </summary>
        /// <returns></returns>
        public override bool[] GetBIS()
        {
            // 24 flags need two registers from 0x0137; flag j is bit j % 8 of raw byte j / 8.
            bool[] resp = new bool[COUNT_BIS];
            int addr = 0x0137;
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, (int)Math.Ceiling((double)COUNT_BIS / 16), null, 1000);
            if (recBuff == null)
                return null;
            for (int j = 0; j < COUNT_BIS; j++)
            {
                int numByte = j / 8;
                resp[j] = (recBuff[numByte] & (byte)(1 << (j % 8))) > 0;
            }
            return resp;
        }

        public override AdcChanelsData[] GetAdcChanelsData()
        {
            // Each element is replaced by what GetAdcChanelData returns, with one request per
            // channel.
            AdcChanelsData[]  resp = new AdcChanelsData[COUNT_ADC];
            for (int i = 0; i < COUNT_ADC; i++)
            {
                resp[i] = new AdcChanelsData();
                resp[i] = GetAdcChanelData(i);
            }
            return resp;
        }

        public override AdcChanelsData GetAdcChanelData(int numAos)
        {
            AdcChanelsData resp = new AdcChanelsData();
            // Channel n's 96-register block starts at 0x1100 + 96n. Floats are taken at bytes 0,
            // 4, 8, 12 and 16: constVal, then curVal and ugol of the first Garmonica, then
            // AdcMinVal and AdcMaxVal.
            int addr = StartAddrAosData + (numAos * LengthOneData);
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, LengthOneData, null, 1000);
            resp.constVal = Convert.GetFloat(recBuff, 0);
            Garmonica garmonica = new Garmonica();
            garmonica.curVal = Convert.GetFloat(recBuff, 4);
            garmonica.ugol = Convert.GetFloat(recBuff, 8);
            resp.garmonicas[0] = garmonica;
            resp.AdcMinVal = Convert.GetFloat(recBuff, 12);
            resp.AdcMaxVal = Convert.GetFloat(recBuff, 16);

            return resp;
        }

        public override float GetKoef(int numAos)
        {
            // Channel n's calibration block starts at 0x14E0 + 256n. Its first float, in registers
            // 0–1, is the value read here and written by SetKoef.
            ushort addr = (ushort)(StartAddrAosSettings + (numAos * LengthOneSetting));
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, addr, 0x02);
            float resp = 0f;
            if (recBuff != null)
            {
                resp = Convert.GetFloat(recBuff, 0);
            }
            return resp;
        }

        public override bool SetKoef(int numAos, float val)
        {
            // Writes the float's two words from Convert.GetDWord to the first two registers of the
            // channel's block; success means a non-null reply.
            ushort addr = (ushort)(StartAddrAosSettings + (numAos * LengthOneSetting));
            ushort[] buffForSend = Convert.GetDWord(val);
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, addr, buffForSend.Length, buffForSend);
            return recBuff != null;
        }

        public override bool SetKoefT(int numAos, float val)
        {
            // The channel argument is replaced with 5, so the write always goes to 0x14E0 + 1280 +
            // 52 = 0x1A14, whatever numAos was.
            numAos = 5;

            ushort addr = (ushort)(StartAddrAosSettings + (numAos * LengthOneSetting)+4+48);
            ushort[] buffForSend = Convert.GetDWord(val);
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, addr, buffForSend.Length, buffForSend);
            return recBuff != null;
        }

        public override bool SetKoefTransformT(int numAos, float val)
        {
            // Same fixed channel 5, two registers further on: 0x1A16.
            numAos = 5;

            ushort addr = (ushort)(StartAddrAosSettings + (numAos * LengthOneSetting) + 4 + 48 + 2);
            ushort[] buffForSend = Convert.GetDWord(val);
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, addr, buffForSend.Length, buffForSend);
            return recBuff != null;
        }

        public override float GetKoefGarmonic(int numAos)
        {
            // Reads the float at register 2 of the channel's block, the slot SetKoefGarmonic
            // writes for harmonic 0.
            int addr = StartAddrAosSettings + (numAos * LengthOneSetting) + 2;
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, 0x02);
            float resp = 0f;
            if (recBuff != null)
            {
                resp = Convert.GetFloat(recBuff, 0);
            }
            return resp;
        }

        public override bool SetKoefGarmonic(int numAos, float val, int numGarmonic = 0)
        {
            // Writes register 2 + 2 × numGarmonic of the block; harmonic 1 on channel 0 is 0x14E0
            // + 4 = 0x14E4.
            ushort addr = (ushort)(StartAddrAosSettings + (numAos * LengthOneSetting)+2+ (numGarmonic*2));
            ushort[] buffForSend = Convert.GetDWord(val);
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, addr, buffForSend.Length, buffForSend);
            return recBuff != null;
        }


        public override bool SetLeftGranRange(int numAos, int numRange, float val)
        {
            // Left bounds start at register 4 of the block, two registers per range: channel 0,
            // range 3 is 0x14E0 + 10 = 0x14EA.
            ushort addr = (ushort)(StartAddrAosSettings + (numAos * LengthOneSetting) + 4+(numRange*2));
            ushort[] buffForSend = Convert.GetDWord(val);
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, addr, buffForSend.Length, buffForSend);
            return recBuff != null;
        }


        public override bool SetKoefKRange(int numAos, int numRange, float val)
        {
            // K coefficients start 40 registers after the bounds, at block register 44.
            ushort addr = (ushort)(StartAddrAosSettings + (numAos * LengthOneSetting) + 4 + 40 + (numRange * 2));
            ushort[] buffForSend = Convert.GetDWord(val);
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, addr, buffForSend.Length, buffForSend);
            return recBuff != null;
        }


        public override bool SetKoefBRange(int numAos, int numRange, float val)
        {
            // B coefficients start at block register 84, 40 registers after the K run.
            ushort addr = (ushort)(StartAddrAosSettings + (numAos * LengthOneSetting) + 4 + 80 + (numRange * 2));
            ushort[] buffForSend = Convert.GetDWord(val);
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, addr, buffForSend.Length, buffForSend);
            return recBuff != null;
        }

        public override AdcChanelsSettings[] GetAdcChanelsSettings()
        {
            // One GetAdcChanelSetting call per channel; a channel whose reads fail comes back as
            // null.
            AdcChanelsSettings[] resp = new AdcChanelsSettings[COUNT_ADC];
            for (int i = 0; i < COUNT_ADC; i++)
            {
                resp[i] = new AdcChanelsSettings();
                resp[i] = GetAdcChanelSetting(i);
            }
            return resp;
        }
        public override AdcChanelsSettings GetAdcChanelSetting(int numAos)
        {
            AdcChanelsSettings resp = new AdcChanelsSettings();
            int addr = (ushort)(StartAddrAosSettings + (numAos * LengthOneSetting));
            // Reads the first 128 registers of the block in two 64-register requests, then joins
            // them into one 256-byte buffer.
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, 64);
            byte[] recBuffTmp = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)(addr + 64), 64);
            if (recBuff == null || recBuffTmp == null)
                return null;
            byte[] buff = new byte[recBuff.Length + recBuffTmp.Length];
            for (int i = 0; i < recBuff.Length; i++)
            {
                buff[i] = recBuff[i];
            }
            for (int i = 0; i < recBuffTmp.Length; i++)
            {
                buff[recBuff.Length + i] = recBuffTmp[i];
            }
            resp.OffsetAdc = Convert.GetFloat(buff, 0);
            resp.Ku1 = Convert.GetFloat(buff, 4);
            int numByte = 8;
            int _countR = resp.Ranges.Length;
            // Bounds, K and B are three consecutive float arrays of Ranges.Length each, starting
            // at byte 8. With 20 ranges, K starts at byte 88 (register 44) and B at byte 168
            // (register 84), the offsets the range setters use.
            for (int i = 0; i < _countR; i++)
            {
                resp.Ranges[i].LeftGran = Convert.GetFloat(buff, numByte + (i * 4));
                resp.Ranges[i].KoefK = Convert.GetFloat(buff, numByte + (i * 4) + (_countR * 4));
                resp.Ranges[i].KoefB = Convert.GetFloat(buff, numByte + (i * 4) + (_countR * 4 * 2));
            }
            // After the three arrays come two more floats, OffsetAdcT and KuT.
            numByte += _countR * 12;

            resp.OffsetAdcT = Convert.GetFloat(buff, numByte);
            numByte += 4;
            resp.KuT = Convert.GetFloat(buff, numByte);
            return resp;
        }

        public override float GetAdcChanelNumGarmonic(int numAos, int numGarmonic)
        {
            float resp = 0f;
            int addr = StartAddrAosData + (numAos * LengthOneData);
            byte[] recBuff;
            // Harmonic 0 reads the block's first float. Harmonic n ≥ 1 reads base + 2 + 4(n − 1),
            // because each harmonic takes four registers, curVal then ugol, as GetAdcChanelData
            // decodes. Channel 1, harmonic 2 reads 0x1160 + 6 = 0x1166.
            if (numGarmonic == 0)
                recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, 0x02);
            else
            {
                addr = addr + 2 + (((numGarmonic) - 1) * 4);
                recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, 0x02);
            }
            if (recBuff != null)
                resp = Convert.GetFloat(recBuff, 0);
            return resp;
        }

        public override byte[] GetSettingsUsb()
        {
            return null;
        }

        public override byte[] SetSettingsRs485Usb(byte[] settings)
        {
            return null ;
        }
        public override bool checkIsFirmware()
        {
            // Any reply to a 64-register read at 0x0100 counts as firmware being present.
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 0x0100, 64, null, 1000);
            return recBuff != null;
        }
        public override bool checkIsFirmwareForTest(int timeWaitResponse_ms)
        {
            // Same probe with a timeout the caller chooses.
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 0x0100, 64, null, timeWaitResponse_ms);
            return recBuff != null;
        }
        public override bool SetTestWd()
        {
            // Writes 0x8000 to 0x0127; GetSostTestWd reads that register back.
            ushort[] buffForSend = new ushort[] {0x8000};
            ushort addr = 0x0127;
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, addr, 1, buffForSend);
            return recBuff != null;
        }
        public override byte[] GetSostTestWd()
        {
            ushort addr = 0x0127;
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, addr, 1, null);
            return recBuff;
        }
        public override bool SetTestKeyboard(byte timeoutTest = 0)
        {
            // Low byte 1 with the timeout in the high byte: timeoutTest 10 writes 0x0A01 to
            // 0x0125.
            ushort[] buffForSend = new ushort[] { (ushort)0x1 };
            buffForSend[0] = (ushort)(buffForSend[0] | (ushort)(timeoutTest << 8));
            ushort addr = 0x0125;
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, addr, 1, buffForSend);
            return recBuff != null;
        }
        public override byte[] GetSostTestKb()
        {
            // Status comes from 0x0124, the register just below the one SetTestKeyboard writes.
            ushort addr = 0x0124;
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, addr, 1, null);
            return recBuff;
        }
        public override byte[] get4toto() {
            // One raw register from 0x1000.
            ushort addr = 0x1000;
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, addr, 1, null);
            return recBuff;
        }
        public override byte[] GetDevInfo(byte[] listParam)
        {
            return null;
        }

        public override bool RebootToBootloader()
        {
            return false;
        }

        public override bool SetSostDiods(int Sost)
        {
            return false;
        }

        public override bool SetSostDiod(int Sost, int numSign)
        {
            return false;
        }

        public override bool SetSostBlinkers(int Sost)
        {
            return false;
        }
        public override bool SetSostBlinkers(int numBlinker, int Sost)
        {
            return false;
        }

        public override FileInfomations OpenFileInf(byte typeOpen,string pathFile)
        {
            // Wraps OpenFile's reply in FileInfomations; no reply gives null.
            byte[] resp = OpenFile(typeOpen, pathFile);
            if (resp == null)
            { 
                return null;
            }
            return new FileInfomations(resp);

        }

        public override bool PuskOscill()
        {
            return false;
        }

        public override bool ResetMaxim()
        {
            return false;
        }

        public override bool RestartDevice()
        {
            // Writes 5 to command register 1; only a null reply counts as failure.
            ushort[] buffForSend = new ushort[] { 5 };
            ushort addr = 1;
            return modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, addr, buffForSend.Length, buffForSend) != null;
        }

        public override bool DeleteAllOscill()
        {
            return false;
        }

        public override bool SaveTableCalibr()
        {
            return false;
        }

        public override bool RecoveryFactoryTableCalibr()
        {
            return false;
        }

        public override bool RecoveryDefaultUst()
        {
            // Command 9, sent through CommandExec.
            ushort ID = 0x0009;
            return CommandExec(ID);
        }

        public override ushort? ReadCountTermoSnapShot()
        {
            // The same subfunction 21 request as GetPictureJournalCount, but a null reply returns
            // null instead of 0.
            ushort subID = 21;
            byte[] recBuff = modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, subID, 0, null, 1000);
            if (recBuff == null)
                return null;
            return Convert.GetWord(recBuff, 0);
        }

        public override System.Collections.Generic.List<TermoSnapShotInfomations> GetListTermoSnapShot(ushort count, ushort idxBaseOscil)
        {
            System.Collections.Generic.List<TermoSnapShotInfomations> resp = new System.Collections.Generic.List<TermoSnapShotInfomations>();
            ushort subID = 22;
            // Pages through the records from idxBaseOscil + cntr. (count − cntr) / 10 is never
            // below zero inside the loop, so every request asks for 10 records, even when fewer
            // remain.
            ushort cntr = 0;
            while (count > cntr)
            {
                ushort tmpBase = (ushort)(idxBaseOscil + cntr);
                ushort tmpCount = (ushort)(((count - cntr) / 10) < 0 ? (count % 10) : 10);
                byte[] baseIdx = Convert.GetByte(tmpBase);
                byte[] cnt = Convert.GetByte(tmpCount);
                byte[] bufSend = new byte[4];
                bufSend[0] = baseIdx[0];
                bufSend[1] = baseIdx[1];
                bufSend[2] = cnt[0];
                bufSend[3] = cnt[1];
                byte[] recBuff = modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, subID, bufSend.Length, bufSend, 1000);

                // A null or empty reply returns null, dropping the records already gathered.
                if (recBuff == null || recBuff.Length == 0)
                {
                    return null;
                }
                // Each record is 18 bytes. cntr moves by the records actually received, so the
                // next base follows on from them.
                for (int i = 0; i < (recBuff.Length / 18); i++)
                {
                    cntr++;
                    resp.Add(new TermoSnapShotInfomations(recBuff, i * 18, 1));
                }
            }
            return resp;
        }

        public override System.Collections.Generic.List<TermoSnapShotInfomations> GetListTermoSnapShotVer2(ushort count, ushort idxBaseOscil)
        {
            System.Collections.Generic.List<TermoSnapShotInfomations> resp = new System.Collections.Generic.List<TermoSnapShotInfomations>();
            // Same paging as GetListTermoSnapShot through subfunction 24, decoding the records as
            // version 2.
            ushort subID = 24;
            ushort cntr = 0;
            while (count > cntr)
            {
                ushort tmpBase = (ushort)(idxBaseOscil + cntr);
                ushort tmpCount = (ushort)(((count - cntr) / 10) < 0 ? (count % 10) : 10);
                byte[] baseIdx = Convert.GetByte(tmpBase);
                byte[] cnt = Convert.GetByte(tmpCount);
                byte[] bufSend = new byte[4];
                bufSend[0] = baseIdx[0];
                bufSend[1] = baseIdx[1];
                bufSend[2] = cnt[0];
                bufSend[3] = cnt[1];
                byte[] recBuff = modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, subID, bufSend.Length, bufSend, 1000);

                if (recBuff == null || recBuff.Length == 0)
                {
                    return null;
                }
                for (int i = 0; i < (recBuff.Length / 18); i++)
                {
                    cntr++;
                    resp.Add(new TermoSnapShotInfomations(recBuff, i * 18, 2));
                }
            }
            return resp;
        }

        public override byte[] OpenFile(byte typeOpen, string pathFile)
        {
            // The payload is the open type, the ASCII path and a 0 terminator, so "/s/el" with
            // type 2 makes 7 bytes. The 5000 ms wait is longer than the 1000 ms used by the other
            // file requests.
            ushort subID = 31;
            byte[] pathFile_b = System.Text.Encoding.ASCII.GetBytes(pathFile);
 
            byte[] bufSend = new byte[1 + pathFile_b.Length + 1];
            bufSend[0] = typeOpen;
            Array.Copy(pathFile_b, 0, bufSend, 1, pathFile_b.Length);
            bufSend[bufSend.Length - 1] = 0x0;
            // Формируем запрос
            return modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, subID, bufSend.Length, bufSend, 5000);
        }

        public override byte[] CloseFile(byte id)
        {
            // Subfunction 34, with the file id as the only byte.
            ushort subID = 34;
            byte[] bufSend = new byte[1];
            bufSend[0] = id;
            // Формируем запрос
            return modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, subID, bufSend.Length, bufSend, 1000);
        }
        public override byte[] GetFirmWareSlot()
        {
            // One raw register from 0x0222.
            ushort addr = 0x0222;
            return modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, addr, 1);
        }
        public override byte[] GetBlockFile(byte id, int offset, byte lenghtData)
        {
            ushort subID = 33;
            // Six-byte request: the file id, four offset bytes from Convert.GetByte, and the
            // length. The reply carries a type byte, a four-byte address, then the data from byte
            // 5.
            byte[] bufSend = new byte[6];
            bufSend[0] = id;
            byte[] _offset = Convert.GetByte(offset);
            Array.Copy(_offset, 0, bufSend, 1, _offset.Length);
            bufSend[5] = lenghtData;
            // Формируем запрос
            return modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, subID, bufSend.Length, bufSend, 1000);
        }
        public override byte[] GetFile(FileInfomations inf)
        {
            int size = (int)inf.sizeFile;
            byte[] fileBin = new byte[size];
            
            int cntTotal = 0;
            while (cntTotal < size)
            {
                // Chunks are 241 bytes (0xF1) until less than that remains, so a 500-byte file
                // takes 241, 241, then 18. A short or missing reply returns null and drops the
                // partial file; a zero-size file returns an empty array without any request.
                byte currTrans = ((size-cntTotal) / 241) > 0 ? (byte)0xF1 : (byte)((size-cntTotal) % 241);
                byte[] resp = GetBlockFile(inf.id, cntTotal, currTrans);
                if (resp == null || resp.Length < (5 + currTrans))
                {
                    return null;
                }
                byte typeReading = resp[0];
                int currAddrRead = Convert.GetDWord(resp, 1);
                Array.Copy(resp, 5, fileBin, cntTotal, currTrans);
                cntTotal += currTrans;
            }

            return fileBin;
        }


        public override byte[] SetBlockFile(byte id, int offset, byte[] Data, int lenghtData)
        {
            // Subfunction 32: the file id, four offset bytes, then lenghtData bytes of Data. An
            // empty or missing reply gives null.
            ushort subID = 32;
            byte[] bufSend = new byte[5 + lenghtData];
            bufSend[0] = id;
            Array.Copy(Convert.GetByte(offset), 0, bufSend, 1, 4);
            Array.Copy(Data, 0, bufSend, 5, lenghtData);
            // Формируем запрос
            byte[] recBuff = modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, subID, bufSend.Length, bufSend, 1000);
            if (recBuff == null)
            {
                return null;
            }
            if (recBuff.Length == 0)
            {
                return null;
            }
            return recBuff;
        }

        public override bool SetFileConfiguration(System.IO.FileStream fileFk)
        {
          return false;  
        }
        public override bool SetFileConfiguration(byte[] fileFk)
        {
            return false;
        }

        public override byte[] ApplyFileConfig(byte typeApply = 0)
        {
            return null;
        }
        public override bool SetModeTestCan()
        {
            // Writes 1 to 0x2014; SetSpeedTestCan writes the speed number to 0x2020.
            ushort addr = 0x2014;
            ushort[] buffForSend = new ushort[] { 0x0001 };
            return modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, addr, 1, buffForSend) != null;
        }
        public override bool SetSpeedTestCan(ushort numSpeed)
        {
            ushort addr = 0x2020;
            ushort[] buffForSend = new ushort[] { numSpeed };
            return modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, addr, 1, buffForSend) != null;
        }
        public override bool ResetModeTestCan()
        {

            return (false);
        }
        public override ObservableCollection<uint> SettingsObservable 
        { 
            get 
            { 
                // Each get builds a new collection copied from settings, so edits to it reach the
                // cache only if assigned back; the setter replaces the cache with a copy. A null
                // cache makes the collection constructor throw ArgumentNullException.
                return new ObservableCollection<uint>(this.settings); 
            }
            set 
            { 
                this.settings = value.ToArray(); 
            }
        }

        public override ObservableCollection<uint> FastSettingsObservable
        {
            get
            {
                // The same copy-in, copy-out behaviour for fastsettings.
                return new ObservableCollection<uint>(this.fastsettings);
            }
            set
            {
                this.fastsettings = value.ToArray();
            }
        }

        public override string GetBluetothName()
        {
            // The three btname dwords come from the settings cache through ReadPackedString.
            string val = ReadPackedString(KakIdUst.IVA_ID_SET_btname0, KakIdUst.IVA_ID_SET_btname1, KakIdUst.IVA_ID_SET_btname2);
            Logger.Debug("Получено имя bt:" + val);
            return val;
        }

        public override string GetOrganizationName()
        {
            string val = ReadPackedString(KakIdUst.KAK_ID_SET_orgName0, KakIdUst.KAK_ID_SET_orgName1, KakIdUst.KAK_ID_SET_orgName2, KakIdUst.KAK_ID_SET_orgName3,
                KakIdUst.KAK_ID_SET_orgName4, KakIdUst.KAK_ID_SET_orgName5, KakIdUst.KAK_ID_SET_orgName6, KakIdUst.KAK_ID_SET_orgName7);
            Logger.Debug("Получено имя организации:" + val);
            return val;
        }

        public string GetObjectNameFast(byte[] buff)
        {
            // buff is the 64-register read from 0x0368 made by GetDeviceData. objName0 sits at
            // position 13 of that block, byte 13 × 4 = 52, and eight dwords end at byte 84, hence
            // the length check.
            if (buff == null || buff.Length < 84)
                return string.Empty;
            uint[] dwords = new uint[8];
            int offset = 52;
            for (int i = 0; i < dwords.Length; i++)
            {
                dwords[i] = Convert.GetWord32(buff, offset + i * 4);
            }
            string val = global::Modbus.Utility.DeviceStringCodec.UnpackFromDwords(dwords);
            Logger.Debug("Получено имя объекта:" + val);
            return val;
        }

        public override string GetObjectName()
        {
            string val = ReadPackedString(KakIdUst.KAK_ID_SET_objName0, KakIdUst.KAK_ID_SET_objName1, KakIdUst.KAK_ID_SET_objName2, KakIdUst.KAK_ID_SET_objName3, KakIdUst.KAK_ID_SET_objName4, KakIdUst.KAK_ID_SET_objName5, KakIdUst.KAK_ID_SET_objName6, KakIdUst.KAK_ID_SET_objName7);
            Logger.Debug("Получено имя объекта:" + val);
            return val;
        }

        public override string GetCaseName()
        {
            string val = ReadPackedString(KakIdUst.KAK_ID_SET_caseName0, KakIdUst.KAK_ID_SET_caseName1, KakIdUst.KAK_ID_SET_caseName2, KakIdUst.KAK_ID_SET_caseName3, KakIdUst.KAK_ID_SET_caseName4, KakIdUst.KAK_ID_SET_caseName5, KakIdUst.KAK_ID_SET_caseName6, KakIdUst.KAK_ID_SET_caseName7);
            Logger.Debug("Получено имя шкафа:" + val);
            return val;
        }

        public override string GetComment()
        {
            string val = ReadPackedString(KakIdUst.KAK_ID_SET_comment0, KakIdUst.KAK_ID_SET_comment1, KakIdUst.KAK_ID_SET_comment2, KakIdUst.KAK_ID_SET_comment3, KakIdUst.KAK_ID_SET_comment4, KakIdUst.KAK_ID_SET_comment5, KakIdUst.KAK_ID_SET_comment6, KakIdUst.KAK_ID_SET_comment7, KakIdUst.KAK_ID_SET_comment8, KakIdUst.KAK_ID_SET_comment9, KakIdUst.KAK_ID_SET_comment10, KakIdUst.KAK_ID_SET_comment11, KakIdUst.KAK_ID_SET_comment12, KakIdUst.KAK_ID_SET_comment13, KakIdUst.KAK_ID_SET_comment14, KakIdUst.KAK_ID_SET_comment15);
            Logger.Debug("Получен комментарий:" + val);
            return val;

        }

        public override DevData GetDeviceData(){
            // Three reads: 64 registers at ADDR_ID_DEVICE, 64 at 0x0368 for the object name, and
            // four at 0x140 for the state bytes. Any of them may be null; GetDeviceDataFromBuff
            // copes with the last two missing.
            byte[] respBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)ADDR_ID_DEVICE, 0x40, null, 1000, 2); // 0 - 62
            byte[] respBuffData = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 0x0368, 0x40, null, 1000, 10);
            byte[] respBuffSign = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 0x140, 4, null, 1000, 10);
            return GetDeviceDataFromBuff(respBuff, respBuffData, respBuffSign, modbusTransport.SerialPortActive, modbusTransport.AddrMb);
        }

        public override DevData GetDeviceDataFromBuff(byte[] buff, byte[] buff1, byte[] buffSign, ITransport transport, uint addrMb)
        {
            DevData resp = null;
            // Nothing is built unless the identity buffer has at least 40 bytes and a transport is
            // given.
            if (buff != null && transport != null && buff.Length >= 40)
            {
                resp = new ZalsariaDevData();

                resp.Id = this.IdDevice;
                resp.Name = this.NAME_DEVICE;

                // Serial transports report their port settings. Other transport types fill the
                // port fields only when they are a BleTransport, and then with fixed values.
                if (transport.Type == TransportType.SERIAL)
                {
                    resp.PortName = (transport as SerialTransport).serialPort.PortName;
                    resp.Baudrate = (transport as SerialTransport).serialPort.BaudRate;
                    resp.Parity = (int)(transport as SerialTransport).serialPort.Parity;
                    resp.StopBit = (int)(transport as SerialTransport).serialPort.StopBits;
                }
                else
                {
                    BleTransport transportBle = (transport as BleTransport);
                    if (transportBle != null)
                    {
                        resp.PortName = $"BLE";
                        resp.Baudrate = 115200;
                        resp.Parity = 0;
                        resp.StopBit = 1;
                        resp.Mac = (long)transportBle.Mac;
                    }
                }

                resp.AddrMb = addrMb;

                //индивидуальное
                resp.SerialNum = Convert.GetDWord(buff, 2);
                resp.ObjectName = GetObjectNameFast(buff1);
                // Bytes 1, 3 and 7 are the low bytes of registers 0x140, 0x141 and 0x143; each
                // flag is set only when its byte equals 1.
                if (buffSign != null && buffSign.Length >= 8)
                {
                    resp.BitWarning = buffSign[1] == 1;
                    resp.BitFailure = buffSign[3] == 1;
                    resp.BitOverheating = buffSign[7] == 1;
                }
            }
            return resp;
        }

        /// <summary>
        /// сохранение установок
        /// </summary>
        public override bool SaveSettings(bool isAccessSettings = true)
        {
            // Sends the current cache through SetSettings, so settings must have been read or
            // assigned first.
            return SetSettings(settings, isAccessSettings);
        }

        public override bool ApplyUst()
        {
            // Command 12 through CommandExec; RestoreUst uses 11.
            ushort IDcom = 12;
            return CommandExec(IDcom);
        }

        public override bool RestoreUst()
        {
            ushort IDcom = 11;
            return CommandExec(IDcom);
        }

        public bool CommandExec(uint command)
        {
            // Sends the command to register 1 as a single-register write built from
            // Convert.GetDWord's words. Returns false when there is no reply or the reply starts
            // FF FF 80.
            Logger.Debug($"Отправка комманды {command}");
            ushort[] buffForSend = Convert.GetDWord(command);
            ushort addr = 1;
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, addr, 1, buffForSend);
            if (recBuff == null || (recBuff.Length >= 3 && recBuff[0] == 0xFF && recBuff[1] == 0xFF && recBuff[2] == 0x80))
                return false;
            return true;
        }

        #region слой прошивки

        /// <summary>
        /// состояние дискретных выводов для блютус
        /// </summary>
        /// <returns></returns>
        public override bool[] GetPO_BT()
        {
            bool[] resp = new bool[(int)IdBt.PO_COUNT];
            int addr = 0x0150;
            // One flag from register 0x0150, bit 0 after GetByteModbus.
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, (int)Math.Ceiling((double)(int)IdBt.PO_COUNT / 16), null, 1000);
            if (recBuff == null)
                return null;
            recBuff = Convert.GetByteModbus(recBuff);
            for (int j = 0; j < (int)IdBt.PO_COUNT; j++)
            {
                int numByte = j / 8;
                resp[j] = (recBuff[numByte] & (byte)(1 << (j % 8))) > 0;
            }
            return resp;
        }

        /// <summary>
        /// сохранить текущий термоснимок
        /// </summary>
        /// <returns></returns>
        public override bool SaveCurrTermoSnapshot()
        {
            // Command 1, sent through CommandExec.
            ushort ID = 0x01;
            return CommandExec(ID);
        }
        /// <summary>
        /// стереть все термоснимки
        /// </summary>
        /// <returns></returns>
        public override bool EraseAllTermoSnapshot()
        {
            ushort ID = 0x01;
            return CommandExec(ID);
        }

        /// <summary>
        /// Установка предупредительной тревоги дата/время
        /// </summary>
        /// <returns></returns>
        public override DateTime GetDateTimeWarrningSet()
        {
            DateTime resp= new DateTime(0);
            // Four registers at 0x0160 pass through GetByteModbusInvert and GetDDWordInd into the
            // value given to FromUnixTime. No reply returns tick 0 and logs an error.
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)0x0160, 0x04);
            if (recBuff == null)
            {
                Logger.Error("Не получено значение 'сброса теревоги' дата/время");
                return resp;
            }
                resp = Convert.FromUnixTime(Convert.GetDDWordInd(Convert.GetByteModbusInvert(recBuff), 0));
                
            Logger.Debug($"Получено установки предупедительной тревоги дата/время:{resp.ToString()}");
            return resp;
        }

        /// <summary>
        /// Сброс предупредительной тревоги дата/время
        /// </summary>
        /// <returns></returns>
        public override DateTime GetDateTimeWarrningReset()
        {
            DateTime resp = new DateTime(0);
            // The same decode, at 0x0164.
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)0x0164, 0x04);
            if (recBuff == null)
            {
                Logger.Error("Не получено значение 'сброса теревоги' дата/время");
                return resp;
            }
            resp = Convert.FromUnixTime(Convert.GetDDWordInd(Convert.GetByteModbusInvert(recBuff), 0));

            Logger.Debug($"Получено сброса предупедительной тревоги дата/время:{resp.ToString()}");
            return resp;
        }

        /// <summary>
        /// Установка аварии дата/время
        /// </summary>
        /// <returns></returns>
        public override DateTime GetDateTimeAlertSet()
        {
            DateTime resp = new DateTime(0);
            // The same decode, at 0x0168.
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)0x0168, 0x04);
            if (recBuff == null)
            {
                Logger.Error("Не получено значение 'сброса теревоги' дата/время");
                return resp;
            }
            resp = Convert.FromUnixTime(Convert.GetDDWordInd(Convert.GetByteModbusInvert(recBuff), 0));

            Logger.Debug($"Получено установки авариной тревоги дата/время:{resp.ToString()}");
            return resp;
        }

        /// <summary>
        /// Сброс аварии дата/время
        /// </summary>
        /// <returns></returns>
        public override DateTime GetDateTimeAlertReset()
        {
            DateTime resp = new DateTime(0);
            // The same decode, at 0x016C.
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)0x016C, 0x04);
            if (recBuff == null)
            {
                Logger.Error("Не получено значение 'сброса теревоги' дата/время");
                return resp;
            }
            resp = Convert.FromUnixTime(Convert.GetDDWordInd(Convert.GetByteModbusInvert(recBuff), 0));
            Logger.Debug($"Получено сброса  аварийной тревоги дата/время:{resp.ToString()}");
            return resp;
        }

        /// <summary>
        /// Часы работы прибора
        /// </summary>
        /// <returns></returns>
        public override uint? GetDeviceWorkHours()
        {
            uint resp = 0;
            // Two registers at 0x200, read as one 32-bit value; no reply gives null.
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)0x200, 0x02);
            if (recBuff == null)
            {
                Logger.Error($"Не получено значение 'часы работы'");
                return null;
            }
            resp = Convert.GetWord32(recBuff, 0);

            Logger.Debug($"Получено значение 'часы работы':{resp}");
            return resp;
        }

        /// <summary>
        /// Секунды работы прибора
        /// </summary>
        /// <returns></returns>
        public override uint GetDeviceWorkSeconds()
        {
            uint resp = 0;
            // Two registers at 0x0202; no reply gives 0, which looks the same as a real zero.
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)0x0202, 0x02);
            if (recBuff == null)
            {
                Logger.Error($"Не получено значение 'секунды работы'");
                return resp;
            }
            resp = Convert.GetWord32(recBuff, 0);
            Logger.Debug($"Получено значение 'секунды работы':{resp}");
            return resp;
        }

        public override JournalListInformation GetJournal(ushort typeJounal)
        {
            // Builds an empty list of the requested type, with no device traffic.
            return new JournalListInformation((JournalListInformation.TypeJournal)typeJounal);
        }

        public override JournalListInformation GetJournalAppend(ref JournalListInformation journalList, int TimeZoneOffset, int ver)
        {
            // Appends records of one journal type to journalList in requests of at most
            // MaxRecIn235 records. The starting offset depends on the list's state: first read,
            // resume after a partial read, or a full journal read again. AddData's flags and
            // counters then decide whether each pass retries, advances or stops.
            JournalListInformation resp = journalList;
            uint typeJournal = (uint)resp.JournalType;
            // The max count comes from the cached setting once settings exists; otherwise it is
            // read from the device.
            uint journalMaxCountRec = this.GetJournalMaxCount();

            uint currCountLocal = journalMaxCountRec;

            uint allNeedReadCountRecond = journalMaxCountRec;

            // за раз нельзя прочитать больше 235 байт
            // так что имеет смысл
            uint MaxRecIn235 = (uint)(235 / JournalListInformation.JournalEntryInfomations.CountByteJournalEntry);
            // MaxRecIn235 is how many whole entries fit in 235 bytes, by integer division by the
            // entry size.
            uint currAllNeedReadCountRecond = allNeedReadCountRecond;

            uint offsetLenghtTotal = 0;
            // With a max count of 0, currCountLocal − 1 wraps to the uint maximum and picks
            // MaxRecIn235 − 1, but the loop never runs because nothing is needed.
            if (!resp.isRecFull)
            {
                // First read into an empty list: the offset is min(count − 1, MaxRecIn235 − 1).
                // For example, with MaxRecIn235 of 13, a journal of 100 records starts at 12 and
                // one of 5 records at 4.
                if (resp.JournalList.Keys.Count == 0)
                {
                    // первый запрос, если журнал полностью пуст - то мы прочтем все записи
                    // если кол-во записей больше, чем можно прочитать за раз - читаем самые последние записи

                    offsetLenghtTotal = (currCountLocal - 1) >= MaxRecIn235 ? MaxRecIn235 - 1 : (currCountLocal - 1);
                }
                else
                {
                    // второй запрос - блютус не получил данные по описанным выше причинам, например: посылка больше 256 байт, 2 и последующие
                    // так что мы начинаем с того, что завершилась неудачно
                    offsetLenghtTotal = (uint)(resp.JournalList.Keys.Count - 2);
                    // On resume, only the records beyond the offset remain to be read.
                    currAllNeedReadCountRecond = journalMaxCountRec - offsetLenghtTotal;

                    Logger.Debug($"Возобновление чтения журнала смещение:{offsetLenghtTotal}, кол-во:{currAllNeedReadCountRecond}");
                }
            }
            else
            {
                // третий и все последующие  запросы, журнал полностью уже прочитан, но новых записей все же стало больше
                offsetLenghtTotal = (currCountLocal - 1) >= MaxRecIn235 ? MaxRecIn235 - 1 : (currCountLocal - 1);
            }
            // Each pass sends one subfunction 25 request with a 9-byte payload: the journal type
            // byte, four offset bytes and four count bytes.
            while (currAllNeedReadCountRecond > 0)
            {
                // The first pass asks for MaxRecIn235 records when at least that many exist,
                // otherwise for all that are outstanding. The value carries over to later passes,
                // so once it is MaxRecIn235 it stays MaxRecIn235.
                currCountLocal = currCountLocal >= MaxRecIn235 ? MaxRecIn235 : currAllNeedReadCountRecond; // смотрим сколько нужно вычитать либо максимальное, либо меньшее

                ushort subID = 25;
                byte[] typeJournalBytes = Convert.GetByte(typeJournal);
                byte[] lenghtOffsetTotal = Convert.GetByte(offsetLenghtTotal); // через это число получается журнал
                byte[] cntReq = Convert.GetByte(currCountLocal);



                byte[] bufSend = new byte[9];
                bufSend[0] = typeJournalBytes[0];
                bufSend[1] = lenghtOffsetTotal[0];
                bufSend[2] = lenghtOffsetTotal[1];
                bufSend[3] = lenghtOffsetTotal[2];
                bufSend[4] = lenghtOffsetTotal[3];
                bufSend[5] = cntReq[0];
                bufSend[6] = cntReq[1];
                bufSend[7] = cntReq[2];
                bufSend[8] = cntReq[3];

                Logger.Debug($"запрошен журнал:{typeJournal} смещение:{offsetLenghtTotal} колл-во:{currCountLocal}");

                byte[] recBuff = modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, subID, bufSend.Length, bufSend, 1000);

                // A null or empty reply ends the read and returns what has been added so far.
                if (recBuff == null || recBuff.Length == 0)
                {
                    return resp;
                }
                // Данный момен некорректен, когда в журнале первая запись, но при этом была перезапись журнала, но журнал каким - то образом ожился
                // при этом при перезаписи запись скомпрометированна(15 байт затычки)
                // определение некоректности записи - магическое число старта записи всегда 0xAFAFAFAF

                resp.AddData(recBuff, 0, offsetLenghtTotal, TimeZoneOffset, ver);
                // On a retry flag nothing changes, so the next pass sends the same request again.
                if (resp.isRetryError)
                {
                    // такое возникает в том случае, когда данные в буфере от библиотеки подтории
                    // мы начинаем цикл заново (до тех пор покал данные подтореются
                    Logger.Debug($"получены предыдущие данные, запрос будет повторен");
                }
                else
                {
                    // The remaining count drops by the records AddData accepted on this pass.
                    currAllNeedReadCountRecond -= resp.newRecondContAdd;
                    // это в том случае, когда после того как мы взяли уже прочитали последние записи
                    // а при этом было какое - то обновление журнала, в итоге запись не скомпрометированны, но все же прочитались
                    // получаются лишние записи
                    if (resp.isNewRecondError)
                    {
                        currAllNeedReadCountRecond = 0;

                    }
                    // это в том случае, когда после того как мы взяли уже прочитали последние записи
                    // а при этом было какое - то обновление журнала, в итоге запись полностью скомпрометированны ищ за чего не возможно определить смещения
                    if (resp.newRecondContAdd == 0 && resp.isRecFull)
                    {
                        currAllNeedReadCountRecond = 0;
                    }
                    // это в том случае, когда было обновление журнала, в итоге запись не полностью скомпрометированны, но все же прочитались,
                    // мы продолжаем читать с того же смещения, собветственно целостность будет повреждена
                    // так что мы прерываем исполнение
                    if (resp.IdStackFromRead < resp.IdStackFromReq)
                    {
                        currAllNeedReadCountRecond = 0;

                        if (!resp.isRecFull)
                        {
                            Logger.Debug($"Вероятно получены все данные журнала");
                            Thread.Sleep(50);
                            resp.isRecFull = true;
                        }

                    }

                    // Reading past the max count also marks the journal full and ends the loop.
                    if (resp.IdStackFromReq > journalMaxCountRec)
                    {
                        currAllNeedReadCountRecond = 0;
                        Logger.Debug($"Получены все данные журнала");
                        Thread.Sleep(50);
                        resp.isRecFull = true;
                    }


                    // первый и все последующие запросы все прочитано без сбоев,
                    // мы докидываем сюда offset'а количество трансфера одной операции
                    // можно этот же transfer сделать на 255 байт
                    // но в таком случае выходит следующие запись
                    // даже 235 это перебор, по сути
                    // 13 записей 233 байта и 14 записей 258 байт
                    if (resp.newRecondContAdd == 0)
                    {
                        // Offset advance: no new records steps by 1, one record by MaxRecIn235 −
                        // 1, a full chunk also by MaxRecIn235 − 1, and anything else by the number
                        // added. With MaxRecIn235 of 13: 0 gives +1, 1 gives +12, 13 gives +12 and
                        // 7 gives +7.
                        offsetLenghtTotal += 1;
                    }
                    else
                        if (resp.newRecondContAdd == 1)
                    {
                        offsetLenghtTotal += MaxRecIn235 - 1;
                    }
                    else
                    {
                        offsetLenghtTotal += (resp.newRecondContAdd == MaxRecIn235) ? (MaxRecIn235 - 1) : resp.newRecondContAdd;
                    }

                }
            }

            // Returns the same object that was passed in, now updated, so the caller's reference
            // already holds every change.
            return resp;
        }
        public override ulong GetSnapInfo(ushort SnapId, int TimeZoneOffset, int ver)
        {

            // Fetches one snapshot by number through subfunction 22 (ver 0) or 24 (any other ver)
            // and returns what GetLengthOverheat computes. The new JournalListInformation only
            // supplies the journal type and the decoder.
            JournalListInformation resp = new JournalListInformation();
            // это фиктивное значение, требуются только для вычисления id стака и вычисления дапазона, в ответ это все равно не вернется, все требования пакета закончились после смещения,
            // которое мы записываем сами равное 0, которое равно ID текущей записи в термосимке, получается в возврате будут просты нули в этих полях
            uint typeJournal = (uint)resp.JournalType;
            ushort offsetLenghtTotal = SnapId; //Значение параметра, определяющего смещение начала переписи относительно начала журнала событий. Если в предыдущую команду был записан параметр T_FIRST, то это значение равно T_FIRST. В противном случае – это должно быть значение, равное 0.
            byte[] firstNumRecond = Convert.GetInt16((short)offsetLenghtTotal); // через это число получается журнал
            byte[] cntReq = Convert.GetInt16((short)1);



            // Payload: the snapshot number as a 16-bit value, then a count of 1.
            byte[] bufSend = new byte[4];
            bufSend[0] = firstNumRecond[0];
            bufSend[1] = firstNumRecond[1];
            bufSend[2] = cntReq[0];
            bufSend[3] = cntReq[1];

            ushort subID = 22;
            if (ver == 0)
            {
                subID = 22;
            }
            else
            {
                subID = 24;
            }

            // The request is sent twice: the first reply only has to be non-null, and only the
            // second is decoded. A failure of either returns 0.
            byte[] recBuff = modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, subID, bufSend.Length, bufSend, 1000);
            if (recBuff == null)
            {
                return 0;
            }
            recBuff = null;
            recBuff = modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, subID, bufSend.Length, bufSend, 1000);
            if (recBuff == null || recBuff.Length == 0)
            {
                return 0;
            }

            return resp.GetLengthOverheat(recBuff, 0, SnapId, TimeZoneOffset, ver);
        }


        public override JournalListInformation GetPictureJournalAppend(ref bool[] GetNonResetPix, ref bool[] GetActivePix, ref JournalListInformation journalList, int TimeZoneOffset, int ver)
        {
            // Same paging as GetJournalAppend, but the record total comes from
            // GetPictureJournalMaxCountLite, which first walks the snapshot list and updates both
            // pixel arrays.
            JournalListInformation resp = journalList;
            uint typeJournal = (uint)resp.JournalType;
            uint journalMaxCountRec = this.GetPictureJournalMaxCountLite(ref GetNonResetPix, ref GetActivePix, ref resp, TimeZoneOffset, ver);

            uint currCountLocal = journalMaxCountRec;

            uint allNeedReadCountRecond = journalMaxCountRec;

            // за раз нельзя прочитать больше 235 байт
            // так что имеет смысл
            uint MaxRecIn235 = (uint)(235 / JournalListInformation.JournalEntryInfomations.CountByteJournalEntry);
            uint currAllNeedReadCountRecond = allNeedReadCountRecond;

            uint offsetLenghtTotal = 0;
            if (!resp.isRecFull)
            {
                if (resp.JournalList.Keys.Count == 0)
                {
                    // первый запрос, если журнал полностью пуст - то мы прочтем все записи
                    // если кол-во записей больше, чем можно прочитать за раз - читаем самые последние записи

                    offsetLenghtTotal = (currCountLocal - 1) >= MaxRecIn235 ? MaxRecIn235 - 1 : (currCountLocal - 1);
                }
                else
                {
                    // второй запрос - блютус не получил данные по описанным выше причинам, например: посылка больше 256 байт, 2 и последующие
                    // так что мы начинаем с того, что завершилась неудачно
                    offsetLenghtTotal = (uint)(resp.JournalList.Keys.Count - 2);
                    currAllNeedReadCountRecond = journalMaxCountRec - offsetLenghtTotal;

                    Logger.Debug($"Возобновление чтения журнала смещение:{offsetLenghtTotal}, кол-во:{currAllNeedReadCountRecond}");
                }
            }
            else
            {
                // третий и все последующие  запросы, журнал полностью уже прочитан, но новых записей все же стало больше
                offsetLenghtTotal = (currCountLocal - 1) >= MaxRecIn235 ? MaxRecIn235 - 1 : (currCountLocal - 1);
            }
            while (currAllNeedReadCountRecond > 0)
            {
                // Same rule for the request size as GetJournalAppend: MaxRecIn235 on the first
                // pass when possible, then carried over.
                currCountLocal = currCountLocal >= MaxRecIn235 ? MaxRecIn235 : currAllNeedReadCountRecond; // смотрим сколько нужно вычитать либо максимальное, либо меньшее

                ushort subID = 25;
                byte[] typeJournalBytes = Convert.GetByte(typeJournal);
                byte[] lenghtOffsetTotal = Convert.GetByte(offsetLenghtTotal); // через это число получается журнал
                byte[] cntReq = Convert.GetByte(currCountLocal);



                byte[] bufSend = new byte[9];
                bufSend[0] = typeJournalBytes[0];
                bufSend[1] = lenghtOffsetTotal[0];
                bufSend[2] = lenghtOffsetTotal[1];
                bufSend[3] = lenghtOffsetTotal[2];
                bufSend[4] = lenghtOffsetTotal[3];
                bufSend[5] = cntReq[0];
                bufSend[6] = cntReq[1];
                bufSend[7] = cntReq[2];
                bufSend[8] = cntReq[3];

                Logger.Debug($"запрошен журнал:{typeJournal} смещение:{offsetLenghtTotal} колл-во:{currCountLocal}");

                byte[] recBuff = modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, subID, bufSend.Length, bufSend, 1000);

                if (recBuff == null || recBuff.Length == 0)
                {
                    return resp;
                }
                // Данный момен некорректен, когда в журнале первая запись, но при этом была перезапись журнала, но журнал каким - то образом ожился
                // при этом при перезаписи запись скомпрометированна(15 байт затычки)
                // определение некоректности записи - магическое число старта записи всегда 0xAFAFAFAF

                resp.AddData(recBuff, 0, offsetLenghtTotal, TimeZoneOffset, ver);
                if (resp.isRetryError)
                {
                    // такое возникает в том случае, когда данные в буфере от библиотеки подтории
                    // мы начинаем цикл заново (до тех пор покал данные подтореются
                    Logger.Debug($"получены предыдущие данные, запрос будет повторен");
                }
                else
                {
                    currAllNeedReadCountRecond -= resp.newRecondContAdd;
                    // это в том случае, когда после того как мы взяли уже прочитали последние записи
                    // а при этом было какое - то обновление журнала, в итоге запись не скомпрометированны, но все же прочитались
                    // получаются лишние записи
                    if (resp.isNewRecondError)
                    {
                        currAllNeedReadCountRecond = 0;

                    }
                    // это в том случае, когда после того как мы взяли уже прочитали последние записи
                    // а при этом было какое - то обновление журнала, в итоге запись полностью скомпрометированны ищ за чего не возможно определить смещения
                    if (resp.newRecondContAdd == 0 && resp.isRecFull)
                    {
                        currAllNeedReadCountRecond = 0;
                    }
                    // это в том случае, когда было обновление журнала, в итоге запись не полностью скомпрометированны, но все же прочитались,
                    // мы продолжаем читать с того же смещения, собветственно целостность будет повреждена
                    // так что мы прерываем исполнение
                    if (resp.IdStackFromRead < resp.IdStackFromReq)
                    {
                        currAllNeedReadCountRecond = 0;

                        if (!resp.isRecFull)
                        {
                            Logger.Debug($"Вероятно получены все данные журнала");
                            Thread.Sleep(50);
                            resp.isRecFull = true;
                        }

                    }

                    if (resp.IdStackFromReq > journalMaxCountRec)
                    {
                        currAllNeedReadCountRecond = 0;
                        Logger.Debug($"Получены все данные журнала");
                        Thread.Sleep(50);
                        resp.isRecFull = true;
                    }


                    // первый и все последующие запросы все прочитано без сбоев,
                    // мы докидываем сюда offset'а количество трансфера одной операции
                    // можно этот же transfer сделать на 255 байт
                    // но в таком случае выходит следующие запись
                    // даже 235 это перебор, по сути
                    // 13 записей 233 байта и 14 записей 258 байт
                    if (resp.newRecondContAdd == 0)
                    {
                        // Offset advance matches GetJournalAppend's: +1, MaxRecIn235 − 1, or the
                        // number added.
                        offsetLenghtTotal += 1;
                    }
                    else
                        if (resp.newRecondContAdd == 1)
                    {
                        offsetLenghtTotal += MaxRecIn235 - 1;
                    }
                    else
                    {
                        offsetLenghtTotal += (resp.newRecondContAdd == MaxRecIn235) ? (MaxRecIn235 - 1) : resp.newRecondContAdd;
                    }

                }
            }

            return resp;
        }

        public override JournalListInformation GetPictureJournalAppendLite(ref bool[] GetNonResetPix, ref bool[] GetActivePix, ref JournalListInformation journalList, int TimeZoneOffset, int ver)
        {
            // Runs only the snapshot walk of GetPictureJournalMaxCountLite, without the journal
            // paging; the count it returns is discarded.
            JournalListInformation resp = journalList;
            uint typeJournal = (uint)resp.JournalType;
            this.GetPictureJournalMaxCountLite(ref GetNonResetPix, ref GetActivePix, ref resp, TimeZoneOffset, ver);


            return resp;
        }

        public override uint GetJournalMaxCount()
        {
            // Prefers the cached value. Once settings is allocated this never asks the device, so
            // the result can lag behind a change made elsewhere.
            uint resp = 0;
            if (settings == null)
            {
                resp = this.GetUst(KakIdUst.AVE_ID_SET_SYS_jounalMaxCount);
            }
            else
            {
                resp = settings[(int)KakIdUst.AVE_ID_SET_SYS_jounalMaxCount];
            }
            return resp;
        }

        public override bool[] UpdatePixMatrixInfo(ref bool[] GetNonResetPix, ref bool[] GetActivePix, short curBase, short curCount)
        {
            try
            {
                // Decodes a subfunction 23 reply: bytes 0–1 hold the highest pixel number, bytes
                // 2–3 the count, then two bits per pixel, four pixels per byte.
                byte[] snapBinMatrix = this.UpdatePixMatrix(curBase, curCount);

                if (snapBinMatrix == null || snapBinMatrix.Length < 0x04)
                {
                    return null;
                }
                byte[] sourcePix = new byte[2];

                Array.Copy(snapBinMatrix, 0, sourcePix, 0, 2);
                short snapStart = Convert.GetInt16(sourcePix, 0);
                Array.Copy(snapBinMatrix, 0x2, sourcePix, 0, 2);
                short countGetPixelMatrix = Convert.GetInt16(sourcePix, 0);

                // A negative start or a count of zero or less gives null.
                if ((snapStart < 0) || (countGetPixelMatrix <= 0))
                {
                    return null;
                }

                int countGetMatrixPixels = countGetPixelMatrix;
                // Each data byte carries four pixels, so 10 data bytes can describe at most 40
                // pixels.
                int countMatrixPixelsData = (snapBinMatrix.Length - 0x04) * 4;

                if (countGetMatrixPixels > countMatrixPixelsData)
                {
                    countGetMatrixPixels = countMatrixPixelsData;
                }

                // Pixels run from snapStart down to 0, so no more than snapStart + 1 are possible.
                if (countGetMatrixPixels > snapStart + 1)
                {
                    countGetMatrixPixels = snapStart + 1;
                }

                if (countGetMatrixPixels <= 0)
                {
                    return null;
                }

                // Arrays that are too short are replaced, not grown, so earlier contents are
                // dropped. They are sized snapStart + 1 so that pixel numbers index them directly.
                if ((GetNonResetPix == null) || (GetNonResetPix.Length < snapStart + 1))
                {
                    GetNonResetPix = new bool[snapStart + 1];
                }

                if ((GetActivePix == null) || (GetActivePix.Length < snapStart + 1))
                {
                    GetActivePix = new bool[snapStart + 1];
                }

                int numPix = snapStart;
                int subStart = 0;
                // Pixel numbers count down from snapStart; the even bit of each pair is the active
                // flag and the odd bit the non-reset flag. With snapStart 5 and data byte 0x0E:
                // pixel 5 gets active false, non-reset true; pixel 4 gets both true; pixel 3 gets
                // both false.
                for (int i = 0; i < countGetMatrixPixels; i++)
                {
                    int matrixByteNum = (i / 4) + 4;

                    if ((numPix < 0) || (numPix >= GetActivePix.Length) || (numPix >= GetNonResetPix.Length) || (matrixByteNum >= snapBinMatrix.Length))
                    {
                        break;
                    }

                    byte matrixByte = snapBinMatrix[matrixByteNum];
                    GetActivePix[numPix] = (((matrixByte >> subStart) & 0x01) == 0x01);
                    subStart++;
                    GetNonResetPix[numPix] = (((matrixByte >> subStart) & 0x01) == 0x01);
                    subStart++;
                    // After four pixels, subStart wraps to 0, just as i / 4 moves on to the next
                    // byte.
                    subStart %= 8;
                    numPix--;
                }

                // Returns a fresh all-false array of twice the decoded count; the decoded bits are
                // in the two ref arrays.
                return new bool[countGetMatrixPixels*2];
            }
            catch (Exception ex)
            {
                // Exceptions are logged and turned into null.
                Logger.Error(ex);
                return null;
            }
        }
        public override void GetJournalRecs(ref short? baseNom, short countReq, ref bool[] GetNonResetPix, ref bool[] GetActivePix, ref JournalListInformation resultList, int TimeZoneOffset, int ver)
        {
            
            // Requests countReq snapshot records from baseNom through subfunction 22 (ver 0) or 24
            // (any other ver), so baseNom must have a value on entry. It comes back as the next
            // base from AddPictureData, or null when the walk should end.
            byte[] postBaseIdx = Convert.GetInt16(baseNom.Value);
            byte[] postCnt = Convert.GetInt16(countReq);
            byte[] viewRequestBinary = new byte[4];
            viewRequestBinary[0] = postBaseIdx[0];
            viewRequestBinary[1] = postBaseIdx[1];
            viewRequestBinary[2] = postCnt[0];
            viewRequestBinary[3] = postCnt[1];
            ushort subID = 22;
            if (ver == 0)
            {
                subID = 22;
            }
            else
            {
                subID = 24;
            }

            // Формируем запрос
            byte[] resp = modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, subID, viewRequestBinary.Length, viewRequestBinary, 1000);
            // No reply ends the walk, as a null from AddPictureData does.
            if (resp == null)
            {
                baseNom = null;
                return;
            }
            
            baseNom = resultList.AddPictureData(resp, 0, 0, (ushort)countReq, 0, TimeZoneOffset, ver);
            if (!baseNom.HasValue)
            {
                return;
            }

            // After a good page, the same base and count drive a pixel matrix request.
            this.UpdatePixMatrixInfo(ref GetNonResetPix, ref GetActivePix, baseNom.Value, countReq);
        }


        public override byte[] GetSnapCount(ref ushort countCommon, ref ushort countNew)
        {
            // Subfunction 21 with no payload: countCommon comes from reply bytes 0–1 and countNew
            // from bytes 2–3. The whole reply is returned, because GetPictureJournalMaxCountLite
            // decodes its later bytes from offset 4.
            ushort subID = 21;

            // Формируем запрос
            byte[] resp = this.modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, subID, 0x0000, null, 1000);
            if (resp == null)
                return null;
            countCommon = Convert.GetWord(resp, 0);
            countNew = Convert.GetWord(resp, 2);

            return resp;
        }
        public override uint GetPictureJournalMaxCountLite(ref bool[] GetNonResetPix, ref bool[] GetActivePix, ref JournalListInformation resultList, int TimeZoneOffset, int ver)
        {
            // Gets the snapshot total and decodes the reply from byte 4 into a starting snapshot
            // number. It then walks pages of up to 13 records until GetJournalRecs leaves a null
            // or negative base, and finally refreshes the pixels for the starting number.
            ushort countAllOvehTermo = 0;
            ushort deltaTotalCnt = 0;
            byte[] sourceData = GetSnapCount(ref countAllOvehTermo, ref deltaTotalCnt);
            ushort snapCount = countAllOvehTermo;
            resultList.newRecondCont = snapCount;

            // A zero total returns 0 before any walk. This also covers the no-reply case, where
            // the count stays 0.
            if (resultList.newRecondCont == 0)
            {
                return 0;
            }

            short? numNewTermoSnp = resultList.AddPictureData(sourceData, 4, 0, 1, 0, TimeZoneOffset, ver);
            short countReqForSend = (short)Math.Min((int)snapCount, 13);
            short tryForGetSavedSnapNumber = numNewTermoSnp.Value;
            // A null numNewTermoSnp makes the lifted >= comparison false, so null also ends the
            // loop.
            while (numNewTermoSnp >= 0)
            {
                this.GetJournalRecs(ref numNewTermoSnp, countReqForSend, ref GetNonResetPix, ref GetActivePix, ref resultList, TimeZoneOffset, ver);
            }
            this.UpdatePixMatrixInfo(ref GetNonResetPix, ref GetActivePix, tryForGetSavedSnapNumber, countReqForSend);

            if (sourceData == null)
            {
                return 0;
            }


            return snapCount;
        }
        public override uint GetPictureJournalMaxCount(ref bool[] GetNonResetPix, ref bool[] GetActivePix, ref JournalListInformation resultList, int TimeZoneOffset, int ver)
        {
            // Older form of the walk: pages are requested inline, always with subfunction 22, and
            // the base is decremented before each request, so the first page starts one below the
            // number decoded from the count reply.
            ushort subID = 21;

            // Формируем запрос
            byte[] resp = this.modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, subID, 0x0000, null, 1000);
            if (resp == null)
                return 0;
            ushort snapCount = Convert.GetWord(resp, 0);
            Convert.GetWord(resp, 2);
            resultList.newRecondCont = snapCount;

            if (resultList.newRecondCont == 0)
            {
                return 0;
            }


            short? numNewTermoSnp = resultList.AddPictureData(resp, 4, 0, 1, 0, TimeZoneOffset, ver);
            short countReqForSend = (short)Math.Min((int)snapCount, 13);
            byte[] baseCountReqForSend = new byte[4];
            short tryForGetSavedSnapNumber = numNewTermoSnp.Value;
            while (numNewTermoSnp >= 0)
            {
                numNewTermoSnp = (short)(numNewTermoSnp - 1);

                {
                    byte[] curBase = Convert.GetInt16(numNewTermoSnp.Value);
                    byte[] curCount = Convert.GetInt16(countReqForSend);
                    baseCountReqForSend = new byte[] { curBase[0], curBase[1], curCount[0], curCount[1] };
                }

                subID = 22;

                // Формируем запрос
                resp = this.modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, subID, baseCountReqForSend.Length, baseCountReqForSend, 1000);
                // A failed page returns 0 at once, dropping the total.
                if (resp == null)
                {
                    return 0;
                }

                numNewTermoSnp = resultList.AddPictureData(resp, 0, 0, (ushort)countReqForSend, 0, TimeZoneOffset, ver);
                // A null next base from AddPictureData ends the walk, and the total is still
                // returned.
                if (!numNewTermoSnp.HasValue)
                {
                    break;
                }

                this.UpdatePixMatrixInfo(ref GetNonResetPix, ref GetActivePix, numNewTermoSnp.Value, countReqForSend);
            }
            this.UpdatePixMatrixInfo(ref GetNonResetPix, ref GetActivePix, tryForGetSavedSnapNumber, countReqForSend);

            if (resp == null)
            {
                return 0;
            }


            return snapCount;
        }
        
        public override bool RebootDevice()
        {
            // Command 5. Any exception is swallowed, and the result is true even when CommandExec
            // fails.
            ushort ID = 0x0005;
            try
            {
                CommandExec(ID);
            }
            catch { }
            return true;
        }

        public override bool SetFileCalib(FileStream fileFk)
        {
            // Opens /s/calib with open type 1 and uploads the stream from its current position in
            // 235-byte blocks, trying each block up to three times. The file handle is byte 0 of
            // the open reply.
            byte[] fileOpen = this.OpenFile(1, "/s/calib");
            if (fileOpen == null)
            {
                return false;
            }
            byte[] dataSend = new byte[235];
            int offset = 0;
            while (offset < fileFk.Length)
            {
                // readLen can be below 235 on the last block; only that many bytes are sent, and
                // the offset advances by the same amount.
                int readLen = fileFk.Read(dataSend, 0, 235);
                int repeat = 3;
                for (int i = 1; i <= repeat; i++)
                {
                    if (this.SetBlockFile(fileOpen[0], offset, dataSend, readLen) != null)
                    {
                        break;
                    }
                    if (i == repeat)
                    {
                        return false;
                    }
                }
                offset += readLen;
            }
            this.CloseFile(fileOpen[0]);
            return true;
        }

        public override bool GetFileCalib(ref FileStream fileFk)
        {
            // Downloads /s/calib with open type 2 into the caller's stream at its current
            // position; returns false when the stream is null or any step fails.
            if (fileFk == null)
            {
                return false;
            }
            FileInfomations file = OpenFileInf(0x02, "/s/calib");
            if (file == null)
            {
                return false;
            }
            byte[] respFile = this.GetFile(file);
            if (respFile == null)
            {
                return false;
            }
            fileFk.Write(respFile, 0, respFile.Length);
            return respFile != null;
        }

        public override byte[] GetFileSnap(string filename)
        {
            // Reads a whole file by name and closes it after a full read; any failure gives null.
            FileInfomations file = OpenFileInf(0x02, filename);
            if (file == null)
            {
                return null;
            }
            byte[] buf = this.GetFile(file);
            if (buf == null)
            {
                return null;
            }
            this.CloseFile(file.id);
            return buf;
        }

        public override bool GetFileRecSound(ref FileStream fileFk)
        {
            // Downloads /r/sound.wav into the caller's stream in the same way as GetFileCalib.
            if (fileFk == null)
            {
                return false;
            }
            FileInfomations file = OpenFileInf(0x02, "/r/sound.wav");
            if (file == null)
            {
                return false;
            }
            byte[] respFile = this.GetFile(file);
            if (respFile == null)
            {
                return false;
            }
            fileFk.Write(respFile, 0, respFile.Length);

            return respFile != null;
        }

        public override bool StartRecord()
        {
            bool res = false;
            // Command 6 here, 7 for StopRecord and 4 for ResetMaximetr; an exception becomes
            // false.
            ushort ID = 0x0006;
            try
            {
                res = this.CommandExec(ID);
            }
            catch { }
            return res;
        }

        public override bool ResetMaximetr()
        {
            bool res = false;
            ushort ID = 0x0004;
            try
            {
                res = this.CommandExec(ID);
            }
            catch { }
            return res;
        }

        public override bool StopRecord()
        {
            bool res = false;
            ushort ID = 0x0007;
            try
            {
                res = this.CommandExec(ID);
            }
            catch { }
            return res;
        }

        public override bool? GetStatusRecSound()
        {
            bool? respBool = null;
            try
            {
                // Bit 0 of register 0x0180 after GetByteModbus. No reply, or an exception, gives
                // null, and the finally logs the outcome either way.
                int addr = 0x0180;
                byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, 0x01);
                if (recBuff == null)
                {
                    return null;
                }
                recBuff = Convert.GetByteModbus(recBuff);
                respBool = (recBuff[0] & (0x01)) > 0;
            }
            catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            finally
            {
                if (respBool != null )
                {
                    Logger.Debug($"Cтатус записи звука {respBool}");
                }
                else
                {
                    Logger.Debug("Cтатус записи звука null");
                }
            }

            return respBool;
        }


        public override bool FormatDevice()
        {
            bool res = false;
            // Command 10 (0x000A); an exception becomes false.
            ushort ID = 0x000A;
            
            try
            {
                res = this.CommandExec(ID);
            }
            catch { }
            return res;
        }

        public override bool GetFileJournalMessage(out byte[] bytes)
        {
            bytes = new byte[] { };

            // Reads /s/el whole and closes it; bytes stays empty on failure.
            FileInfomations file = OpenFileInf(0x02, "/s/el");
                if(file == null)
                {
                    return false;
                }
                byte[] respFile = this.GetFile(file);
                if(respFile == null)
                {
                    return false;
                }
                bytes = respFile;
                bool res = respFile != null;

                this.CloseFile(file.id);
                return res;
            
        }

        public override uint GetLastTimeFileJournal()
        {
            //time
            int addr = 0x224;
            // The two registers are joined low word first, so bytes 00 10 00 02 give 0x00020010. A
            // short or missing reply returns UInt32.MaxValue.
            byte[] recBuff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, 0x02);
            if (recBuff == null || recBuff.Length < 4)
            {
                return UInt32.MaxValue;
            }

            return (((uint)recBuff[2]) << 24 | ((uint)recBuff[3]) << 16 | ((uint)recBuff[0]) << 8 | ((uint)recBuff[1]));
        }
        public override bool GetNewElRecords(out byte[] bytes, int num)
        {
            bytes = new byte[] { };
            bool res = false;
            FileInfomations file = OpenFileInf(0x02, "/s/el");
            if (file == null)
            {
                return false;
            }
            // Files under 40 bytes return false without reading. Otherwise one 32-byte block is
            // read at sizeFile − 32 × num: a 320-byte file with num 2 reads bytes 256–287, and
            // only 32 bytes come back whatever num is.
            if (file.sizeFile >= 40)
            {
                byte[] respFile = GetFileWithOffset(file, (int)((long)(file.sizeFile) - (long)32 * (long)(num)));

                if (respFile == null)
                {
                    this.CloseFile(file.id);
                    return false;
                }
                bytes = respFile;
                res = respFile != null;

                this.CloseFile(file.id);
            }
            return res;
        }
        public override byte[] GetFileWithOffset(FileInfomations inf, int offset)
        {
            // Reads exactly 32 bytes at offset with one GetBlockFile call; a reply shorter than 37
            // bytes gives null.
            byte[] respFile = new byte[32];
            byte currTrans = 32;

            byte[] resp = GetBlockFile(inf.id, offset, currTrans);
            if (resp == null || resp.Length < (5 + currTrans))
            {
                return null;
            }
            byte typeReading = resp[0];
            int currAddrRead = Convert.GetDWord(resp, 1);
            Array.Copy(resp, 5, respFile, 0, currTrans);
            
            return respFile;
        }
        public override byte[] GetHeaderFileSnap(string filename)
        {
            FileInfomations file = OpenFileInf(0x02, filename);
            if (file == null)
            {
                return null;
            }
            try
            {
                // Takes at most the first 64 bytes in one block request; after a successful open,
                // the finally closes the file on every path.
                int headerLen = Math.Min(64, (int)file.sizeFile);
                if (headerLen <= 0) return null;
                byte[] resp = this.GetBlockFile(file.id, 0, (byte)headerLen);
                if (resp == null || resp.Length < 5 + headerLen) return null;
                byte[] header = new byte[headerLen];
                Array.Copy(resp, 5, header, 0, headerLen);
                return header;
            }
            finally
            {
                this.CloseFile(file.id);
            }
        }

        #endregion
    }

}
