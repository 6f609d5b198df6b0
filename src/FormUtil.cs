/*
 * Shows a Windows Forms message box with the given text, caption, buttons and icon, and returns
 * the button the user pressed.
 */
using System.Windows.Forms;

namespace TimeAdjustTool
{
    /// <summary>
    /// Windows Forms の共通処理
    /// </summary>
    public static class FormUtil
    {
        /// <summary>
        /// メッセージボックスを表示する
        /// </summary>
        public static DialogResult ShowMessageBox(string text, string title, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return System.Windows.Forms.MessageBox.Show(text, title, buttons, icon);
        }
    }
}
