/*
 * Starts the WPF application: it finds and loads the settings file under the user's roaming
 * application-data folder, chooses the UI language, loads that language's resource dictionary and
 * builds a table of installed fonts. The language comes from the saved setting first, then from
 * the installer's recorded language, then from the installed UI culture. It is applied through
 * SetLanguage, which replaces merged dictionary 0 and writes the choice into Settings. Static
 * properties hold the shared state other windows read. GetCurrentResourceDictionaryString reads
 * localized text from that replaced dictionary, while GetAppResourceString searches all
 * application resources.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

namespace TimeAdjustTool
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// None means the language is not decided yet; the constructor always resolves it to
        /// Japanese or English before calling SetLanguage.
        /// </summary>
        public enum AppLanguage
        {
            Japanese = 0,
            English,
            None,
        }

        /// <summary>
        /// Starting as None makes the constructor's first SetLanguage call differ from the current
        /// value, so a language dictionary is always loaded at startup.
        /// </summary>
        public static AppLanguage Language { get; private set; } = AppLanguage.None;
        public static bool AppClosing = false;
        public static string[] CommandLineArgs { get; private set; }
        public static string MySettingsFilePath { get; private set; }
        public static MySettings Settings { get; private set; }
        /// <summary>
        /// FontDictionary maps a display name to its font family; FontNameList holds the same
        /// names, each once, in the order of Fonts.SystemFontFamilies.
        /// </summary>
        public static Dictionary<string, FontFamily> FontDictionary { get; private set; } = new Dictionary<string, FontFamily>();
        public static List<string> FontNameList { get; private set; } = new List<string>();

        public App()
        {
            AppClosing = false;
            // InitializeComponent must come first because it loads the application resources that
            // GetAppResourceString reads for the folder and file names below.
            InitializeComponent();

            var roamingFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // The path is built as roaming AppData, then the Dalbeza, ConfigFolder and ConfigFile
            // string resources, joined with backslashes.
            String dataFolder = roamingFolder + "\\" + App.GetAppResourceString("Dalbeza") + "\\" + App.GetAppResourceString("ConfigFolder");
            MySettingsFilePath = dataFolder + "\\" + App.GetAppResourceString("ConfigFile");
            DirectoryUtils.SafeCreateDirectory(dataFolder);
            // Settings must exist before SetLanguage runs, because SetLanguage writes the chosen
            // language into it.
            Settings = MySettings.Load(MySettingsFilePath, new MySettings());

            // Configで指定されている可能性がある
            AppLanguage lang = AppLanguage.None;
            try
            {
                if (String.IsNullOrWhiteSpace(Settings.Language) == false)
                {
                    // The parse ignores case, so "english" selects English; an unknown name throws
                    // and is ignored, and a stored "None" also leaves the choice open.
                    lang = (AppLanguage)Enum.Parse(typeof(AppLanguage), Settings.Language, true);
                }
            }
            catch (Exception)
            {

            }

            // 言語指定がない場合には、インストーラーの言語で判断する
            if (lang == AppLanguage.None)
            {
                // The installer step is skipped when the INSTALLER_GUID app setting is absent or
                // when RegistryUtil returns -1.
                string guidKey = ConfigurationManager.AppSettings["INSTALLER_GUID"];
                if (guidKey != null)
                {
                    var regLang = RegistryUtil.GetInstallLanguage(guidKey);
                    if (regLang != -1)
                    {
                        // Either of these two recorded values selects Japanese; any other recorded
                        // value selects English.
                        if ((regLang == 1041) || (regLang == 17))
                        {
                            lang = AppLanguage.Japanese;
                        }
                        else
                        {
                            lang = AppLanguage.English;
                        }
                    }
                }
            }

            // インストーラー言語の取得に失敗した場合にはシステムの言語を参照する
            if (lang == AppLanguage.None)
            {
                // CultureInfo equality requires the installed UI culture to be exactly ja-JP; any
                // other culture, including other Japanese cultures, falls to English.
                CultureInfo jp = new CultureInfo("ja-JP", false);
                var uiLang = CultureInfo.InstalledUICulture;
                Console.WriteLine("* Name: {0}", uiLang.Name);
                if (uiLang.Equals(jp))
                {
                    lang = AppLanguage.Japanese;
                }
                else
                {
                    lang = AppLanguage.English;
                }
            }

            // 言語指定があるかもしれないのでここで言語を適用する
            SetLanguage(lang);

            // システムフォント名取得用。
            // システムで定義されている言語で取得しないと破綻する可能性がある
            var systemLang = XmlLanguage.GetLanguage(System.Threading.Thread.CurrentThread.CurrentCulture.Name);
            foreach (var fnt in Fonts.SystemFontFamilies)
            {
                // The key is the family name in the current culture's language, or the font source
                // if there is none. Of two fonts with the same key, the first one is kept.
                string k = fnt.FamilyNames.FirstOrDefault(o => o.Key == systemLang).Value ?? fnt.Source;
                if (App.FontDictionary.ContainsKey(k))
                {
                    continue;
                }
                App.FontDictionary.Add(k, fnt);
                App.FontNameList.Add(k);
            }
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // When no arguments are given, CommandLineArgs stays null rather than becoming an
            // empty array.
            if (e.Args.Length > 0)
            {
                CommandLineArgs = e.Args;
            }
        }

        /// <summary>
        /// 言語を設定
        /// </summary>
        /// <param name="lang"></param>
        public static void SetLanguage(AppLanguage lang)
        {
            // 切り替える
            if (App.Language != lang)
            {
                // Only an actual change does anything. Settings.Language receives the enum name so
                // the choice can be stored with the settings. Merged dictionary 0 must already
                // exist and is replaced; for example, English loads /Resources/English.xaml.
                Language = lang;
                Settings.Language = Language.ToString();
                var dicSet = new ResourceDictionary { Source = new Uri("/Resources/" + lang.ToString() + ".xaml", UriKind.Relative) };
                Application.Current.Resources.MergedDictionaries[0] = dicSet;
            }
        }

        /// <summary>
        /// 多言語対応文字列を取得
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string GetCurrentResourceDictionaryString(string key)
        {
            string ret = null;
            try
            {
                // Only merged dictionary 0, the language dictionary, is searched; a missing key, a
                // non-string value or any exception returns null.
                ret = Application.Current.Resources.MergedDictionaries[0][key] as string;
            }
            catch(Exception)
            {
            }
            return ret;
        }

        /// <summary>
        /// アプリケーション用文字列を取得
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string GetAppResourceString(string key)
        {
            string ret = null;
            try
            {
                // Application.Current.Resources is searched including its merged dictionaries; a
                // missing key or a non-string value returns null.
                ret = Application.Current.Resources[key] as string;
            }
            catch (Exception)
            {
            }
            return ret;
        }
    }

}
