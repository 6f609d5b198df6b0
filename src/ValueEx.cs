/*
 * Holds one value of type T and raises PropertyChanged naming Value on every set, even when the
 * new value equals the old one, so anything bound to Value is told to refresh.
 */
using System.ComponentModel;

namespace TimeAdjustTool
{
    /// <summary>
    /// 変更を通知する値。バインディングは Value を参照する
    /// </summary>
    /// <typeparam name="T">値の型</typeparam>
    public class ValueEx<T> : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private T mValue;

        /// <summary>
        /// 値。設定すると PropertyChanged を発生する
        /// </summary>
        public T Value
        {
            get
            {
                return mValue;
            }
            set
            {
                mValue = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
            }
        }
    }
}
