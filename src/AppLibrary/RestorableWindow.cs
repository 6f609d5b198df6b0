/*
 * Restores a WPF window to the Win32 placement saved when it last closed, and saves the placement
 * again when it closes. OnSourceInitialized reloads WindowSettings and applies the stored
 * WINDOWPLACEMENT through SetWindowPlacement once the window handle exists. OnClosing reads the
 * current placement with GetWindowPlacement and saves it. Both steps are skipped when
 * WindowSettings is null, so the property must be assigned before the handle is created for a
 * restore to happen.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace AppLibrary
{
    /// <summary>
    /// 閉じたときの位置で開き直すウインドウ
    /// </summary>
    public class RestorableWindow : Window
    {
        private const int SW_SHOWNORMAL = 1;
        private const int SW_SHOWMINIMIZED = 2;

        [DllImport("user32.dll")]
        private static extern bool SetWindowPlacement(IntPtr hWnd, [In] ref WINDOWPLACEMENT lpwndpl);
        [DllImport("user32.dll")]
        private static extern bool GetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT lpwndpl);

        /// <summary>
        /// 位置の設定値。null なら復元も保存もしない
        /// </summary>
        public IWindowSettings WindowSettings { get; set; }

        /// <summary>
        /// ウインドウハンドルができたら位置を復元する
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            if (WindowSettings == null)
            {
                return;
            }

            WindowSettings.Reload();
            if (WindowSettings.Placement.HasValue)
            {
                var placement = WindowSettings.Placement.Value;
                // SetWindowPlacement requires length to equal the structure size, so the stored
                // value is not trusted for it, and flags is cleared so no stored option bits are
                // applied.
                placement.length = Marshal.SizeOf(typeof(WINDOWPLACEMENT));
                placement.flags = 0;
                // 最小化は通常表示で戻す
                placement.showCmd = (placement.showCmd == SW_SHOWMINIMIZED) ? SW_SHOWNORMAL : placement.showCmd;
                SetWindowPlacement(new WindowInteropHelper(this).Handle, ref placement);
            }
        }

        /// <summary>
        /// 閉じるときに位置を保存する
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            // base.OnClosing raises the Closing handlers, and any of them may cancel; a cancelled
            // close keeps the window open, so nothing is saved.
            if ((WindowSettings == null) || e.Cancel)
            {
                return;
            }

            // GetWindowPlacement requires length to be set before the call.
            var placement = new WINDOWPLACEMENT { length = Marshal.SizeOf(typeof(WINDOWPLACEMENT)) };
            GetWindowPlacement(new WindowInteropHelper(this).Handle, ref placement);
            WindowSettings.Placement = placement;
            WindowSettings.Save();
        }
    }
}
