/*
 * Holds the four work details entered in the work-information control: name, number, measurer and
 * comment. Each value starts as an empty string, and each setter follows the same pattern,
 * ignoring an unchanged value and otherwise storing it and raising PropertyChanged with the
 * property's own name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Talrovel.Resources.UserControls.ViewModels
{
    /// <summary>
    ///  作業情報入力コントロールのビューモデルクラス。
    /// </summary>
    public class WorkInfoInputViewModel : INotifyPropertyChanged
    {
        //--------------------------------------------------------------------------------
        // インスタンス変数/インスタンスプロパティ
        //--------------------------------------------------------------------------------
        private string _workName = string.Empty;
        /// <summary>
        /// Values are stored exactly as given; this class does no trimming or validation, so an
        /// empty string is a valid value.
        /// </summary>
        public string WorkName
        {
            get => _workName;
            set
            {
                // Comparison is ordinal by value, so a change only in letter case, such as "a" to
                // "A", still counts as a change.
                if( _workName == value ) return;
                _workName = value;
                OnPropertyChanged();
            }
        }

        private string _workNumber = string.Empty;
        /// <summary>
        /// The work number is kept as text, so no numeric format or range is checked here.
        /// </summary>
        public string WorkNumber
        {
            get => _workNumber;
            set
            {
                if( _workNumber == value ) return;
                _workNumber = value;
                OnPropertyChanged();
            }
        }

        private string _measurer = string.Empty;
        public string Measurer
        {
            get => _measurer;
            set
            {
                if( _measurer == value ) return;
                _measurer = value;
                OnPropertyChanged();
            }
        }

        private string _comment = string.Empty;
        public string Comment
        {
            get => _comment;
            set
            {
                if( _comment == value ) return;
                _comment = value;
                // CallerMemberName supplies "Comment" here, so listeners can tell which of the
                // four fields changed, unlike with the control's WorkInfoTextChanged event.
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
