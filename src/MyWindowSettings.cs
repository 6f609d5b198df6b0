/*
 * Keeps the window placement as an XML string in App.Settings.WindowSettings. Reload turns that
 * string back into Placement, and Save writes Placement into it. Both use XmlSerializer on
 * WINDOWPLACEMENT with UTF-8 text.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using AppLibrary;

namespace TimeAdjustTool
{
    /// <summary>
    /// ウインドウの設定値クラス
    /// </summary>
    public class MyWindowSettings : IWindowSettings
    {

        /// <summary>
        /// Gets or sets win32 window placement
        /// </summary>
        public WINDOWPLACEMENT? Placement { get; set; }

        /// <summary>
        /// MySettingsクラスから設定値を復元します
        /// </summary>
        public void Reload()
        {
            string s = App.Settings.WindowSettings;

            // An empty or blank string leaves Placement as it was; deserialization errors are not
            // caught here and reach the caller.
            if (!string.IsNullOrWhiteSpace(s))
            {
                using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(s)))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(WINDOWPLACEMENT));
                    Placement = (WINDOWPLACEMENT)serializer.Deserialize(ms);
                }
            }
        }

        /// <summary>
        /// MySettingsクラスへ設定値を保存します
        /// </summary>
        public void Save()
        {
            // Any serialization error is swallowed, and the previous WindowSettings string stays
            // unchanged.
            try
            {
                using (MemoryStream ms = new MemoryStream())
                using (XmlTextWriter writer = new XmlTextWriter(ms, Encoding.UTF8))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(WINDOWPLACEMENT));
                    serializer.Serialize(writer, Placement);
                    App.Settings.WindowSettings = Encoding.UTF8.GetString(ms.ToArray());
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
