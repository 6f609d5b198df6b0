/*
 * Shows OK-only message boxes whose text comes from the current language's resource dictionary.
 * Each public method fixes one icon and passes the resource key to Show. Show looks up the message
 * text by id and takes the caption from the "AppName" resource, then hands both to FormUtil.
 */
using System.Windows.Forms;

namespace TimeAdjustTool
{
    /// <summary>
    /// 現在の言語の文字列(リソースキー)でメッセージボックスを表示する
    /// </summary>
    public static class MyMessageBox
    {
        /// <summary>
        /// アイコンなし
        /// </summary>
        public static DialogResult MessageBox(string id)
        {
            return Show(id, MessageBoxIcon.None);
        }

        /// <summary>
        /// エラー
        /// </summary>
        public static DialogResult ErrorMessageBox(string id)
        {
            return Show(id, MessageBoxIcon.Error);
        }

        /// <summary>
        /// 警告
        /// </summary>
        public static DialogResult WarningMessageBox(string id)
        {
            return Show(id, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// 情報
        /// </summary>
        public static DialogResult InformationMessageBox(string id)
        {
            return Show(id, MessageBoxIcon.Information);
        }

        private static DialogResult Show(string id, MessageBoxIcon icon)
        {
            // Both strings are looked up at the moment of display, so the text follows the current
            // language.
            return FormUtil.ShowMessageBox(
                App.GetCurrentResourceDictionaryString(id),
                App.GetCurrentResourceDictionaryString("AppName"),
                MessageBoxButtons.OK,
                icon);
        }
    }
}
