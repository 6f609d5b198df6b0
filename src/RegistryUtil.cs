/*
 * Reads the Language value an installer stored under the Windows Uninstall key for a product GUID
 * and converts it to an int, returning -1 when the key or value is missing or when reading or
 * converting throws.
 */
using System;
using Microsoft.Win32;

namespace TimeAdjustTool
{
    /// <summary>
    /// レジストリの参照
    /// </summary>
    public static class RegistryUtil
    {
        /// <summary>
        /// インストーラーが登録した言語ID(1041 など)を取得する
        /// </summary>
        /// <param name="guid">インストーラーの製品GUID</param>
        /// <returns>言語ID。取得できない場合は -1</returns>
        public static int GetInstallLanguage(string guid)
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + guid))
                {
                    var value = key?.GetValue("Language");
                    if (value != null)
                    {
                        return Convert.ToInt32(value);
                    }
                }
            }
            catch (Exception)
            {
            }
            return -1;
        }
    }
}
