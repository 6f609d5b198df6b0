/*
 * Creates a folder only when it does not exist yet, so it can be called whenever the folder is
 * needed without a separate check.
 */
using System.IO;

namespace TimeAdjustTool
{
    /// <summary>
    /// フォルダ操作
    /// </summary>
    public static class DirectoryUtils
    {
        /// <summary>
        /// フォルダがなければ作成する
        /// </summary>
        /// <param name="path">フォルダのパス</param>
        public static void SafeCreateDirectory(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }
    }
}
