/*
 * Holds the application settings as XML and rewrites the whole file whenever Language,
 * WindowSettings or a radio's CI-V address changes. Load creates the file from initial when it is
 * missing or cannot be read, then deserializes it. Filename is set only after deserialization, so
 * the setters that XmlSerializer calls while reading do not save. Per-radio addresses live in
 * Radios keyed by serial, with mLock guarding lookups, updates and saves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace TimeAdjustTool
{
    /// <summary>
    /// アプリケーションの設定値。値が変わるたびにファイルへ保存する
    /// </summary>
    [XmlRoot("settings")]
    public class MySettings
    {
        /// <summary>
        /// 排他用(SetCivAddress は作業スレッドからも呼ばれる)
        /// </summary>
        private readonly object mLock = new object();

        private string mLanguage;
        private string mWindowSettings;

        /// <summary>
        /// 表示言語
        /// </summary>
        [XmlElement("language")]
        public string Language
        {
            get
            {
                return mLanguage;
            }
            set
            {
                mLanguage = value;
                // Every assignment writes the file, but only once Filename is set.
                Save();
            }
        }

        /// <summary>
        /// ウインドウの位置(シリアライズした WINDOWPLACEMENT)
        /// </summary>
        [XmlElement("window")]
        public string WindowSettings
        {
            get
            {
                return mWindowSettings;
            }
            set
            {
                mWindowSettings = value;
                Save();
            }
        }

        /// <summary>
        /// 無線機ごとの設定
        /// </summary>
        [XmlElement("radio")]
        public List<RadioSetting> Radios { get; set; } = new List<RadioSetting>();

        /// <summary>
        /// ファイル名
        /// </summary>
        [XmlIgnore]
        public string Filename { get; private set; }

        /// <summary>
        /// 既存のパスからファイルを読み込む
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="initial"></param>
        /// <returns></returns>
        public static MySettings Load(string filePath, MySettings initial)
        {
            if (!File.Exists(filePath))
            {
                // A missing file is first written from initial, so the read below always finds a
                // file.
                Save(filePath, initial);
            }

            MySettings setting = null;
            try
            {
                setting = Read(filePath);
            }
            catch (Exception)
            {
                // A file that fails to deserialize is overwritten with initial, which discards its
                // contents; if this second read also fails, the exception reaches the caller.
                Save(filePath, initial);
                setting = Read(filePath);
            }
            return setting;
        }

        /// <summary>
        /// 保存されている CI-V アドレスを取得する
        /// </summary>
        /// <param name="serial">無線機のシリアル</param>
        /// <returns>CI-V アドレス。保存されていなければ 0</returns>
        public byte GetCivAddress(string serial)
        {
            // Returns 0 both for an unknown serial and for a stored address of 0.
            return Find(serial)?.CivAddress ?? 0;
        }

        /// <summary>
        /// 手動設定かどうかを取得する
        /// </summary>
        /// <param name="serial">無線機のシリアル</param>
        /// <returns>手動なら true。保存されていなければ false</returns>
        public bool IsManual(string serial)
        {
            return Find(serial)?.Manual ?? false;
        }

        /// <summary>
        /// CI-V アドレスと手動設定を保存する
        /// </summary>
        /// <param name="serial">無線機のシリアル</param>
        /// <param name="address">CI-V アドレス</param>
        /// <param name="manual">手動なら true</param>
        public void SetCivAddress(string serial, byte address, bool manual)
        {
            // The lock covers find-or-add and the save together, so concurrent calls cannot add
            // two entries for one serial; the nested lock taken in Find is allowed because Monitor
            // locks are reentrant.
            lock (mLock)
            {
                var radio = Find(serial);
                if (radio == null)
                {
                    radio = new RadioSetting { Serial = serial };
                    Radios.Add(radio);
                }
                radio.CivAddress = address;
                radio.Manual = manual;
                Save();
            }
        }

        private RadioSetting Find(string serial)
        {
            lock (mLock)
            {
                // Only the first entry with a matching serial is used.
                return Radios.FirstOrDefault(o => o.Serial == serial);
            }
        }

        /// <summary>
        /// 現在のファイル名に保存(読み込み中は保存しない)
        /// </summary>
        private void Save()
        {
            // Filename is null while XmlSerializer fills the object and for instances not created
            // by Read, such as the initial value passed to Load.
            if (Filename != null)
            {
                lock (mLock)
                {
                    Save(Filename, this);
                }
            }
        }

        private static void Save(string filename, MySettings setting)
        {
            // The file is overwritten, not appended to, and encoded as UTF-8 without a byte-order
            // mark.
            using (var sw = new StreamWriter(filename, false, new UTF8Encoding(false)))
            {
                XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
                // An empty prefix mapped to the empty namespace keeps the serializer from adding
                // the default xsi and xsd declarations to the root element.
                ns.Add(String.Empty, String.Empty);

                var xs = new XmlSerializer(typeof(MySettings));
                xs.Serialize(sw, setting, ns);
            }
        }

        private static MySettings Read(string filename)
        {
            using (var sr = new StreamReader(filename, new UTF8Encoding(false)))
            {
                var xs = new XmlSerializer(typeof(MySettings));
                var setting = (MySettings)xs.Deserialize(sr);
                // Filename is set only here, after Deserialize, so saving on each change starts
                // only now.
                setting.Filename = filename;
                return setting;
            }
        }
    }

    /// <summary>
    /// 無線機ごとの設定値
    /// </summary>
    public class RadioSetting
    {
        /// <summary>
        /// シリアル
        /// </summary>
        [XmlAttribute("serial")]
        public string Serial { get; set; }

        /// <summary>
        /// CI-V アドレス
        /// </summary>
        [XmlAttribute("address")]
        public byte CivAddress { get; set; }

        /// <summary>
        /// 手動設定
        /// </summary>
        [XmlAttribute("manual")]
        public bool Manual { get; set; }
    }
}
