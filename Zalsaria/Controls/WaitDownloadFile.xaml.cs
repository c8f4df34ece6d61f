/*
 * Downloads one or more files from the device through the Modbus memory map and saves them on
 * disk, while the window shows progress for the current file and for the whole batch. Either
 * constructor sets Global.IsPauseDeviceThreadUpdate and calls initWindow, which copies the
 * arguments into a WorkParam and starts a BackgroundWorker. DoWork reads each device file in
 * blocks of up to 241 bytes, then overwrites or appends the local file. worker_ProgressChanged and
 * completeWork run as the worker's events and read the shared curOsc field. completeWork clears
 * the pause flag and closes the window, and closing the window asks the worker to cancel.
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
  
    public partial class WaitDownloadFile : Window
    {
        private BackgroundWorker worker;

        /// <summary>
        /// Index of the file being downloaded. DoWork writes it on the worker thread and
        /// worker_ProgressChanged reads it, so the overall bar follows the file in progress.
        /// </summary>
        UInt32 curOsc;
        /// <summary>
        /// A struct, so RunWorkerAsync and each ReportProgress box a separate copy. Changes DoWork
        /// makes to its local param reach the UI only through the copy handed to ReportProgress.
        /// </summary>
        public struct WorkParam
        {
            public UInt32 offset;
            public int count;
            public string[] deviceFile;
            public string pathFolder;
            public string[] nameFile;
            public bool[] rewriteFile;
        }
        public WaitDownloadFile()
        {
            InitializeComponent();
        }
        public WaitDownloadFile(uint offset, int count, string pathFolder, string[] nameFile, string[] deviceFile, bool[] rewriteFile) : this()

        {
            Global.IsPauseDeviceThreadUpdate = true;
            initWindow(offset, count, pathFolder, nameFile, deviceFile, rewriteFile);
        }
        public WaitDownloadFile(uint offset, int count, string pathFolder, string nameFile, string deviceFile, bool rewriteFile) : this()

        {
            Global.IsPauseDeviceThreadUpdate = true;
            initWindow(offset, count, pathFolder, nameFile, deviceFile, rewriteFile);
        }
        /// <summary>
        /// Copies the first count entries of each array, so every array must hold at least count
        /// items. Each nameFile entry is used later as the full save path, and pathFolder is only
        /// shown in the window.
        /// </summary>
        public void initWindow(uint offset, int count, string pathFolder, string[] nameFile, string[] deviceFile, bool[] rewriteFile)
        {
            WorkParam xWorkParam = new WorkParam();
            xWorkParam.nameFile = new string[count];
            xWorkParam.deviceFile = new string[count];
            xWorkParam.rewriteFile = new bool[count];
            xWorkParam.offset = offset;
            xWorkParam.count = count;
            xWorkParam.pathFolder = pathFolder;
            for (int i = 0; i < count; i++)
            {
                xWorkParam.nameFile[i] = nameFile[i];
                xWorkParam.deviceFile[i] = deviceFile[i];
                xWorkParam.rewriteFile[i] = rewriteFile[i];
            }
            worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;// обрабатывать ли события изменения состояния
            worker.WorkerSupportsCancellation = true;// поддерживает ли работа отмену выполнения
            worker.DoWork += new DoWorkEventHandler(DoWork);// назначаем обработчик события выполнения работы 
            worker.ProgressChanged += new ProgressChangedEventHandler(worker_ProgressChanged);// назначаем обработчик изменения статуса
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(completeWork);// назначаем обработчик заверения работы
            worker.RunWorkerAsync(xWorkParam);
        }
        /// <summary>
        /// Builds one-entry arrays. Unlike the array overload, this one joins nameFile onto
        /// pathFolder to form the save path.
        /// </summary>
        public void initWindow(uint offset, int count, string pathFolder, string nameFile, string deviceFile, bool rewriteFile)
        {
            WorkParam xWorkParam = new WorkParam();
            xWorkParam.nameFile = new string[] { "" };
            xWorkParam.deviceFile = new string[] { "" };
            xWorkParam.rewriteFile = new bool[1];
            xWorkParam.offset = offset;
            xWorkParam.count = count;
            xWorkParam.pathFolder = pathFolder;
            xWorkParam.nameFile[0] = System.IO.Path.Combine(pathFolder, nameFile);
            xWorkParam.deviceFile[0] = deviceFile;
            xWorkParam.rewriteFile[0] = rewriteFile;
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
                // Overwrites the caller's offset with the loop index, so the counter label shows
                // offset+1 as a 1-based file number.
                param.offset = xOsc;
                // The two replacements together turn every backslash into a forward slash, so
                // "a\b/c" becomes "a/b/c" before it goes to OpenFileInf.
                string pathFile = param.deviceFile[xOsc].Replace('/', '\\');
                string file = pathFile; 
                file = file.Replace('\\', '/');
                Modbus.MemoryMap.MemoryMapDevice.FileInfomations fileInfomations = Global.modbusClient.GetMemMap().OpenFileInf(2, file);
                // A file that can't be opened or reports size 0 gets an asynchronous warning on
                // the UI thread. It is then skipped, and the loop goes on to the next file.
                if (fileInfomations == null || fileInfomations.sizeFile==0)
                {
                    this.Dispatcher.BeginInvoke(new ThreadStart(() =>
                    {
                        MessageWindow.ShowDialogMessage("Не удалось получить  файл:" + file, "Предупреждение");
                    }));
                }
                else
                {

                    // Despite its name, countBloks holds the file size in bytes, and cur is the
                    // byte offset of the next read.
                    int countBloks = (int)fileInfomations.sizeFile;
                    byte[] fileData = new byte[countBloks];
                    int cur = 0;
                    while (cur < countBloks)
                    {
                        // Closing the window stops the reads; the device file is closed and the
                        // part already read is not saved.
                        if (worker.CancellationPending)
                        {
                            Global.modbusClient.GetMemMap().CloseFile(fileInfomations.id);
                            arg.Cancel = true;
                            return;
                        }
                        // Takes 241 bytes while at least 241 remain, otherwise the remainder. A
                        // 500-byte file is read as 241, 241 and 18. The value never exceeds 241,
                        // so it fits in a byte.
                        byte blockSize = (byte)(((countBloks - cur) / 241)>0?241: (byte)((countBloks - cur) % 241));
                        byte[] buf = Global.modbusClient.GetMemMap().GetBlockFile(fileInfomations.id, cur, blockSize);
                        // An empty or null reply stops this file, which is then not saved.
                        if(buf==null || buf.Length==0)
                        {
                            this.Dispatcher.BeginInvoke(new ThreadStart(() =>
                            {
                                MessageWindow.ShowDialogMessage("Не удалось получить  файл:" + file, "Предупреждение");
                            }));
                            break;
                        }
                        // The reply starts with one byte and a 4-byte value, and the file data
                        // follows from index 5.
                        byte methodId=buf[0];
                        UInt32 startBlockAdrr = (UInt32)Modbus.Utility.Convert.GetDWord(buf, 1);
                        // Reports the percentage done before this block is counted: with cur 241
                        // of 500 this gives 48.
                        worker?.ReportProgress((int)(((double)cur / (double)countBloks) * 100d), param);
                        // Needs a reply at least 5 + blockSize bytes long.
                        Array.Copy(buf, 5, fileData, cur, blockSize);
                        cur += blockSize;
                    }
                    // A read that stopped early leaves cur short of the size. The device file is
                    // closed, nothing is saved, and the next file starts.
                    if (cur < countBloks)
                    {
                        Global.modbusClient.GetMemMap().CloseFile(fileInfomations.id);
                        continue;
                    }
                    worker?.ReportProgress(100, param);
                    string nameFile =param.nameFile[xOsc];
                    // Creates the folder of the save target, which comes from nameFile.
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(nameFile));
                    try
                    {
                        // When rewriteFile is set, the target is replaced; otherwise the data is
                        // added after whatever the target already holds.
                        if (param.rewriteFile[xOsc])
                        {
                            System.IO.File.WriteAllBytes(nameFile, fileData);
                        }
                        else
                        {
                            AppendAllBytes(nameFile, fileData);
                        }
                    }
                    catch (System.IO.IOException e)
                    {
                        // Kept as the result, so completeWork reports the failure.
                        arg.Result = e;
                    }
                    // Runs after a successful save or a caught IOException. Exceptions of other
                    // types leave DoWork and reach completeWork as e.Error.
                    Global.modbusClient.GetMemMap().CloseFile(fileInfomations.id);

               }
            }

        }
        /// <summary>
        /// FileMode.Append creates the file if it is missing and writes at its end.
        /// </summary>
        public static void AppendAllBytes(string path, byte[] bytes)
        {
            using (var stream = new FileStream(path, FileMode.Append))
                stream.Write(bytes, 0, bytes.Length);

        }
        /// <summary>
        /// BackgroundWorker raises this event on the thread that started it. The UI thread calls
        /// initWindow here, so the controls can be updated directly.
        /// </summary>
        void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            WorkParam data = (WorkParam)e.UserState;
            NameFile.Text = data.nameFile[curOsc];
            EndPathName.Text = data.pathFolder;
            PB_File.Value = e.ProgressPercentage;
            // Completed files count as 100/count each, plus this file's share. With count 4,
            // curOsc 1 and 50%, the value is 25 + 12.5 = 37.5.
            PB_All.Value = (((double)curOsc / (double)(data.count)) * 100) + (PB_File.Value / (double)(data.count));
            CurCountDown.Text = (data.offset + 1).ToString();
            Count.Text = data.count.ToString();
        }
        /// <summary>
        /// DialogResult is set to true only when the overall bar reached exactly 100 and nothing
        /// failed. The count in the success message is data.count, not the number of files actually
        /// saved.
        /// </summary>
        void completeWork(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                // A worker exception, a cancel or a failed save is not reported as success.
                bool failed = e.Error != null || e.Cancelled || e.Result != null;
                if (PB_All.Value == 100 && !failed)
                {
                    DialogResult = true;
                }
                Global.IsPauseDeviceThreadUpdate = false;
                if (failed)
                    MessageWindow.ShowDialogMessage("Запись файлов прервана", "Предупреждение");
                else
                    MessageWindow.ShowDialogMessage("Запись файлов завершена. \n Количество записанных файлов :" + Count.Text, "Информация");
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
