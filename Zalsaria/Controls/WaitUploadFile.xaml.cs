/*
 * Uploads a local file to the device through the Modbus memory map in blocks of up to 235 bytes,
 * while the window shows progress. The constructor sets Global.IsPauseDeviceThreadUpdate and calls
 * initWindow, which starts a BackgroundWorker with a WorkParam. DoWork sends the same local file
 * count times, under a numbered device name when count is above 1. Each block gets up to three
 * write attempts. If all three fail, the worker reads holding register 0x220 into fault and stops.
 * completeWork judges success only by the overall bar reaching 100, clears the pause flag and
 * closes the window.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.ComponentModel;
using Modbus.Utility;
using Modbus.MemoryMap;
using MemoryMapDevice = Modbus.MemoryMap.MemoryMapDevice;

namespace Zalsaria.Controls
{
    public partial class WaitUploadFile : Window
    {
        private BackgroundWorker worker;

        /// <summary>
        /// Holds the device file opened by the last pass of DoWork; it stays set after the worker
        /// ends.
        /// </summary>
        public MemoryMapDevice.FileInfomations fileInfomations=null;
        UInt32 curOsc;
        /// <summary>
        /// DoWork copies its argument here. DoWork sets result to false when a block fails three
        /// times, and completeWork later sets it to true.
        /// </summary>
        WorkParam param;
        /// <summary>
        /// Reset to 0 for each opened device file. After a block fails three times it takes the
        /// value of register 0x220, and the failure message shows it as the code.
        /// </summary>
        int fault = 0;
        struct WorkParam
        {
            public UInt32 offset;
            public int count;
            public string deviceFile;
            public string nameFile;
            public bool rewriteFile;
            public bool result;
        }
        public WaitUploadFile()
        {
            InitializeComponent();
        }
        public WaitUploadFile(uint offset, int count, string nameFile, string deviceFile, bool rewriteFile) : this()

        {
            Global.IsPauseDeviceThreadUpdate = true;
            initWindow(offset, count, nameFile, deviceFile, rewriteFile);
        }
        public void initWindow(uint offset, int count, string nameFile, string deviceFile, bool rewriteFile)
        {
            WorkParam xWorkParam = new WorkParam();
            xWorkParam.offset = offset;
            xWorkParam.count = count;
            xWorkParam.nameFile = nameFile;
            xWorkParam.deviceFile = deviceFile;
            xWorkParam.rewriteFile = rewriteFile;
            xWorkParam.result = false;
            worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;// обрабатывать ли события изменения состояния
            worker.WorkerSupportsCancellation = true;// поддерживает ли работа отмену выполнения
            worker.DoWork += new DoWorkEventHandler(DoWork);// назначаем обработчик события выполнения работы 
            worker.ProgressChanged += new ProgressChangedEventHandler(worker_ProgressChanged);// назначаем обработчик изменения статуса
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(completeWork);// назначаем обработчик заверения работы
            worker.RunWorkerAsync(xWorkParam);
        }
        private void DoWork(object sender, DoWorkEventArgs arg)
        {
            if (arg.Argument == null) return;
            param = (WorkParam)arg.Argument;
            for (UInt32 xOsc = 0; xOsc < param.count; xOsc++)
            {
                // The local file is opened again on each pass, so every copy is read from its
                // start. If it can't be opened, the constructor throws, the worker ends, and
                // completeWork shows the interrupted message.
                FileStream fs = new FileStream(param.nameFile, FileMode.Open, FileAccess.Read);
                if (fs == null) return;
                curOsc = xOsc;
                // offset tracks the loop index, so with count above 1 each copy gets its own
                // suffix ("0000", "0001", ...) and the progress counter shows which copy is sent.
                param.offset = xOsc;
                string pathFile = param.deviceFile.Replace('/', '\\');
                // deviceFile "/d/fw.bin" with count 2 at index 1 gives "\d\fw0001.bin", and then
                // "/d/fw0001.bin". With count 1 the name stays "/d/fw.bin".
                string file = Path.GetDirectoryName(pathFile) + "\\" + Path.GetFileNameWithoutExtension(pathFile) +
                              (param.count > 1 ? param.offset.ToString("0000") : "") + Path.GetExtension(pathFile);
                file = file.Replace('\\', '/');
                Utility.ModbusLogger.WriteLine("Updater_" + DateTime.Now.ToLongTimeString() + "."+DateTime.Now.Millisecond.ToString("000")+": открываю файл");
                fileInfomations = Global.modbusClient.GetMemMap().OpenFileInf(0, file);
                // A device file that can't be opened is logged and warned about, and then the next
                // copy is tried.
                if(fileInfomations==null)
                {
                    Utility.ModbusLogger.WriteLine("Updater_" + DateTime.Now.ToLongTimeString() + "." + DateTime.Now.Millisecond.ToString("000") + ": не удалось открыть файл");
                    this.Dispatcher.BeginInvoke(new ThreadStart(() =>
                    {
                        MessageWindow.ShowDialogMessage("Не удалось записать  файл :" + file, "Предупреждение");
                    }));
                }
                else
                {
                    Utility.ModbusLogger.WriteLine("Updater_" + DateTime.Now.ToLongTimeString() + "." + DateTime.Now.Millisecond.ToString("000") + ": файл успешно открыт");
                    byte[] buf = new byte[235];
                    long countBloks = fs.Length;
                    byte[] fileData = new byte[countBloks];
                    int cur = 0;
                    fault = 0;
                    while (cur < countBloks)
                    {
                        // Takes 235 bytes while at least 235 remain, otherwise the remainder. A
                        // 500-byte file is sent as 235, 235 and 30.
                        byte blockSize = (byte)((countBloks - cur) / 235 > 0 ? 235 : (byte)((countBloks - cur) % 235));
                        int tryCounter = 3;
                        if (worker.CancellationPending) return;
                        // Fills only the first blockSize bytes of the reused buffer, and only
                        // those bytes are passed to SetBlockFile.
                        fs.Read(buf, 0, blockSize);
                        // Sends the same block at the same offset up to three times. A non-null
                        // reply counts as success and ends the retries.
                        for (int i = 1; i <= tryCounter; i++)
                        {
                            if (Global.modbusClient.GetMemMap().SetBlockFile(fileInfomations.id, cur, buf, blockSize) != null)
                                break;
                            else
                            {
                                Utility.ModbusLogger.WriteLine("Updater_" + DateTime.Now.ToLongTimeString() + "." + DateTime.Now.Millisecond.ToString("000") + ": ошибка записи блока " + i.ToString());
                                // After the third failed try the worker returns before progress
                                // reaches 100. The bar stays below 100, and completeWork shows the
                                // failure with the fault code.
                                if (i == tryCounter)
                                {
                                    Utility.ModbusLogger.WriteLine("Updater_" + DateTime.Now.ToLongTimeString() + "." + DateTime.Now.Millisecond.ToString("000") + ": количество попыток превышено");
                                    param.result = false;
                                    fault = Global.modbusClient.GetMemMap().GetHoldingReg(0x220);
                                    return;
                                }
                            }
                        }
                        // Reports the percentage done before this block is counted, then advances
                        // cur by the block size.
                        worker?.ReportProgress((int)(((double)cur / (double)countBloks) * 100d), param);
                        cur += blockSize;
                    }
                    worker?.ReportProgress(100, param);
                    Utility.ModbusLogger.WriteLine("Updater_" + DateTime.Now.ToLongTimeString() + "." + DateTime.Now.Millisecond.ToString("000") + ": закрываю файл");
                    Global.modbusClient.GetMemMap().CloseFile(fileInfomations.id);
                }
            }

        }
        public static void AppendAllBytes(string path, byte[] bytes)
        {
            using (var stream = new FileStream(path, FileMode.Append))
                stream.Write(bytes, 0, bytes.Length);

        }
        void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            WorkParam data = (WorkParam)e.UserState;
            NameFile.Text = data.nameFile;
            EndPathName.Text = data.nameFile;
            PB_File.Value = e.ProgressPercentage;
            // Completed copies count as 100/count each, plus this copy's share. With count 1 a
            // finished copy gives 0 + 100 = 100, which completeWork treats as success.
            PB_All.Value = (((double)curOsc / (double)(data.count ))* 100)+ (PB_File.Value /(double)(data.count));
            CurCountDown.Text = (data.offset + 1).ToString();
            Count.Text = data.count.ToString();
        }
        /// <summary>
        /// Success is judged only by the overall bar equalling 100. A cancel, an exception or a
        /// failed block leaves it lower, and the failure message shows fault.
        /// </summary>
        void completeWork(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                if (PB_All.Value == 100)
                {
                    DialogResult = true;
                }
                Global.IsPauseDeviceThreadUpdate = false;
                param.result = true;
                if (PB_All.Value == 100)
                    MessageWindow.ShowDialogMessage("Загрузка микропрограммы завершена. Для завершения обновления перезапустите устройство", "Предупреждение");
                else
                    MessageWindow.ShowDialogMessage("Запись файлов прервана. Код  "+fault.ToString(), "Информация");
                Close();
            }
            catch { }
            finally
            {
                // The empty catch swallows any exception from the dialog or from Close, and this
                // line clears the pause flag on every path.
                Global.IsPauseDeviceThreadUpdate = false;
            }
        }
        /// <summary>
        /// Asks the worker to stop; DoWork checks CancellationPending before each block.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            if (worker != null)
                worker.CancelAsync();
        }

        private delegate void voidFn();
    }
}
