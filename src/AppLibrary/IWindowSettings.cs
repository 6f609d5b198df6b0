namespace AppLibrary
{
    /// <summary>
    /// ウインドウの位置を保存・復元する設定値
    /// </summary>
    public interface IWindowSettings
    {
        /// <summary>
        /// ウインドウの位置
        /// </summary>
        WINDOWPLACEMENT? Placement { get; set; }

        /// <summary>
        /// 設定値を復元する
        /// </summary>
        void Reload();

        /// <summary>
        /// 設定値を保存する
        /// </summary>
        void Save();
    }
}
