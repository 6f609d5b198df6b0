namespace TimeAdjustTool
{
    /// <summary>
    /// 経過表示画面(ProgressWindow)のViewモデル
    /// </summary>
    class ViewModel
    {
        /// <summary>
        /// 進捗(0～100)
        /// </summary>
        public ValueEx<double> Progress { get; private set; } = new ValueEx<double>();

        /// <summary>
        /// 進捗が不定の表示
        /// </summary>
        public ValueEx<bool> Indeterminate { get; private set; } = new ValueEx<bool>();
    }
}
