/*
 * Main WPF window that finds radios attached as USB serial ports, lets the user pick one, and
 * starts a ProgressWindow for it with either an automatic or a manually entered CI-V address.
 * Reload builds the combo box items and mUsbDeviceList side by side, and SelectUsbDevice maps the
 * selected string back to a DeviceInfo in mSelectDevice, which the run, shortcut and address
 * handlers all read. The address text is parsed and stored per serial in App.Settings, and bad
 * text is reverted to a stored or model default. When started with one or two command-line
 * arguments, the window stays hidden, runs RunCmdLine once its content has rendered, and then
 * shuts the application down. The desktop shortcuts it creates pass arguments in exactly that
 * command-line form.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using System.ComponentModel;
using System.Globalization;

namespace TimeAdjustTool {

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow :AppLibrary.RestorableWindow {

        private const string TAG = "Main";

        /// <summary>
        /// 機種設定情報.
        /// </summary>
        private readonly ModelData mModelData;

        /// <summary>
        /// USBデバイスが選択している機器.
        /// </summary>
        private DeviceInfo mSelectDevice;

        /// <summary>
        /// コマンドライン引数.
        /// </summary>
        private readonly bool isArgument;

        /// <summary>
        /// コマンドライン引数時の機種情報.
        /// null: コマンドライン引数無し.
        /// </summary>
        private string mArgRadioModel;

        /// <summary>
        /// コマンドライン引数時のCI-V Address.
        /// null: 自動取得
        /// </summary>
        private byte? mArgCivAddress;

        /// <summary>
        /// ディバイス情報
        /// </summary>
        public class DeviceInfo {
            public Model Model { get; private set; }
            public string Serial { get; private set; }
            public int Port { get; private set; }

            public DeviceInfo(Model model, string serial, int port) {
                Model = model;
                Serial = serial;
                Port = port;
            }
        }

        /// <summary>
        /// USBデバイスリスト
        /// </summary>
        private readonly List<(string, DeviceInfo)> mUsbDeviceList;

        /// <summary>
        /// コンストラクタ.
        /// </summary>
        public MainWindow() {

            mUsbDeviceList = new List<(string, DeviceInfo)>();

            // コマンドライン引数判定.
            isArgument = (App.CommandLineArgs?.Length == 1 || App.CommandLineArgs?.Length == 2);
            // In command-line mode the window is centred instead of restoring saved placement,
            // because it is hidden and made transparent anyway.
            if(isArgument == true) {
                // コマンドライン使用.
                // ウィンドウの位置.
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            else {
                // 通常起動.
                // ウィンドウの位置設定.
                WindowSettings = new MyWindowSettings();
            }
            
            // The controls named below only exist after InitializeComponent, so every UI setup
            // step has to follow it.
            InitializeComponent();


            // 画面の部品の状態を変更する。
            SetAutoManual(false);

            // 初期の表示を整える
            tbCivAddress.Text = "";
            mSelectDevice = null;

            // 設定ファイルの読み込み
            var path = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath)+"\\model.xml";
            // The model list must be loaded before DefaultSettings and Reload, because both
            // iterate mModelData.Setting.
            mModelData = ModelData.Load(path, new ModelData());

            // デフォルト設定
            DefaultSettings();

            // Runs in the constructor, before Loaded, so mUsbDeviceList is already filled when the
            // command-line path calls RunCmdLine. It passes false so the wait cursor and its
            // minimum delay are skipped at start-up.
            Reload(false);// デバイス一覧

            // コマンドライン引数
            if(isArgument == true) {
                // 背景を消す
                WindowStyle = WindowStyle.None;
                // WPF requires WindowStyle.None when AllowsTransparency is true, so the style is
                // set first; with a transparent background nothing visible is left of the window.
                AllowsTransparency = true;
                Background = Brushes.Transparent;
            }
        }

        /// <summary>
        /// ウィンドウ描画完了.
        /// </summary>
        /// <param name="sender">送信元</param>
        /// <param name="e">イベント情報</param>
        void Window_Loaded(object sender, RoutedEventArgs e) {
            // 表示言語指定
            GetDataContext().AppLanguage = App.Language;

            // コマンドライン
            if(isArgument == true) {
                // Registered before the arguments are parsed below, but it only runs later, when
                // ContentRendered fires, so by then mArgRadioModel and mArgCivAddress hold the
                // parsed values. With no model argument the application simply shuts down.
                ContentRendered += ((s, ex) => {
                    if(isArgument == true) {
                        if(mArgRadioModel != null) {
                            RunCmdLine(mArgRadioModel, mArgCivAddress);
                        }
                        else {
                            Application.Current.Shutdown();// アプリケーションを終了
                        }
                    }
                });

                // 引数チェック
                if(App.CommandLineArgs?.Length == 1) {
                    mArgRadioModel = App.CommandLineArgs[0];
                }
                else if(App.CommandLineArgs?.Length == 2) {
                    mArgRadioModel = App.CommandLineArgs[0];

                    // 整数値化
                    byte? civAddress = null;
                    // The second argument goes through the same two-hex-digit parsing as the
                    // address text box. "5" becomes "05", i.e. 0x05. "1A7" is cut to "1A", i.e.
                    // 0x1A. "E5" is 0xE5, which is out of range, so the address stays null and the
                    // radio is contacted in automatic mode.
                    string cmdNum = App.CommandLineArgs[1];
                    try {
                        if(cmdNum.Length > 0) {
                            if(cmdNum.Length == 1) {
                                cmdNum = "0" + cmdNum;
                            }
                            else {
                                cmdNum = cmdNum.Substring(0, 2);
                            }
                            byte[] data = MyExtensionClass.ToBytesFromHexString(cmdNum);
                            // Only 0x01 to 0xDF count as an address. 0x00, 0xE0 to 0xFF, and text
                            // that is not hex all leave civAddress null.
                            if((data.Length > 0) && ((1 <= data[0]) && (data[0] <= 0xDF))) {
                                civAddress = data[0];
                            }
                        }
                    }
                    catch(FormatException) {
                        // nop
                    }
                    catch(OverflowException) {
                        // nop
                    }

                    // Stays null when the argument was empty, not hex, or out of range.
                    mArgCivAddress = civAddress;
                }

                // Hidden here and never shown again, because RunCmdLine always ends in Shutdown.
                Hide();// ウィンドウを表示しない
            }
        }

        /// <summary>
        /// ウィンドウを閉じるときに発生.
        /// </summary>
        /// <param name="sender">送信者.</param>
        /// <param name="e">イベント情報.</param>
        protected virtual void Window_Closing(object sender, CancelEventArgs e) {
            // Sets a global flag other code can check to know the application is closing.
            App.AppClosing = true;
        }

        /// <summary>
        /// MainWindowViewModelを取得.
        /// </summary>
        /// <returns>MainWindowViewModel</returns>
        MainWindowViewModel GetDataContext() {
            // Throws InvalidCastException if DataContext is not a MainWindowViewModel.
            // Window_Loaded and SetAppLanguage rely on the XAML setting it.
            return (MainWindowViewModel)DataContext;
        }


        /// <summary>
        /// ファイルメニューの終了がクリックされた.
        /// </summary>
        /// <param name="sender">送信者.</param>
        /// <param name="e">イベント情報.</param>
        void MenuItemExit_Click(object sender, RoutedEventArgs e) {
            // アプリケーションを終了
            Application.Current.Shutdown();
        }

        /// <summary>
        /// 表示言語変更メニュー.
        /// </summary>
        /// <param name="sender">送信者.</param>
        /// <param name="e">イベント情報.</param>
        void SetAppLanguage(object sender, ExecutedRoutedEventArgs e) {
            try {
                // The command parameter is parsed case-insensitively as an App.AppLanguage name. A
                // null or unknown parameter throws, and the catch below ignores it, so the
                // language stays unchanged.
                var lng = (App.AppLanguage)Enum.Parse(
                        typeof(App.AppLanguage), (string)e.Parameter, true);
                GetDataContext().AppLanguage = lng;
            }
            catch(Exception) {
                // なにもしない
            }
        }


        /// <summary>
        /// バージョン情報.
        /// </summary>
        /// <param name="sender">送信元.</param>
        /// <param name="e">送信先.</param>
        void MenuItemVersion_Click(object sender, RoutedEventArgs e) {
            var win = new VersionWindow() {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
            };
            // ShowDialog blocks until the version window closes, so Activate runs on an already
            // closed window.
            win.ShowDialog();
            win.Activate();
        }

        /// <summary>
        /// リロードボタン.
        /// </summary>
        /// <param name="sender">送信者.</param>
        /// <param name="e">イベント情報.</param>
        void BtnReload_Click(object sender, RoutedEventArgs e) {
            // Passes true so the user sees a wait cursor for at least 100 ms.
            Reload(true);
        }


        /// <summary>
        /// 実行ボタン.
        /// </summary>
        /// <param name="sender">送信者.</param>
        /// <param name="e">イベント情報.</param>
        void BtnRun_Click(object sender, RoutedEventArgs e) {
            
            // Does nothing without a selected device; Reload also disables this button when no
            // device matched.
            if(mSelectDevice != null) {
                bool civAddressCheck = true;
                byte? manualCivAddress = null;

                // 事前チェック
                var flg = ManualCivAddressCorrect();            // 有効値チェック
                if(radioButtonManual.IsChecked == true && mSelectDevice.Serial != null) {
                    // In manual mode the address comes from the stored settings, not the text box;
                    // ManualCivAddressCorrect has just saved or reverted that text. A false result
                    // from it stops the run, and the user sees the reverted text instead.
                    manualCivAddress = App.Settings.GetCivAddress(mSelectDevice.Serial);
                    civAddressCheck = flg;
                }
                
                // 起動
                if( civAddressCheck == true) {
                    // A negative port or a model with no baud rates cannot be opened, so the run
                    // ends at the no-device dialog instead.
                    if(mSelectDevice.Port >= 0 && mSelectDevice.Model.BaudRateList.Length > 0) {
                        var win = new ProgressWindow() {
                            WindowStartupLocation = WindowStartupLocation.CenterOwner,
                            Owner = this,
                            connectModel = mSelectDevice.Model,
                            connectPort = mSelectDevice.Port,
                            connectSerial = mSelectDevice.Serial,
                            manualCivAddress = manualCivAddress,
                            onComplete = ((status, model) => {
                                // 選択しなおし
                                SelectUsbDevice();

                                // UIスレッド処理
                                ShowCompleteDialog(status, model);
                            }),
                        };
                        win.ShowDialog();
                    }
                    else {
                        ShowCompleteDialog(ProgressWindow.CompleteStatus.Failure_NoDevice, null);
                    }
                }
            }
        }

        /// <summary>
        /// デバイスが変更された時.
        /// </summary>
        /// <param name="sender">送信者.</param>
        /// <param name="e">イベント情報.</param>
        void CbUsbDevices_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // USBデバイスの選択が変更された時.
            SelectUsbDevice();
        }

        /// <summary>
        /// テキストボックスの入力を制限するイベント.
        /// </summary>
        /// <param name="sender">送信者.</param>
        /// <param name="e">イベント情報.</param>
        void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e) {
            // 入力制限 英数字
            var r = new Regex("[0-9a-zA-Z]+");
            // The pattern is not anchored, so composed text is accepted if it holds at least one
            // letter or digit. Letters beyond F get through here and are rejected later when the
            // hex is parsed.
            e.Handled = !r.IsMatch(e.Text);
        }

        /// <summary>
        /// テキストボックスのスペース入力を制限するイベント.
        /// </summary>
        /// <param name="sender">送信者.</param>
        /// <param name="e">イベント情報.</param>
        void TextBox_PreviewKeyDown(object sender, KeyEventArgs e) {
            // 入力制限 スペース
            if(e.Key == System.Windows.Input.Key.Space) {
                // Blocks the space key itself, because a space typed into the box is not reliably
                // caught by the text-input filter above.
                e.Handled = true;
            }
        }


        /// <summary>
        /// Civ_addressフォーカスが外れた.
        /// </summary>
        /// <param name="sender">送信者.</param>
        /// <param name="e">イベント情報.</param>
        void TbCivAddress_LostFocus(object sender, RoutedEventArgs e) {
            // Leaving the box either saves a valid address or puts back the stored or default one.
            ManualCivAddressCorrect();
        }

        /// <summary>
        /// 自動取得チェック.
        /// </summary>
        /// <param name="sender">送信者.</param>
        /// <param name="e">イベント情報.</param>
        void RadioButtonAuto_Checked(object sender, RoutedEventArgs e) {
            // Re-saves the address so the stored manual flag follows the radio button; if the text
            // is invalid, it is reverted instead.
            ManualCivAddressCorrect();
        }

        /// <summary>
        /// 手動チェック.
        /// </summary>
        /// <param name="sender">送信者.</param>
        /// <param name="e">イベント情報.</param>
        void RadioButtonManual_Checked(object sender, RoutedEventArgs e) {
            ManualCivAddressCorrect();
        }

        /// <summary>
        /// ショートカット作成ボタン.
        /// </summary>
        /// <param name="sender">送信者.</param>
        /// <param name="e">イベント情報.</param>
        private void BtnShortcut_Click(object sender, RoutedEventArgs e) {
            // 機種+ID
            var strs = mSelectDevice?.Serial.Split(' ');
            // Takes the first space-separated word of the serial, so a serial of "ABC 12345" gives
            // "ABC" as the start of the shortcut name.
            var modelId = (strs?.Length > 0 ? strs[0] : null);

            if((mSelectDevice != null) && (modelId != null)) {
                ManualCivAddressCorrect();
                var args = "";
                if(radioButtonManual.IsChecked == true) {
                    // Builds the one or two arguments that the command-line path expects: the
                    // quoted serial, which RunCmdLine finds as a substring of a device display
                    // string, and, in manual mode, the address text already normalized by the call
                    // above.
                    args = "\"" + mSelectDevice.Serial + "\" " + tbCivAddress.Text;
                }
                else {
                    args = "\"" + mSelectDevice.Serial + "\"";
                }
                try {
                    var filenameBase = modelId + " " + App.GetCurrentResourceDictionaryString("ShortcutName");
                    var filename = filenameBase;
                    var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), filename + ".lnk");
                    // Keeps the name unique on the desktop. If "ABC Name.lnk" exists it tries "ABC
                    // Name (2).lnk", then "(3)", and so on until one is free. filename keeps the
                    // suffix for the confirmation message.
                    var count = 2;
                    while(File.Exists(path)) {
                        filename = string.Format("{0} ({1})", filenameBase, count);
                        path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), filename + ".lnk");
                        ++count;
                    }

                    var assemInfo = Assembly.GetExecutingAssembly();
                    var targetPath = assemInfo.Location;


                    // The installed UI culture's LCID decides which COM library builds the link.
                    // Only LCID 1041 uses the Windows Script Host path; every other culture uses
                    // Shell32.
                    if(System.Globalization.CultureInfo.InstalledUICulture.LCID != 1041) {
                        // シェルオブジェクトを作成
                        var shell = new Shell32.Shell();

                        // 空のファイルを作成
                        File.WriteAllBytes(path, new byte[] { });

                        // ショートカットオブジェクトを取得
                        var folderitem = shell.NameSpace(Path.GetDirectoryName(path)).Items().Item(Path.GetFileName(path));
                        // The Shell32 folder item lookup needs a real file, so the empty file
                        // written above must exist before GetLink is read. Save then overwrites
                        // that file with the link data.
                        var shellLink = (Shell32.IShellLinkDual2)folderitem.GetLink;
                        // ショートカットを作成
                        shellLink.Path = targetPath;
                        shellLink.Arguments = args;
                        shellLink.WorkingDirectory = Path.GetDirectoryName(targetPath);
                        shellLink.Description = "";
                        shellLink.SetIconLocation(targetPath, 0);
                        shellLink.Save(Type.Missing);


                    }
                    else {



                        // WshShellオブジェクトを取得
                        var shell = new IWshRuntimeLibrary.WshShell();

                        // ショートカットを作成
                        var shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(path);
                        shortcut.TargetPath = targetPath;
                        shortcut.Arguments = args;
                        shortcut.WorkingDirectory = Path.GetDirectoryName(targetPath);
                        shortcut.WindowStyle = 1;
                        // "path,0" selects the first icon in the executable, the same icon index
                        // the Shell32 branch passes to SetIconLocation.
                        shortcut.IconLocation = targetPath + ",0";

                        // ショートカットの設定を保存する
                        shortcut.Save();

                        // オブジェクトを解放
                        Marshal.FinalReleaseComObject(shortcut);
                        // Releases both COM objects right away instead of waiting for
                        // finalization.
                        Marshal.FinalReleaseComObject(shell);
                    }

                    // ダイアログ表示
                    {
                        // Any exception in this block, including a COM failure or a file write
                        // error, skips this message and shows the shortcut warning instead.
                        var title = App.GetCurrentResourceDictionaryString("AppName");
                        FormUtil.ShowMessageBox(
                            App.GetCurrentResourceDictionaryString("DialogShortcut") + "\r\n" +
                            "\r\n" +
                            "    " + filename,
                            title,
                            System.Windows.Forms.MessageBoxButtons.OK,
                            System.Windows.Forms.MessageBoxIcon.None);
                    }
                }
                catch(Exception) {
                    // エラー
                    MyMessageBox.WarningMessageBox("DialogShortcutError");
                }
            }
        }


        /// <summary>
        /// Chooses which message box helper ShowCompleteDialog calls. Custom means the text needs
        /// the model name put into it.
        /// </summary>
        enum DialogType {
            None = 0,
            Error,
            Warning,
            Information,
            Custom,
        }
        /// <summary>
        /// 処理完了後ダイアログ.
        /// UIスレッド.
        /// </summary>
        /// <param name="status"></param>
        /// <param name="connectModel"></param>
        void ShowCompleteDialog(ProgressWindow.CompleteStatus status, Model connectModel) {
            // Wrapped in Dispatcher.Invoke because ProgressWindow's completion callback may arrive
            // off the UI thread. A cancelled run shows nothing.
            Dispatcher.Invoke(new Action(() => {
                if(status != ProgressWindow.CompleteStatus.Cancel) {


                    var dlgType = DialogType.None;
                    string strId = null;
                    // First maps the status to a resource string id and a dialog type. Unknown
                    // statuses fall back to the generic error warning, like None.
                    switch(status) {
                        case ProgressWindow.CompleteStatus.None:
                            strId = "DialogError";
                            dlgType = DialogType.Warning;
                            break;
                        case ProgressWindow.CompleteStatus.Success:
                            strId = "DialogSuccess";
                            dlgType = DialogType.Information;
                            break;
                        case ProgressWindow.CompleteStatus.Failure_NoDevice:
                            strId = "DialogErrorNoDevice";
                            dlgType = DialogType.Warning;
                            break;
                        case ProgressWindow.CompleteStatus.Failure_NoConnect:
                            strId = "DialogErrorNoConnect";
                            dlgType = DialogType.Custom;
                            break;
                        case ProgressWindow.CompleteStatus.Failure_CivAddress:
                            strId = "DialogErrorCivAddress";
                            dlgType = DialogType.Custom;
                            break;
                        case ProgressWindow.CompleteStatus.Failure_ComError:
                            strId = "DialogErrorComError";
                            dlgType = DialogType.Warning;
                            break;
                        case ProgressWindow.CompleteStatus.Failure_SetError:
                            strId = "DialogErrorSetError";
                            dlgType = DialogType.Warning;
                            break;
                        default:
                            strId = "DialogError";
                            dlgType = DialogType.Warning;
                            break;
                    }
                    switch(dlgType) {
                        case DialogType.None:
                            MyMessageBox.MessageBox(strId);
                            break;
                        case DialogType.Error:
                            MyMessageBox.ErrorMessageBox(strId);
                            break;
                        case DialogType.Warning:
                            MyMessageBox.WarningMessageBox(strId);
                            break;
                        case DialogType.Information:
                            MyMessageBox.InformationMessageBox(strId);
                            break;
                        case DialogType.Custom: {
                                var successFlag = false;
                                // The two Custom statuses put the model name in place of the
                                // "{name}" placeholder of their resource string. With no model or
                                // an empty name, the generic "DialogError" warning is shown
                                // instead.
                                if(status == ProgressWindow.CompleteStatus.Failure_CivAddress || status == ProgressWindow.CompleteStatus.Failure_NoConnect) {
                                    if(connectModel?.Name != null && connectModel.Name.Length > 0) {
                                        var title = App.GetCurrentResourceDictionaryString("AppName");
                                        FormUtil.ShowMessageBox(
                                            App.GetCurrentResourceDictionaryString(strId).Replace("{name}", connectModel.Name ?? ""),
                                            title,
                                            System.Windows.Forms.MessageBoxButtons.OK,
                                            System.Windows.Forms.MessageBoxIcon.Warning);
                                        successFlag = true;
                                    }
                                }
                                if(successFlag == false) {
                                    MyMessageBox.WarningMessageBox("DialogError");
                                }
                            }
                            break;
                    }
                }
            }));
        }


        /// <summary>
        /// 自動/手動の選択状態を設定.
        /// </summary>
        void SetAutoManual(bool isManual){
            // The two radio buttons are set explicitly as a pair. Setting IsChecked raises their
            // Checked handlers, which run ManualCivAddressCorrect.
            if(isManual == true) {
                radioButtonAuto.IsChecked = false;
                radioButtonManual.IsChecked = true;
            }
            else {
                radioButtonAuto.IsChecked = true;
                radioButtonManual.IsChecked = false;
            }
        }

        /// <summary>
        /// コマンドライン時の処理.
        /// </summary>
        /// <param name="radioModelIn">モード文字列.</param>
        /// <param name="civAddress">CI-V Address.</param>
        void RunCmdLine(string radioModelIn, byte? civAddress = null) {
            // runFlag records whether ProgressWindow was started. notUsbDeviceFlag stays true
            // unless the argument matches a configured model name. Together they pick the result
            // dialog below.
            bool runFlag = false;
            bool notUsbDeviceFlag = true;
            string runModelText = "";

            // 引数チェック
            if(string.IsNullOrWhiteSpace(radioModelIn)) {
                // なし
            }
            else {
                // 起動できるモデルがあるか検索
                Model runModel = null;
                int runPort = -1;
                string runSerial = null;

                // モード存在チェック
                foreach(var info in mModelData.Setting) {
                    // Each model's Name is used as a regex pattern against the argument. For a
                    // model named "ABC", the argument "ABC 12345" matches, and "ABC" is kept for
                    // the not-connected message.
                    if(Regex.IsMatch(radioModelIn, info.Name) == true) {
                        notUsbDeviceFlag = false;
                        runModelText = info.Name;
                        break;
                    }
                }


                // USBデバイス存在チェック
                foreach(var (deviceDisplay, device) in mUsbDeviceList) {
                    // Substring match against "{serial} COM={port}". The first attached device
                    // whose display text contains the argument is used, so a shortcut's serial
                    // argument finds its radio on whatever port it now has.
                    if(deviceDisplay.Contains(radioModelIn) == true) {
                        runModel = device.Model;
                        runPort = device.Port;
                        runSerial = device.Serial;
                        break;
                    }
                }


                // 起動
                if(runPort >= 0 && runModel?.BaudRateList.Length > 0) {
                    runFlag = true;
                    var win = new ProgressWindow() {
                        WindowStartupLocation = WindowStartupLocation.CenterScreen,
                        Owner = this,
                        connectModel = runModel,
                        connectPort = runPort,
                        connectSerial = runSerial,
                        manualCivAddress = civAddress,
                        onComplete = ((status, model) => {
                            ShowCompleteDialog(status, model);
                        }),
                    };
                    win.ShowDialog();
                }
            }

            // 結果表示
            if(runFlag == false) {
                // A blank argument or one matching no model name gives the no-device dialog. A
                // known model name with no matching connected device gives the not-connected
                // dialog with that model's name.
                if(notUsbDeviceFlag == true) {
                    ShowCompleteDialog(ProgressWindow.CompleteStatus.Failure_NoDevice, null);
                }
                else {
                    ShowCompleteDialog(ProgressWindow.CompleteStatus.Failure_NoConnect, new Model() { Name = runModelText });
                }
            }

            // アプリケーションを終了
            Application.Current.Shutdown();
        }

        /// <summary>
        /// 機種リロード.
        /// </summary>
        /// <param name="fCursor">カーソル表示</param>
        void Reload(bool fCursor) {
            // Started before the device scan so the wait cursor can be held for a minimum time at
            // the end.
            var sw = Stopwatch.StartNew();

            if(fCursor == true) {
                Cursor = Cursors.Wait;
            }

            bool findMachine = false;
            // USBデバイス取得
            RadioSch.GetUsbDevice(out var info);
            // The combo list is only rebuilt when at least one USB device was found. Otherwise the
            // not-found branch below clears it.
            if(info.Count > 0) {
                // 前回選択文字
                string backStr = (string)cbUsbDevices.SelectedItem;
                // アイテム追加
                cbUsbDevices.Items.Clear();
                mUsbDeviceList.Clear();
                foreach(var data in info) {
                    foreach(var s in data.comData) {
                        // 機種種別
                        foreach(var model in mModelData.Setting) {
                            // Models are tried in list order and the first whose SerialReg matches
                            // wins, so each port appears at most once. Ports matching no model are
                            // left out.
                            if(Regex.IsMatch(s.serial, model.SerialReg)) {
                                cbUsbDevices.Items.Add(String.Format("{0} COM={1}", s.serial, s.portNumber));
                                mUsbDeviceList.Add((String.Format("{0} COM={1}", s.serial, s.portNumber), new DeviceInfo(model, s.serial, s.portNumber)));
                                findMachine = true;
                                break;
                            }
                        }
                    }
                }
                // Setting the selection may raise SelectionChanged and so SelectUsbDevice. The
                // explicit call after this block also covers the case where the selected string
                // did not change.
                if(string.IsNullOrWhiteSpace(backStr) == false) {
                    // 前回選択していたものがあるかチェック
                    bool selectBack = false;
                    foreach(var item in cbUsbDevices.Items) {
                        if((string)item == backStr) {
                            selectBack = true;
                            break;
                        }
                    }

                    // リストに前回選択していたものがあれば選択.
                    if(selectBack == true) {
                        cbUsbDevices.SelectedItem = backStr;
                    }
                    else {
                        // 先頭
                        cbUsbDevices.SelectedIndex = 0;
                    }
                }
                else {
                    // 先頭
                    cbUsbDevices.SelectedIndex = 0;
                }
            }


            if(findMachine == true) {
                // 見つかった.
                cbUsbDevices.IsEnabled = true;                      // USBデバイス選択
                btnRun.IsEnabled = true;                            // 実行ボタン
                radioButtonAuto.IsEnabled = true;                   // 自動取得チェック
                radioButtonManual.IsEnabled = true;                 // 手動チェック
                tbCivAddress.IsEnabled = true;                      // Civ_address
                btnShortcut.IsEnabled = true;                       // ショートカット作成ボタン
                // With exactly one device, focus goes to Run so Enter starts it at once; otherwise
                // the user is steered to Reload.
                if(cbUsbDevices.Items.Count == 1) {
                    // Runボタンをフォーカス
                    btnRun.Focus();
                }
                else {
                    // Reloadボタンをフォーカス
                    btnReload.Focus();
                }
            }
            else {
                // 見つからなかった.
                cbUsbDevices.IsEnabled = false;                     // USBデバイス選択
                btnRun.IsEnabled = false;                           // 実行ボタン
                radioButtonAuto.IsEnabled = false;                  // 自動取得チェック
                radioButtonManual.IsEnabled = false;                // 手動チェック
                tbCivAddress.IsEnabled = false;                     // Civ_address
                btnShortcut.IsEnabled = false;                      // ショートカット作成ボタン
                // Clears every piece of device state, so no stale mSelectDevice or address text
                // survives when no radio matched.
                cbUsbDevices.Items.Clear();
                mUsbDeviceList.Clear();
                mSelectDevice = null;
                tbCivAddress.Text = "";
                SetAutoManual(false);
                // Reloadボタンをフォーカス
                btnReload.Focus();
            }

            // デバイス一覧から選択状態の機器を取得
            SelectUsbDevice();


            if(fCursor == true) {
                // 最低表示時間
                var timecount = sw.ElapsedMilliseconds;
                // Holds the wait cursor for at least 100 ms. A scan that took 30 ms sleeps 70 ms
                // more; one that took 100 ms or longer does not sleep.
                if(timecount < 100) {
                    Thread.Sleep(100 - (int)timecount);
                }

                Cursor = null;
            }
        }

        /// <summary>
        /// Usbデバイスが選択された.
        /// </summary>
        void SelectUsbDevice() {
            
            // 選択機器
            mSelectDevice = null;

            // 機器設定情報
            byte civAddress = 0;
            bool manualFlag = false;

            // 選択中の文字
            string selectStr = (string)cbUsbDevices.SelectedItem;
            if(string.IsNullOrWhiteSpace(selectStr) == false) {

                // 選択した機種を取得
                foreach(var (deviceDisplay, device) in mUsbDeviceList) {
                    // Exact match on the display string, unlike RunCmdLine's substring match.
                    if(selectStr.Equals(deviceDisplay) == true) {
                        // デバイス取得
                        mSelectDevice = device;
                        break;
                    }
                }
            }

            // データ読み込み
            if(mSelectDevice != null) {
                // 登録済み機器番号
                civAddress = App.Settings.GetCivAddress(mSelectDevice.Serial);
                // 設定読み込み
                manualFlag = App.Settings.IsManual(mSelectDevice.Serial);
            }

            // 個体番号
            if(civAddress >= 1 && civAddress <= 0xDF) {
                // A stored address is shown as two uppercase hex digits: 0x0A becomes "0A".
                tbCivAddress.Text = string.Format("{0:X2}", civAddress);
            }
            else {
                // 無効値なら機種による初期値
                tbCivAddress.Text = (mSelectDevice != null) ? string.Format("{0:X2}", mSelectDevice.Model.RadioId) : "";
            }

            // 画面の部品の状態を変更する。
            SetAutoManual(manualFlag);
        }


        /// <summary>
        /// 手動IDが正しいかチェック.
        /// </summary>
        bool ManualCivAddressCorrect() {
            // Tries to parse and save the box. On failure it restores the last stored address, or
            // the model default if none is in range, so the box never keeps invalid text.
            var ret = ManualCivAddressCheckAndSave();
            if(ret == false) {
                byte civAddress = 0;
                if(mSelectDevice != null) {
                    // 古い値
                    civAddress = App.Settings.GetCivAddress(mSelectDevice.Serial);
                }
                if(civAddress >= 1 && civAddress <= 0xDF) {
                    tbCivAddress.Text = string.Format("{0:X2}", civAddress);
                }
                else {
                    tbCivAddress.Text = (mSelectDevice != null) ? string.Format("{0:X2}", mSelectDevice.Model.RadioId) : "";
                }
            }
            else {
                // 正しく入力されている場合はセット
                if(mSelectDevice != null) {
                    // Rewrites the box from the stored value so it shows the normalized form. If
                    // the store returns what was just saved, typing "a" leaves "0A" in the box.
                    byte civAddress = App.Settings.GetCivAddress(mSelectDevice.Serial);
                    var txt = String.Format("{0:X2}", civAddress);
                    if(tbCivAddress.Text != txt) {
                        tbCivAddress.Text = txt;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// 手動IDが正しいかチェックして登録.
        /// </summary>
        bool ManualCivAddressCheckAndSave() {
            var fRet = false;

            // チェック
            byte? civAddress = null;
            try {
                string cmdNum = tbCivAddress.Text;
                // An empty box stays null, so it counts as invalid and is reverted by the caller.
                if(cmdNum.Length > 0) {
                    if(cmdNum.Length == 1) {
                        cmdNum = "0" + cmdNum;
                    }
                    else {
                        // Only the first two characters count: "1A7" is read as 0x1A, and "GZ"
                        // fails hex parsing, which the catch turns into null.
                        cmdNum = cmdNum.Substring(0, 2);
                    }
                    byte[] data = MyExtensionClass.ToBytesFromHexString(cmdNum);
                    if((data.Length > 0) && ((1 <= data[0] && data[0] <= 0xDF))) {
                        civAddress = data[0];
                    }
                }
            }
            catch(FormatException) {
                // nop
            }
            catch(OverflowException) {
                // nop
            }

            // 登録
            if(civAddress != null) {
                bool manual = (radioButtonManual.IsChecked == true);
                if(mSelectDevice != null) {
                    // The address and the current manual flag are stored together per serial.
                    // Without a selected device, the text is still reported valid but nothing is
                    // stored.
                    App.Settings.SetCivAddress(mSelectDevice.Serial, civAddress.Value, manual);
                }
                fRet = true;
            }

            return fRet;
        }


        /// <summary>
        /// デフォルト設定を登録.
        /// </summary>
        void DefaultSettings() {
            // Seeds nine built-in model entries only when the loaded list is empty, then saves
            // them, so edits to the file are kept on later starts.
            if((mModelData != null) && (mModelData.Setting.Count == 0)) {
                // 設定していない場合.
                var mdl1 = new Model {
                    Name = "IC-705",
                    RadioId = 0xA4,
                    SerialReg = "^IC-705\\s+((\\d+\\sA)|\\d+)$",
                    BaudRateList = new int[] { 115200 },
                    CmdDate = new byte[] { 0x1A, 0x05, 0x01, 0x65 },
                    CmdTime = new byte[] { 0x1A, 0x05, 0x01, 0x66 },
                };
                mModelData.Setting.Add(mdl1);

                var mdl2 = new Model {
                    Name = "IC-9700",
                    RadioId = 0xA2,
                    SerialReg = "^IC-9700\\s+((\\d+\\sA)|\\d+)$",
                    BaudRateList = new int[] { 115200, 19200, 9600, 57600, 38400, 4800 },
                    CmdDate = new byte[] { 0x1A, 0x05, 0x01, 0x79 },
                    CmdTime = new byte[] { 0x1A, 0x05, 0x01, 0x80 },
                };
                mModelData.Setting.Add(mdl2);

                var mdl3 = new Model {
                    Name = "IC-7610",
                    RadioId = 0x98,
                    SerialReg = "^IC-7610\\s+((\\d+\\sA)|\\d+)$",
                    BaudRateList = new int[] { 115200, 19200, 9600, 57600, 38400, 4800 },
                    CmdDate = new byte[] { 0x1A, 0x05, 0x01, 0x58 },
                    CmdTime = new byte[] { 0x1A, 0x05, 0x01, 0x59 },
                };
                mModelData.Setting.Add(mdl3);

                var mdl4 = new Model {
                    Name = "IC-R8600",
                    RadioId = 0x96,
                    SerialReg = "^IC-R8600\\s+((\\d+\\s[AC])|\\d+)$",
                    BaudRateList = new int[] { 115200, 19200, 9600, 57600, 38400, 4800 },
                    CmdDate = new byte[] { 0x1A, 0x05, 0x01, 0x31 },
                    CmdTime = new byte[] { 0x1A, 0x05, 0x01, 0x32 },
                };
                mModelData.Setting.Add(mdl4);

                var mdl5 = new Model {
                    Name = "IC-7300",
                    RadioId = 0x94,
                    SerialReg = "^IC-7300\\s+((\\d+\\sA)|\\d+)$",
                    BaudRateList = new int[] { 115200, 19200, 9600, 57600, 38400, 4800 },
                    CmdDate = new byte[] { 0x1A, 0x05, 0x00, 0x94 },
                    CmdTime = new byte[] { 0x1A, 0x05, 0x00, 0x95 },
                };
                mModelData.Setting.Add(mdl5);

                var mdl6 = new Model {
                    Name = "IC-7850",
                    RadioId = 0x8E,
                    SerialReg = "^IC-7850\\s+((\\d+\\sA)|\\d+)$",
                    BaudRateList = new int[] { 115200, 19200, 9600, 57600, 38400, 4800 },
                    CmdDate = new byte[] { 0x1A, 0x05, 0x00, 0x95 },
                    CmdTime = new byte[] { 0x1A, 0x05, 0x00, 0x96 },
                };
                mModelData.Setting.Add(mdl6);

                // Shares RadioId and both command byte sequences with the previous entry and
                // differs only in Name and SerialReg.
                var mdl7 = new Model {
                    Name = "IC-7851",
                    RadioId = 0x8E,
                    SerialReg = "^IC-7851\\s+((\\d+\\sA)|\\d+)$",
                    BaudRateList = new int[] { 115200, 19200, 9600, 57600, 38400, 4800 },
                    CmdDate = new byte[] { 0x1A, 0x05, 0x00, 0x95 },
                    CmdTime = new byte[] { 0x1A, 0x05, 0x00, 0x96 },
                };
                mModelData.Setting.Add(mdl7);

                var mdl8 = new Model {
                    Name = "IC-7100",
                    RadioId = 0x88,
                    SerialReg = "^IC-7100\\s+((\\d+\\sA)|\\d+)$",
                    BaudRateList = new int[] { 19200, 9600, 4800, 1200, 300 },
                    CmdDate = new byte[] { 0x1A, 0x05, 0x01, 0x20 },
                    CmdTime = new byte[] { 0x1A, 0x05, 0x01, 0x21 },
                };
                mModelData.Setting.Add(mdl8);

                var mdl9 = new Model {
                    Name = "IC-7600",
                    RadioId = 0x7A,
                    SerialReg = "^IC-7600\\s+((\\d+\\sA)|\\d+)$",
                    BaudRateList = new int[] { 19200, 9600, 4800, 1200, 300 },
                    CmdDate = new byte[] { 0x1A, 0x05, 0x00, 0x53 },
                    CmdTime = new byte[] { 0x1A, 0x05, 0x00, 0x54 },
                };
                mModelData.Setting.Add(mdl9);

                // Writes the seeded list back so the next start finds a non-empty model list.
                mModelData.Save();
            }
        }
    }
}
