/*
 * Runs a clock-setting job against a device on a serial port while showing progress, then reports
 * a CompleteStatus through onComplete and closes itself. Run reads connectPort, connectModel,
 * connectSerial and manualCivAddress once the content is rendered, so they must be set before
 * then. A background task finds the device's address by trying each baud rate of the model, then
 * SetDateAndTime sends the date and time timed against second or minute boundaries. The UI thread
 * and the task share isCancel, which the Cancel button and closing set and the wait loops poll,
 * and mCompleteStatus, which the task advances as it gets further.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace TimeAdjustTool
{
    /// <summary>
    /// 経過表示画面。
    /// </summary>
    public partial class ProgressWindow : Window
    {
        private const string TAG = "ProgressWindow";
        /// <summary>
        /// Run clears this at start. It is then read by the background task between steps and
        /// turned into CompleteStatus.Cancel when the finish callback runs.
        /// </summary>
        private bool isCancel = false;

        /// <summary>
        /// Style index and system-menu bit passed to GetWindowLong and SetWindowLong in
        /// Window_Loaded.
        /// </summary>
        private const int GWL_STYLE = -16;
        private const int WS_SYSMENU = 0x80000;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// 接続するCOMポート番号の設定
        /// </summary>
        public int connectPort = -1;

        /// <summary>
        /// 接続する機種種別の設定
        /// </summary>
        public Model connectModel = null;

        /// <summary>
        /// 接続するシリアルナンバーの設定
        /// </summary>
        public string connectSerial = null;

        /// <summary>
        /// 手動で設定されたアドレスが存在したら有効になる
        /// </summary>
        public byte? manualCivAddress = null;

        /// <summary>
        /// Run moves mCompleteStatus through these failure values as work progresses, so the last
        /// one reached is reported. Cancel replaces it if isCancel is set when the finish callback
        /// runs.
        /// </summary>
        public enum CompleteStatus
        {
            None = 0,
            Success,
            Failure_NoDevice,
            Failure_NoConnect,
            Failure_CivAddress,
            Failure_ComError,
            Failure_SetError,
            Cancel
        }

        /// <summary>
        /// Written by the background task, including inside SetDateAndTime, and read on the UI
        /// thread in the final Dispatcher.Invoke after the task's last write.
        /// </summary>
        private CompleteStatus mCompleteStatus;
        /// <summary>
        /// Invoked once per Run on the UI thread with the final status and connectModel, after the
        /// window is hidden and before it is closed; it may be null.
        /// </summary>
        public Action<CompleteStatus, Model> onComplete = null;

        public ProgressWindow()
        {
            InitializeComponent();
            // Viewモデルを設定
            DataContext = new ViewModel();
        }

        private void Button_CancelClick(object sender, RoutedEventArgs e)
        {
            // Setting isCancel before Close lets the background task stop at its next check; the
            // task still runs its finally block, which reports Cancel.
            isCancel = true;
            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var hwnd = new WindowInteropHelper(this).Handle;

            var value = GetWindowLong(hwnd, GWL_STYLE);
            // Clearing WS_SYSMENU from the window style removes the title-bar system menu and its
            // close button, leaving Cancel as the on-window way to stop.
            SetWindowLong(hwnd, GWL_STYLE, value & ~WS_SYSMENU);

            // The remaining-time label stays hidden until the background task starts and shows it.
            labelRemain.Visibility = Visibility.Hidden;
        }

        private void Form_Shown(object sender, EventArgs e)
        {
            Activate();
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            // ContentRendered fires after the first render, so the window is already on screen
            // when Run starts the job.
            Run();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // In the normal finish path Close runs only after onComplete, so this assignment
            // cannot turn a finished result into Cancel; it only stops loops that are still
            // running.
            isCancel = true;
        }

        /// <summary>
        /// 実行メイン処理
        /// </summary>
        private void Run()
        {
            isCancel = false;
            mCompleteStatus = CompleteStatus.Failure_NoDevice;
            // Without a model or a non-negative port, nothing is sent and Failure_NoDevice is
            // reported at once.
            if ((connectModel != null) && (connectPort >= 0))
            {
                // 進捗メッセージをモデル名で表示
                this.Dispatcher.Invoke(() =>
                {
                    // タイトルを変える
                    if ((connectModel.Name != null) && (connectModel.Name.Length > 0))
                    {
                        // The model name replaces the {name} placeholder in the localized title;
                        // for example, with Name "XY" the text "Setting {name}" becomes "Setting
                        // XY".
                        this.Title = App.GetCurrentResourceDictionaryString("ProgressTitleModel").Replace("{name}", connectModel.Name ?? "");
                    }
                });

                // All serial work runs on a pool thread so the window stays responsive; UI changes
                // from that thread go through Dispatcher.Invoke.
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        // An empty BaudRateList skips all work, and the finally block reports the
                        // Failure_NoDevice set at the start of Run.
                        if ((connectPort >= 0) && (connectModel.BaudRateList.Length > 0))
                        {
                            // From here on, any exit that sets no later status reports
                            // Failure_ComError; this includes an exception, because the finally
                            // block still reports before the exception ends the task.
                            mCompleteStatus = CompleteStatus.Failure_ComError;

                            this.Dispatcher.Invoke(() =>
                            {
                                var vm = this.DataContext as ViewModel;
                                vm.Progress.Value = 0;
                                // The bar stays indeterminate while the address search and the
                                // clock setting run; the finally block switches it back to a full,
                                // determinate bar.
                                vm.Indeterminate.Value = true;

                                labelRemain.Content = "";
                                labelRemain.Visibility = Visibility.Visible;
                            });


                            // The port is opened at the first, preferred rate; the loop below then
                            // sets each rate in turn, beginning with this same one.
                            int baudRate = connectModel.BaudRateList[0];
                            // Both objects are disposed when this block ends, after SetDateAndTime
                            // returns, so the port is closed before the finally block runs the
                            // finish callback.
                            using (SerialPortManager serialPortManager = new SerialPortManager())
                            using (CivCommand civCommand = new CivCommand())
                            {
                                if (serialPortManager.Open(connectPort, baudRate))
                                {
                                    // These two delegates join the objects: bytes read from the
                                    // port are passed to civCommand.AddReadData, and frames
                                    // civCommand sends are written to the port.
                                    serialPortManager.onReadDelegate = (data) =>
                                    {
                                        civCommand.AddReadData(data);
                                    };

                                    civCommand.onSendDelegate = (data) =>
                                    {
                                        serialPortManager?.RequestWrite(data);
                                    };

                                    // Holds the latest reply; only a Success with a nonzero
                                    // SenderAddress goes on to set the clock.
                                    CivCommand.ResponseData ret = new CivCommand.ResponseData(CivCommand.Response.Failure);
                                    // Rates are tried in list order. A Success or Failure ends the
                                    // search, while any other response such as Timeout moves to
                                    // the next rate; for example, with rates 9600 and 4800, a
                                    // Timeout at 9600 repeats the same address attempts at 4800.
                                    foreach (int baud in connectModel.BaudRateList)
                                    {
                                        serialPortManager.SetBaudRate(baud);
                                        // A manual address is used only if it is in the range
                                        // 0x01..0xDF; anything else falls back to the broadcast and
                                        // model-ID search.
                                        if ((manualCivAddress != null) && (1 <= manualCivAddress) && (manualCivAddress <= 0xDF))
                                        {
                                            // 手動で設定されたアドレスが存在したらそれを使用
                                            ret = Command.GetModelInfo(civCommand, manualCivAddress.Value, baud == 300 ? 800 : 0);
                                            if (ret.Response == CivCommand.Response.Success)
                                            {
                                                break;
                                            }
                                            else if (ret.Response == CivCommand.Response.Failure)
                                            {
                                                // 手動アドレスで失敗した場合は、リトライしない
                                                break;
                                            } 
                                        }
                                        else
                                        {
                                            // BROADCASTアドレスで接続する
                                            ret = Command.GetModelInfo(civCommand, CivCommand.BROADCAST_ADDRESS, baud == 300 ? 800 : 0);
                                            // A Failure from the broadcast query ends the search
                                            // without trying the RadioId address; only a reply
                                            // that is neither Success nor Failure falls through to
                                            // RadioId.
                                            if ((ret.Response == CivCommand.Response.Success) || (ret.Response == CivCommand.Response.Failure))
                                            {
                                                break;
                                            }

                                            // 機種IDのアドレスで接続する
                                            ret = Command.GetModelInfo(civCommand, connectModel.RadioId, baud == 300 ? 800 : 0);
                                            if ((ret.Response == CivCommand.Response.Success) || (ret.Response == CivCommand.Response.Failure))
                                            {
                                                break;
                                            }
                                        }
                                        if (isCancel)
                                        {
                                            break;
                                        }
                                        // Checked after each rate so that a port closed from
                                        // outside ends the search as a Failure instead of trying
                                        // the remaining rates.
                                        if (!serialPortManager.IsOpen())
                                        {
                                            // 外部から強制切断された
                                            ret.Response = CivCommand.Response.Failure;
                                            break;
                                        }
                                    }

                                    // アドレスが0の場合Failureとみなす
                                    if (ret.SenderAddress == 0)
                                    {
                                        // A zero sender address is rejected even when the reply
                                        // was Success.
                                        mCompleteStatus = CompleteStatus.Failure_CivAddress;
                                        ret.Response = CivCommand.Response.Failure;
                                    }

                                    if (ret.Response == CivCommand.Response.Success)
                                    {
                                        // Later commands go to the address the device answered
                                        // from, and that address is stored for connectSerial with
                                        // its existing manual flag kept.
                                        civCommand.destAddress = ret.SenderAddress;

                                        // 取得したアドレスを保存する
                                        App.Settings.SetCivAddress(connectSerial, ret.SenderAddress, App.Settings.IsManual(connectSerial));
                                        if (!isCancel)
                                        {
                                            // SetDateAndTime replaces the status with
                                            // Failure_SetError or Success. If cancelled here,
                                            // Failure_ComError remains until the finish block
                                            // reports Cancel.
                                            SetDateAndTime(civCommand, connectModel, serialPortManager);
                                        }
                                    }
                                    else
                                    {
                                        // Any search result other than Success, including a
                                        // Timeout at every rate, is reported as an address
                                        // failure.
                                        mCompleteStatus = CompleteStatus.Failure_CivAddress;
                                    }
                                }
                                else
                                {
                                    // シリアルポートをオープンできなかった場合はエラーとみなす
                                    mCompleteStatus = CompleteStatus.Failure_ComError;
                                }
                            }
                        }
                    }
                    finally
                    {
                        // This block runs on the UI thread whether the task succeeded, failed or
                        // threw. Hide comes before onComplete and Close comes after it, so the
                        // callback sees the result before Window_Closed sets isCancel.
                        this.Dispatcher.Invoke(() =>
                        {
                            var vm = this.DataContext as ViewModel;
                            vm.Indeterminate.Value = false;
                            vm.Progress.Value = 100;
                            labelRemain.Content = "";
                            Hide();


                            // 終わったことを通知
                            if (onComplete != null)
                            {
                                // An isCancel already set by the Cancel button or an earlier close
                                // overrides the status reached so far.
                                if (isCancel) mCompleteStatus = CompleteStatus.Cancel;
                                onComplete(mCompleteStatus, connectModel);
                            }
                            Close();
                        });
                    }
                });
            }
            else
            {
                // COMが見つからない場合はここに来る可能性あり
                this.Dispatcher.Invoke(() =>
                {
                    // Uses the same finish order as the main path, but always reports
                    // Failure_NoDevice without checking isCancel.
                    Hide();

                    // 終わったことを通知
                    onComplete?.Invoke(CompleteStatus.Failure_NoDevice, connectModel);
                    Close();
                });
            }
        }

        /// <summary>
        /// シリアルポートに時刻設定を送信する
        /// </summary>
        /// <param name="civCommand">civ command object</param>
        /// <param name="connectModel">connect to model</param>
        /// <param name="serialPortManager">serial port manager</param>
        private void SetDateAndTime(CivCommand civCommand, Model connectModel, SerialPortManager serialPortManager)
        {
            // Read back after the search, which stopped at the rate where the device answered.
            int baudRate = serialPortManager.GetBaudRate();
            bool isSetupSuccess = false;

            // This remains the result unless one of the paths below sets isSetupSuccess.
            mCompleteStatus = CompleteStatus.Failure_SetError;

            CivCommand.Response retHMS = CivCommand.Response.Failure;
            // The first try sends the time with seconds at once, with up to 2 attempts. A Timeout
            // skips all further sending, Success takes the seconds path below, and Failure takes
            // the hour-and-minute path.
            if (!isCancel)
                retHMS = CommandSendTimeHMS(civCommand, connectModel, serialPortManager, false, 2);


            CivCommand.Response retHM = CivCommand.Response.Failure;
            if ((!isCancel) && (retHMS != CivCommand.Response.Timeout))
            {
                if (retHMS == CivCommand.Response.Success)
                {
                    // 日付が変わる直前なら、日付が変わるまで待つ
                    DateTime dt1 = DateTime.Now;
                    // Near midnight the send waits for the new day so the date is not sent just
                    // before it changes; at 23:59:58 it sleeps (60 - 58) * 1000 = 2000 ms.
                    if ((dt1.Hour == 23) && (dt1.Minute == 59) && (dt1.Second >= 57))
                    {
                        System.Threading.Thread.Sleep((60 - dt1.Second) * 1000);
                    }
                    CivCommand.Response retD = CommandSendDate(civCommand, connectModel, serialPortManager, false, 2);
                    if (retD == CivCommand.Response.Success)
                    {
                        dt1 = DateTime.Now;
                        // Checked again because the date send itself takes time and may have run
                        // into the last seconds of the day.
                        if ((dt1.Hour == 23) && (dt1.Minute == 59) && (dt1.Second >= 57))
                        {
                            System.Threading.Thread.Sleep((60 - dt1.Second) * 1000);
                        }
                        // 次の秒の切り替わりに時刻を送る
                        retHM = CommandSendTimeHMS(civCommand, connectModel, serialPortManager, true, 2);
                    }

                    // Success here needs both the date send and the second-aligned time send; a
                    // failed date send leaves retHM as Failure.
                    isSetupSuccess = (retHM == CivCommand.Response.Success);
                }
                else if (retHMS == CivCommand.Response.Failure)
                {
                    // 秒以下が送信できないような機種かもしれないので再度データを取得
                    Command.GetDate(civCommand, connectModel, out Command.ResponseDate respDate, baudRate == 300 ? 800 : 0);
                    Command.GetTime(civCommand, connectModel, out Command.ResponseTime respTime, baudRate == 300 ? 800 : 0);
                    // Both reads must return a reply; otherwise nothing more is sent and the
                    // result stays Failure_SetError.
                    if ((!isCancel) && (respDate != null) && (respTime != null))
                    {
                        // The device clock is rebuilt from the two replies; for example, a device
                        // at 10:00:30 while the PC reads 10:02:00 differs by 90 s, which exceeds
                        // the 60 s limit.
                        DateTime dt1 = new DateTime(respDate.year, respDate.month, respDate.day, respTime.hour, respTime.minute, respTime.second);

                        if (Math.Abs((DateTime.Now - dt1).TotalSeconds) > 60)
                        {
                            // 1分以上誤差がある際はまずは合わせ切る
                            retHM = CommandSendTimeHM(civCommand, connectModel, serialPortManager, false, 2);
                            if (retHM == CivCommand.Response.Success)
                            {
                                CivCommand.Response retD = CommandSendDate(civCommand, connectModel, serialPortManager, false, 2);
                                // Only a successful date send after the hour-and-minute send lets
                                // the minute alignment below run.
                                isSetupSuccess = (retD == CivCommand.Response.Success);
                            }
                        }
                        else
                        {
                            // すでに合っていると見なす
                            isSetupSuccess = true;
                        }

                        // 分の切り替わりに送る
                        if (isSetupSuccess && (!isCancel) && serialPortManager.IsOpen())
                        {
                            CivCommand.Response ret = CivCommand.Response.Failure;
                            long secOld = 0;
                            // Reset so that only a send at the minute boundary counts as success.
                            isSetupSuccess = false;
                            for(int i = 0; i < 2; ++i)
                            {
                                ret = CivCommand.Response.Failure;
                                // The target is a moment just before the next minute begins; see
                                // GetNextMinute.
                                DateTime dt2 = GetNextMinute(baudRate, connectModel.CmdDate.Length + 5 + 3);

                                // 日付が変わる時刻は避ける
                                DateTime dt3 = dt2.AddSeconds(1);
                                // For example, a target of 23:59:59.988 gives dt3 = 00:00:00.988,
                                // so the target moves to 00:00:59.988 and the send skips the
                                // midnight boundary.
                                if ((dt3.Hour == 0) && (dt3.Minute == 0))
                                {
                                    dt2 = dt2.AddMinutes(1);
                                }
                                // Polls the clock until the target; the loop also ends on cancel
                                // or when the port closes, leaving ret as Failure.
                                while (!isCancel)
                                {
                                    DateTime dt4 = DateTime.Now;

                                    // Milliseconds left until the target; zero or less means it is
                                    // time to send dt2 plus one second, a time inside the minute
                                    // about to begin.
                                    long diff = dt2.GetTicksMilliseconds() - dt4.GetTicksMilliseconds();
                                    if (diff <= 0)
                                    {
                                        // 送信処理
                                        ret = Command.SetTimeHM(civCommand
                                            , connectModel
                                            , dt2.AddSeconds(1)
                                            , baudRate == 300 ? 800 : 0);
                                        if ((ret == CivCommand.Response.Timeout) || (ret != CivCommand.Response.Success))
                                        {
                                            // 1リトライでだめならあきらめる
                                            break;
                                        }
                                        else
                                        {
                                            // 成功したので次へ
                                            isSetupSuccess = (ret == CivCommand.Response.Success);
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        if (!serialPortManager.IsOpen())
                                        {
                                            // 外部から強制的に切断されたので抜ける
                                            break;
                                        }

                                        // 残り何秒表示を行う
                                        long secRemain = diff / 1000 + 1;
                                        // The remaining time is rounded up to whole seconds, so
                                        // 2500 ms shows 3 and 1 ms shows 1. The label is updated
                                        // only when the number changes, which calls the UI thread
                                        // about once a second.
                                        if (secOld != secRemain)
                                        {
                                            secOld = secRemain;

                                            this.Dispatcher.Invoke(() =>
                                            {
                                                labelRemain.Content = App.GetCurrentResourceDictionaryString("ProgressRemain").Replace("{remain}", string.Format("{0}", secRemain));
                                            });
                                        }
                                        // Sleeps 10 ms between checks while more than a second
                                        // remains; in the last second it polls without sleeping so
                                        // the send starts close to the target.
                                        if (secRemain > 1)
                                        {
                                            System.Threading.Thread.Sleep(10);
                                        }
                                    }
                                }
                                // Stops on Success or Timeout, on cancel, or when the port has
                                // closed; only a Failure leads to the second minute attempt.
                                if (ret != CivCommand.Response.Failure || isCancel || (!serialPortManager.IsOpen()))
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            if (isSetupSuccess)
            {
                mCompleteStatus = CompleteStatus.Success;
            }
        }


        /// <summary>
        /// Sends the date with up to retryCnt attempts and stops at the first result that is not
        /// Failure, or on cancel. With waitFlag it polls without sleeping until just before the
        /// next second and sends dt2 plus one second; without it DateTime.Now is sent. A cancel
        /// during the wait returns Failure.
        /// </summary>
        CivCommand.Response CommandSendDate(CivCommand civCommand, Model connectModel, SerialPortManager serialPortManager, bool waitFlag, int retryCnt = 1)
        {
            int baudRate = serialPortManager.GetBaudRate();
            CivCommand.Response ret = CivCommand.Response.Failure;
            for (int i = 0; i < retryCnt; ++i)
            {
                if (waitFlag)
                {
                    DateTime dt2 = GetNextSecond(baudRate, connectModel.CmdDate.Length + 5 + 3);
                    while (!isCancel)
                    {
                        DateTime dt3 = DateTime.Now;

                        long diff = dt2.GetTicksMilliseconds() - dt3.GetTicksMilliseconds();
                        if (diff <= 0)
                        {
                            // 送信処理
                            ret = Command.SetDate(civCommand
                                , connectModel
                                , dt2.AddSeconds(1)
                                , baudRate == 300 ? 800 : 0);
                            break;
                        }
                    }
                }
                else
                {
                    ret = Command.SetDate(civCommand, connectModel, DateTime.Now, baudRate == 300 ? 800 : 0);
                }
                if ((ret != CivCommand.Response.Failure) || isCancel)
                {
                    break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Uses the same retry and timing scheme as CommandSendDate but sends through
        /// Command.SetTimeHMS, with a lead time based on CmdTime.Length + 8.
        /// </summary>
        CivCommand.Response CommandSendTimeHMS(CivCommand civCommand, Model connectModel, SerialPortManager serialPortManager, bool waitFlag, int retryCnt = 1)
        {
            int baudRate = serialPortManager.GetBaudRate();
            CivCommand.Response ret = CivCommand.Response.Failure;
            for (int i = 0; i < retryCnt; ++i)
            {
                if (waitFlag)
                {
                    DateTime dt2 = GetNextSecond(baudRate, connectModel.CmdTime.Length + 5 + 3);
                    while (!isCancel)
                    {
                        DateTime dt3 = DateTime.Now;

                        long diff = dt2.GetTicksMilliseconds() - dt3.GetTicksMilliseconds();
                        if (diff <= 0)
                        {
                            // 送信処理
                            ret = Command.SetTimeHMS(civCommand
                                , connectModel
                                , dt2.AddSeconds(1)
                                , baudRate == 300 ? 800 : 0);
                            break;
                        }
                    }
                }
                else
                {
                    ret = Command.SetTimeHMS(civCommand, connectModel, DateTime.Now, baudRate == 300 ? 800 : 0);
                }
                if ((ret != CivCommand.Response.Failure) || isCancel)
                {
                    break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Same as CommandSendTimeHMS but sends through Command.SetTimeHM, with a length of
        /// CmdTime.Length + 7 for the lead time.
        /// </summary>
        CivCommand.Response CommandSendTimeHM(CivCommand civCommand, Model connectModel, SerialPortManager serialPortManager, bool waitFlag, int retryCnt = 1)
        {
            int baudRate = serialPortManager.GetBaudRate();
            CivCommand.Response ret = CivCommand.Response.Failure;
            for (int i = 0; i < retryCnt; ++i)
            {
                if (waitFlag)
                {
                    DateTime dt2 = GetNextSecond(baudRate, connectModel.CmdTime.Length + 5 + 2);
                    while (!isCancel)
                    {
                        DateTime dt3 = DateTime.Now;

                        long diff = dt2.GetTicksMilliseconds() - dt3.GetTicksMilliseconds();
                        if (diff <= 0)
                        {
                            // 送信処理
                            ret = Command.SetTimeHM(civCommand
                                , connectModel
                                , dt2.AddSeconds(1)
                                , baudRate == 300 ? 800 : 0);
                            break;
                        }
                    }
                }
                else
                {
                    ret = Command.SetTimeHM(civCommand, connectModel, DateTime.Now, baudRate == 300 ? 800 : 0);
                }
                if ((ret != CivCommand.Response.Failure) || isCancel)
                {
                    break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns the next minute boundary moved earlier by 1.04 * len * 9600 / BaudRate ms. For
        /// example, at 12:34:20 with 9600 baud and len 12, 12.48 rounds to 12 and 12:34:00 + 58 s +
        /// 1988 ms gives 12:34:59.988; at 300 baud the lead is 399 ms, giving 12:34:59.601. A
        /// target already past is returned as is, and the wait loop then sends at once.
        /// </summary>
        DateTime GetNextMinute(int BaudRate, int len)
        {
            double diff = 1.04 * len * (9600.0 / BaudRate);
            DateTime dt = DateTime.Now;
            DateTime ret = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, 0);
            ret = ret.AddSeconds(58);
            ret = ret.AddMilliseconds(2000 - Convert.ToInt32(diff));
            return ret;
        }
        /// <summary>
        /// Truncates now to the whole second, adds 1000 ms minus the same lead, and moves one
        /// second later if the result is not after now. For example, at 10:00:00.995 with a 10 ms
        /// lead, 10:00:00.990 is not after now, so 10:00:01.990 is returned.
        /// </summary>
        DateTime GetNextSecond(int BaudRate, int len)
        {
            double diff = 1.04 * len * (9600.0 / BaudRate);
            DateTime dt = DateTime.Now;
            DateTime ret = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);
            ret = ret.AddMilliseconds(1000 - Convert.ToInt32(diff));
            if ((ret - dt).TotalMilliseconds <= 0)
            {
                ret = ret.AddSeconds(1);
            }
            return ret;
        }
    }
}
