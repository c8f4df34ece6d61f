/*
 * Holds one bindable record whose fields are read by WPF views, with change notifications raised
 * through the Notifier base. Stage is read in one of two ways, chosen by StageIsMask: as a single
 * value where only bit StageS1 counts, or as a mask of four flags. StageLevel, IsSecondStage and
 * StageHumanStr are computed from stage and stageIsMask on every read, so the setters of those two
 * fields raise notifications for the computed names as well. LoadSnapHeader fetches a header file
 * named after nom, from a folder or through Modbus, and hands the bytes to FillUstFromSnapHeader,
 * which copies fixed-offset values into the ust_ properties and Ta.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace Zalsaria.Model
{
    public class JournalModel : Notifier
    {
        public int Id { get; set; }
        public UInt64 dt { get; set; }
        public int Code { get; set; }
        public string DateTime { get; set; }
        public int x { get; set; }
        public int y { get; set; }
        public int xhuman { get; set; }
        public int yhuman { get; set; }
        public int nom { get; set; }

        public ushort ust_Tust_1 { get; set; }
        public ushort ust_Tust_2 { get; set; }
        public ushort ust_dT_1 { get; set; }
        public ushort ust_dT_2 { get; set; }
        public ushort ust_t_srab_1 { get; set; }
        public ushort ust_t_srab_2 { get; set; }
        public ushort ust_dT_srab_1 { get; set; }
        public ushort ust_dT_srab_2 { get; set; }
        public UInt64 lengthOverheat { get; set; }
        public short Ta { get; set; }
        public int maxTempOverheat { get; set; }

        /// <summary>
        /// Bit flags tested in Stage when StageIsMask is true; without the mask only StageS1 is
        /// tested.
        /// </summary>
        public const int StageS1 = 1;
        public const int StageS2 = 2;
        public const int StageDt1 = 4;
        public const int StageDt2 = 8;

        private int stage;
        private bool stageIsMask;

        public int Stage
        {
            get => stage;
            // There is no equality check, so every assignment raises all five notifications, even
            // when the value is unchanged.
            set
            {
                stage = value;
                NotifyPropertyChanged("Stage");
                NotifyPropertyChanged("StageHuman");
                NotifyPropertyChanged("StageHumanStr");
                NotifyPropertyChanged("IsSecondStage");
                NotifyPropertyChanged("StageLevel");
            }
        }

        /// <summary>true — колонка Stage заполнена побитной маской.</summary>
        public bool StageIsMask
        {
            get => stageIsMask;
            set
            {
                // An unchanged value returns early and raises nothing.
                if (stageIsMask == value)
                    return;
                stageIsMask = value;
                NotifyPropertyChanged("StageIsMask");
                NotifyPropertyChanged("StageHumanStr");
                NotifyPropertyChanged("IsSecondStage");
                NotifyPropertyChanged("StageLevel");
            }
        }

        /// <summary>Оценка для блока «КАДР» (-1 — в маске нет ни одного бита; 0/1).</summary>
        public int StageLevel =>
            stageIsMask && (stage & (StageS1 | StageS2 | StageDt1 | StageDt2)) == 0
                ? -1
                : IsAlarmStage(stage, stageIsMask) ? 1 : 0;

        /// <summary>
        /// Without the mask only bit StageS1 counts, so 1 and 3 are alarms and 2 is not. With the
        /// mask, StageS2 or StageDt2 counts, so 1 is not an alarm while 2 or 8 is. StageLevel
        /// returns -1 before calling this when the mask is on and none of the four bits is set,
        /// e.g. 16.
        /// </summary>
        public static bool IsAlarmStage(int stageValue, bool mask)
        {
            if (!mask)
                return (stageValue & StageS1) != 0;
            return (stageValue & (StageS2 | StageDt2)) != 0;
        }

        /// <summary>
        /// Without the mask there are two labels, chosen by bit StageS1. With the mask, each set
        /// bit adds a label in fixed order, e.g. 5 gives "1 ст., 1 ст. ΔT", and no known bit gives
        /// "—".
        /// </summary>
        public static string FormatStage(int stageValue, bool mask)
        {
            if (!mask)
                return (stageValue & StageS1) != 0 ? "2 ст." : "1 ст.";

            var parts = new List<string>();
            if ((stageValue & StageS1) != 0)
                parts.Add("1 ст.");
            if ((stageValue & StageS2) != 0)
                parts.Add("2 ст.");
            if ((stageValue & StageDt1) != 0)
                parts.Add("1 ст. ΔT");
            if ((stageValue & StageDt2) != 0)
                parts.Add("2 ст. ΔT");
            return parts.Count == 0 ? "—" : string.Join(", ", parts);
        }

        public int StageHuman
        {
            // The getter shows the stored value plus one, so a stored 0 reads as 1.
            get => stage + 1;
            set
            {
                stage = value;
                NotifyPropertyChanged("Stage");
            }
        }

        /// <summary>
        /// Same test that makes StageLevel return 1.
        /// </summary>
        public bool IsSecondStage => IsAlarmStage(stage, stageIsMask);

        public string StageHumanStr
        {
            get => FormatStage(stage, stageIsMask);
            set
            {
                SetProperty(ref stage, Convert.ToByte(value));
                NotifyPropertyChanged("Stage");
            }
        }

        /// <summary>
        /// A null model returns at once. nom is padded to four digits, e.g. 7 becomes "0007.i". In
        /// offline mode a missing file returns without change. Online, the file is requested from
        /// the master device's memory map. With no client, res stays null.
        /// </summary>
        public static void LoadSnapHeader(JournalModel model)
        {
            if (model == null)
                return;

            var nameHeader = model.nom.ToString("0000");
            byte[] res = null;
            try
            {
                if (Global.isOfflineMode)
                {
                    string path = Path.Combine(Global.offlinePath, nameHeader + ".i");
                    if (!File.Exists(path))
                        return;
                    res = File.ReadAllBytes(path);
                }
                else if (Global.modbusClient != null)
                {
                    res = Global.modbusClient.GetMemMap(Modbus.ModbusClient.DeviceId.MasterDevice).GetHeaderFileSnap(@"/s/f/" + nameHeader + ".i");
                }
            }
            catch
            {
                // Any failure while reading or requesting leaves the model unchanged.
                return;
            }

            // A null res reaches here when there is no client, and it is ignored.
            FillUstFromSnapHeader(model, res);
        }

        /// <summary>
        /// Values are read with BitConverter in the machine's byte order. Buffers under 24 bytes
        /// change nothing. At 24 bytes or more, Ta from offset 22 is always set.
        /// </summary>
        public static void FillUstFromSnapHeader(JournalModel model, byte[] res)
        {
            if (model == null || res == null || res.Length < 24)
                return;

            uint ver = BitConverter.ToUInt32(res, 4);
            if (res.Length >= 24)
                model.Ta = BitConverter.ToInt16(res, 22);

            // A ver of 5 or more with at least 52 bytes reads eight values, at offsets 24–30 and
            // 44–50. Otherwise, 44 to 51 bytes read only four values at 24, 26, 40 and 42, leaving
            // the ust_dT fields as they were; shorter buffers set only Ta.
            if (ver >= 5 && res.Length >= 52)
            {
                model.ust_Tust_1 = BitConverter.ToUInt16(res, 24);
                model.ust_Tust_2 = BitConverter.ToUInt16(res, 26);
                model.ust_dT_1 = BitConverter.ToUInt16(res, 28);
                model.ust_dT_2 = BitConverter.ToUInt16(res, 30);
                model.ust_t_srab_1 = BitConverter.ToUInt16(res, 44);
                model.ust_t_srab_2 = BitConverter.ToUInt16(res, 46);
                model.ust_dT_srab_1 = BitConverter.ToUInt16(res, 48);
                model.ust_dT_srab_2 = BitConverter.ToUInt16(res, 50);
            }
            else if (res.Length >= 44)
            {
                model.ust_Tust_1 = BitConverter.ToUInt16(res, 24);
                model.ust_Tust_2 = BitConverter.ToUInt16(res, 26);
                model.ust_t_srab_1 = BitConverter.ToUInt16(res, 40);
                model.ust_t_srab_2 = BitConverter.ToUInt16(res, 42);
            }
        }

        /// <summary>
        /// Both marks start Collapsed, and their setters notify on every assignment.
        /// </summary>
        private Visibility isMark = Visibility.Collapsed;
        private Visibility isBlinkMark = Visibility.Collapsed;

        public Visibility IsMark
        {
            get { return isMark; }
            set
            {
                isMark = value;
                NotifyPropertyChanged("IsMark");
            }
        }

        public Visibility IsBlinkMark
        {
            get { return isBlinkMark; }
            set
            {
                isBlinkMark = value;
                NotifyPropertyChanged("IsBlinkMark");
            }
        }
    }
}
