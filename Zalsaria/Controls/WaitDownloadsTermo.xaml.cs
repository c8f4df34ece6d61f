/*
 * Downloads thermal snapshots from the device one by one and saves each under a Termo subfolder of
 * pathFolder, while the window shows progress. initWindow packs the arguments into a WorkParam and
 * starts a BackgroundWorker. DoWork opens the device file for each index, reads it in blocks of up
 * to 241 bytes and writes it out whole. Progress and completion events update the window from the
 * shared curOsc field, and closing the window asks the worker to cancel. Unlike the file windows,
 * this one never touches Global.IsPauseDeviceThreadUpdate.
 */
using System;
using System.Threading;
using System.Windows;
using System.ComponentModel;
using Modbus.Utility;
using Modbus.MemoryMap;
using MemoryMapDevice = Modbus.MemoryMap.MemoryMapDevice;

namespace Zalsaria.Controls
{
  
    public partial class WaitDownloadsTermo : Window
    {
        private BackgroundWorker worker;

        /// <summary>
        /// Index of the snapshot being read. The worker writes it, and worker_ProgressChanged reads
        /// it for the overall bar.
        /// </summary>
        UInt32 curOsc;
        struct WorkParam
        {
            public UInt32 offset;
            public int count;
            public string pathFolder;
            public string nameTermoSnapshot;
        }
        public WaitDownloadsTermo()
        {
            InitializeComponent();
        }

        public WaitDownloadsTermo(uint offset, int count, string pathFolder) : this()
        {
            initWindow(offset, count, pathFolder);
        }

        /// <summary>
        /// The offset given here is overwritten in DoWork by the loop index, so snapshots are
        /// always taken from index 0 up to count-1.
        /// </summary>
        public void initWindow(uint offset, int count, string pathFolder)
        {
            WorkParam xWorkParam = new WorkParam();
            xWorkParam.offset = offset;
            xWorkParam.count = count;
            xWorkParam.pathFolder = pathFolder;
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
            WorkParam param = (WorkParam)arg.Argument;
            for (UInt32 xOsc = 0; xOsc < param.count; xOsc++)
            {
                curOsc = xOsc;
                param.offset = xOsc;
                // Index 3 gives "/s/f/0003.i".
                string file = "/s/f/" + param.offset.ToString("0000") + ".i";
                Modbus.MemoryMap.MemoryMapDevice.FileInfomations fileInfomations = Global.modbusClient.GetMemMap().OpenFileInf(2, file);
                // A snapshot that can't be opened, or has size 0, shows an asynchronous warning
                // and is skipped.
                if (fileInfomations == null || fileInfomations.sizeFile==0)
                {
                    this.Dispatcher.BeginInvoke(new ThreadStart(() =>
                    {
                        MessageWindow.ShowDialogMessage("Не удалось получить  термоснимок:" + file, "Предупреждение");
                    }));
                }
                else
                {
                    // Set only once the open succeeds, so the name label shows the device path of
                    // the snapshot being read.
                    param.nameTermoSnapshot = file;
                    int countBloks = (int)fileInfomations.sizeFile;
                    byte[] fileData = new byte[countBloks];
                    int cur = 0;
                    while (cur < countBloks)
                    {
                        if (worker.CancellationPending)
                        {
                            Global.modbusClient.GetMemMap().CloseFile(fileInfomations.id);
                            arg.Cancel = true;
                            return;
                        }
                        // Takes 241 bytes while at least 241 remain, otherwise the remainder. A
                        // 300-byte snapshot is read as 241 and 59.
                        byte blockSize = (byte)(((countBloks - cur) / 241) > 0 ? 241 : (byte)((countBloks - cur) % 241));
                        byte[] buf = Global.modbusClient.GetMemMap().GetBlockFile(fileInfomations.id, cur, blockSize);
                        // An empty or null reply ends the read loop early. The check after it then
                        // skips the save.
                        if(buf==null || buf.Length==0)
                        {
                            this.Dispatcher.BeginInvoke(new ThreadStart(() =>
                            {
                                MessageWindow.ShowDialogMessage("Не удалось получить  термоснимок:" + file, "Предупреждение");
                            }));
                            break;
                        }
                        byte methodId=buf[0];
                        UInt32 startBlockAdrr = (UInt32)Modbus.Utility.Convert.GetDWord(buf, 1);
                        worker?.ReportProgress((int)(((double)cur / (double)countBloks) * 100d), param);
                        // The reply's data starts at index 5, after one byte and a 4-byte value.
                        Array.Copy(buf, 5, fileData, cur, blockSize);
                        cur += blockSize;
                    }
                    // pathFolder is joined with no separator, so it must end in a backslash; index
                    // 7 saves as "termoSnapShot.7" with no zero padding. A snapshot whose read
                    // stopped midway is not saved.
                    string nameFile = param.pathFolder + @"Termo\termoSnapShot." + param.offset.ToString();
                    // Creates the Termo folder, if missing, before the write.
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(nameFile));
                    if (cur >= countBloks)
                        System.IO.File.WriteAllBytes(nameFile, fileData);
                    Global.modbusClient.GetMemMap().CloseFile(fileInfomations.id);
                    // After each opened snapshot, the worker waits 100 ms before the next one.
                    System.Threading.Thread.Sleep(100);

                }
            }

        }
        void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            WorkParam data = (WorkParam)e.UserState;
            NameFile.Text = data.nameTermoSnapshot;
            EndPathName.Text = data.pathFolder;
            PB_File.Value = e.ProgressPercentage;
            PB_All.Value = (((double)curOsc / (double)(data.count)) * 100) + (PB_File.Value / (double)(data.count));
            // Shows offset as it is, so the first snapshot reads 0. The file windows show
            // offset+1.
            CurCountDown.Text = (data.offset).ToString();
            Count.Text = data.count.ToString();
        }
        /// <summary>
        /// No DialogResult is set here. Only an exception in the worker or a cancel leads to the
        /// interrupted message; skipped or partly read snapshots still end with the completion
        /// text.
        /// </summary>
        void completeWork(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                // A worker exception or a cancel is not reported as success.
                if (e.Error != null || e.Cancelled)
                    MessageWindow.ShowDialogMessage("Запись файлов прервана", "Предупреждение");
                else
                    MessageWindow.ShowDialogMessage("Запись термоснимков завершена. \n Количество записанных термоснимков :" + Count.Text, "Предупреждение");
                Close();
            }
            catch { }
        }
        /// <summary>
        /// CancelAsync only sets CancellationPending. DoWork sees it before its next block, closes
        /// the device file and ends with Cancel set.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            if (worker != null)
                worker.CancelAsync();
        }
        private delegate void voidFn();
    }
}
