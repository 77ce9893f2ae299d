/*
 * Holds the state of the data-loading control: an extension, the selected file path and whether
 * the load button is enabled. Each setter raises PropertyChanged with its own property name only
 * when the value actually changes, so bound controls refresh without redundant notifications.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Talrovel.Resources.UserControls.ViewModels
{
    /// <summary>
    ///  測定データ読み込みコントロールのビューモデルクラス。
    /// </summary>
    public class LoadMeasureDataViewModel : INotifyPropertyChanged
    {
        //--------------------------------------------------------------------------------
        // インスタンス変数/インスタンスプロパティ
        //--------------------------------------------------------------------------------
        private string? _ext = string.Empty;
        public string? Ext
        {
            get => _ext;
            set
            {
                // String equality is by value and null differs from empty, so changing Ext from
                // its empty starting value to null does raise a change.
                if( _ext == value ) return;
                _ext = value;
                OnPropertyChanged();
            }
        }

        private string? _filePath = string.Empty;
        public string? FilePath
        {
            get => _filePath;
            set
            {
                // Assigning the same path again, such as re-dropping the same file, raises no
                // notification.
                if( _filePath == value ) return;
                _filePath = value;
                // CallerMemberName supplies "FilePath" here, so renaming the property keeps the
                // notification correct without editing a string.
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Starts true, unlike the string properties, which start empty.
        /// </summary>
        private bool _loadButtonEnabled = true;
        public bool LoadButtonEnabled
        {
            get => _loadButtonEnabled;
            set
            {
                if( _loadButtonEnabled == value ) return;
                _loadButtonEnabled = value;
                OnPropertyChanged();
            }
        }

        //--------------------------------------------------------------------------------
        // クラスメソッド
        //--------------------------------------------------------------------------------

        //--------------------------------------------------------------------------------
        // インスタンスメソッド
        //--------------------------------------------------------------------------------
        protected void OnPropertyChanged([CallerMemberName] string? name = null) =>
            this.PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( name ) );

        //--------------------------------------------------------------------------------
        // 実装(INotifyPropertyChanged)
        //--------------------------------------------------------------------------------
        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
