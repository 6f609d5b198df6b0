/*
 * Loads and saves the list of supported device models as XML, with a models root and one model
 * element per device. Load makes sure a readable file exists, writing the supplied defaults when
 * the file is missing or cannot be read. Read records the path so that the instance-level Save
 * writes back to the same file. Each Model carries a name, an id, a serial-number pattern, a
 * baud-rate priority list and the date and time command bytes whose lengths and order the progress
 * window uses.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml.Serialization;

namespace TimeAdjustTool
{
    /// <summary>
    /// 対応機種の全てのデータをシリアライズする単位
    /// </summary>
    [XmlRoot("models")]
    public class ModelData
    {
        /// <summary>
        /// 対応機種の機能リスト
        /// </summary>
        [XmlElement("model")]
        public List<Model> Setting { get; set; } = new List<Model>();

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
        public static ModelData Load(string filePath, ModelData initial)
        {
            // A missing file is first created from initial, so Read below has a file to open.
            if (!File.Exists(filePath))
            {
                Save(filePath, initial);
            }

            ModelData setting = null;
            try
            {
                // Reading with initial's runtime type lets a subclass of ModelData be
                // deserialized.
                setting = Read(filePath, initial.GetType());
            }
            catch(Exception)
            {
                // After any read error, such as malformed XML or a wrong root element, the file is
                // overwritten with initial and read again; a second failure is not caught and
                // reaches the caller.
                Save(filePath, initial);
                setting = Read(filePath, initial.GetType());
            }
            return setting;
        }

        /// <summary>
        /// 現在のファイル名に保存
        /// </summary>
        public void Save()
        {
            // Filename is set only by Read, so an instance that was not loaded from a file saves
            // nothing.
            if (Filename != null)
            {
                Save(Filename, this);
            }
        }

        /// <summary>
        /// ファイル名を指定して別名で保存する
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="setting"></param>
        private static void Save(string filename, ModelData setting)
        {
            // The file is overwritten rather than appended, as UTF-8 without a byte order mark.
            using (var sw = new StreamWriter(filename, false, new UTF8Encoding(false)))
            {
                XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
                // The empty prefix and namespace pair stops XmlSerializer from adding its default
                // xmlns:xsi and xmlns:xsd declarations.
                ns.Add(String.Empty, String.Empty);

                var xs = new XmlSerializer(setting.GetType());
                xs.Serialize(sw, setting, ns);
            }
        }

        /// <summary>
        /// ファイルを読み込む
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        private static ModelData Read(string filename, System.Type type)
        {
            ModelData setting = null;
            using (var sr = new StreamReader(filename, new UTF8Encoding(false)))
            {
                var xs = new XmlSerializer(type);
                // A document that deserializes to something other than a ModelData gives null, and
                // Filename is then left unset.
                setting = xs.Deserialize(sr) as ModelData;
                if (setting != null)
                {
                    setting.Filename = filename;
                }
            }
            return setting;
        }
    }


    /// <summary>
    /// 個々の機種の機能リスト
    /// </summary>
    public class Model
    {
        /// <summary>
        /// 機種名
        /// </summary>
        [XmlAttribute("name")]
        public string Name { get; set; }

        /// <summary>
        /// 機種名のID
        /// </summary>
        [XmlAttribute("id")]
        public byte RadioId { get; set; }

        /// <summary>
        /// シリアル番号のFormatの正規表現による検索
        /// </summary>
        [XmlElement("serial")]
        public string SerialReg { get; set; }

        /// <summary>
        /// ボーレートの優先順リスト
        /// </summary>
        [XmlArray("baudrate")]
        public int[] BaudRateList { get; set; }

        /// <summary>
        /// 日付を送るコマンド。通信にかかる時間(ボーレートによって変わる)の計算に使うため、
        /// 全コマンドをデータに含めて置く。
        /// </summary>
        [XmlArray("date")]
        public byte[] CmdDate { get; set; }

        /// <summary>
        /// 時刻を送るコマンド。通信にかかる時間(ボーレートによって変わる)の計算に使うため、
        /// 全コマンドをデータに含めて置く。
        /// </summary>
        [XmlArray("time")]
        public byte[] CmdTime { get; set; }
    }
}
