using System.Windows.Input;

namespace TimeAdjustTool
{
    /// <summary>
    /// カスタムコマンド定義
    /// </summary>
    public static class MyCommands
    {
        /// <summary>
        /// 言語選択
        /// </summary>
        public static RoutedCommand LanguageCommand = new RoutedCommand();
    }

}
