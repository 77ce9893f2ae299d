/*
 * Holds the flatness results view model, which binds a results screen to one measurement's input
 * conditions (FlInfo) and its computed results (ResultsModel). The constructor wires three
 * commands to private handlers and sets table B's label from the measurement method. Two handlers
 * copy either the computed minimum-zone tables or the raw X/Y/D inputs to the clipboard through
 * ClipboardCopier. The third flips the screen between results and input data: it rewrites the
 * toggle text and the three table labels, swaps the visibility pair, and raises PropertyChanged so
 * the bound view refreshes.
 */
namespace Talrovel.Measure.Flatness.ViewModels
{
    using System;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Input;
    using Talrovel.Common.Helpers;
    using Talrovel.Common.Services;
    using Talrovel.Common.ViewModels;
    using Talrovel.Measure.Flatness.Models;

    /// <summary>
    /// Talrovel.Measure.Flatness.Viewmodels.Resultsの振る舞いを表します。
    /// </summary>
    public class Results : INotifyPropertyChanged
    {
        /// <summary>
        /// Raised by OnPropertyChanged from every setter and from SwitchDataToggle; the bound view
        /// listens here.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        private readonly FlInfo _flInfo;

        private readonly ResultsModel _results;

        /// <summary>
        /// True while computed results are shown, which is the starting state; SwitchDataToggle is
        /// the only code that flips it.
        /// </summary>
        private bool _resultsDisplayed = true;

        /// <summary>
        /// Starts as the label for showing input data, because results are shown first and the
        /// switch offers the other view.
        /// </summary>
        private string _switchDataText = App.GetResource("LR_Sys_DisplayInputData");

        private string _tableLabelA = App.GetResource("LR_Meas_MeasVerAndHor");

        private string _tableLabelB = string.Empty;

        private string _tableLabelC = string.Empty;

        /// <summary>
        /// Left at its default, which is Visibility.Visible, so result data starts visible and
        /// MeasuredDataVisibility starts Hidden, in step with _resultsDisplayed.
        /// </summary>
        private Visibility _resultDataVisibility;

        /// <summary>
        /// Results内で算出された計算結果についてクリップボードへコピーするコマンドを取得します。
        /// </summary>
        public ICommand ResultsCopy { get; }

        /// <summary>
        /// Results内で算出された前処理済みの観測結果値についてクリップボードへコピーするコマンドを取得します。
        /// </summary>
        public ICommand OriginalsCopy { get; }

        /// <summary>
        /// Results上で計算結果と入力データとを表示を切り替えるToggle Switcherコマンドを取得します。
        /// </summary>
        public ICommand SwitchData { get; }

        /// <summary>
        /// 整数部の桁数を設定、または、取得します。
        /// </summary>
        public int IntegerDigitCount { get; set; }

        /// <summary>
        /// Results上でData Switcherに表示するテキストを設定、または、取得します。
        /// </summary>
        public string SwitchDataText
        {
            get => _switchDataText;
            set
            {
                // The equality check means assigning the same text raises no PropertyChanged; the
                // other setters follow the same pattern.
                if (_switchDataText != value)
                {
                    _switchDataText = value;
                    this.OnPropertyChanged(nameof(SwitchDataText));
                }
            }
        }

        /// <summary>
        /// Resultsでが含む表AのLabelを設定、または、取得します。
        /// </summary>
        public string TableLabelA
        {
            get => _tableLabelA;
            set
            {
                if (_tableLabelA != value)
                {
                    _tableLabelA = value;
                    OnPropertyChanged(nameof(TableLabelA));
                }
            }
        }

        /// <summary>
        /// Resultsで表示する表BのLabelを設定、または、取得します。
        /// </summary>
        public string TableLabelB
        {
            get => _tableLabelB;
            set
            {
                if (_tableLabelB != value)
                {
                    _tableLabelB = value;
                    OnPropertyChanged(nameof(TableLabelB));
                }
            }
        }

        /// <summary>
        /// Resultsで表示する表CのLabelを設定、または、取得します。
        /// </summary>
        public string TableLabelC
        {
            get => _tableLabelC;
            set
            {
                if (_tableLabelC != value)
                {
                    _tableLabelC = value;
                    OnPropertyChanged(nameof(TableLabelC));
                }
            }
        }

        /// <summary>
        /// Resultsで表示する観測結果の"可視性"を設定、または、取得します。
        /// </summary>
        public Visibility ResultDataVisibility
        {
            get => _resultDataVisibility;
            set
            {
                if (_resultDataVisibility != value)
                {
                    _resultDataVisibility = value;
                    this.OnPropertyChanged(nameof(ResultDataVisibility));
                }
            }
        }

        /// <summary>
        /// Resultsで表示する前処理済みデータの"可視性"を取得します。
        /// </summary>
        public Visibility MeasuredDataVisibility
        {
            // Has no field of its own and is always the opposite of ResultDataVisibility, so any
            // code that changes that value must also raise a change for this name.
            get
            {
                if (_resultDataVisibility == Visibility.Visible)
                {
                    return Visibility.Hidden;
                }

                return Visibility.Visible;
            }
        }

        /// <summary>
        /// Talrovel.Measure.Flatness.Viewmodels.Resultsの新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="flInfo">計算条件をあらわすオブジェクト</param>
        /// <param name="results">計算結果を保持するオブジェクト</param>
        public Results(FlInfo flInfo, ResultsModel results)
        {
            // The commands ignore their parameter and run their handler on every execution.
            ResultsCopy = new RelayCommand(_ =>
            {
                ResultValuesToClipboard();
            });
            OriginalsCopy = new RelayCommand(_ =>
            {
                OriginalValuesToClipboard();
            });
            SwitchData = new RelayCommand(_ =>
            {
                SwitchDataToggle();
            });

            // Both arguments are required; a null throws before any label depends on them.
            _flInfo = flInfo ?? throw new ArgumentNullException(nameof(flInfo));
            _results = results ?? throw new ArgumentNullException(nameof(results));

            // Only the diagonal methods fill table B in the results view; Lattice and
            // ThreePointing leave it blank.
            if (_flInfo.MeasureMethod == MeasureMethod.Lattice || _flInfo.MeasureMethod == MeasureMethod.ThreePointing)
            {
                _tableLabelB = string.Empty;
            }
            else
            {
                _tableLabelB = App.GetResource("LR_Meas_MeasDiagonal");
            }
        }

        // 計算結果をクリップボードにコピー
        private void ResultValuesToClipboard()
        {
            // Both minimum-zone tables, DataXY and DataD, are always passed, whatever the
            // measurement method.
            double[][,] data = [
                _results.MinimumZone.DataXY,
                _results.MinimumZone.DataD
                ];

            // Fewer decimals are used as the integer part grows: a count of 3 or less gives 2,
            // exactly 4 gives 1, and 5 or more gives 0.
            int digit;
            if (IntegerDigitCount <= 3)
            {
                digit = 2;
            }
            else if (IntegerDigitCount == 4)
            {
                digit = 1;
            }
            else
            {
                digit = 0;
            }

            ClipboardCopier copier = new(data);
            // The flag is true only for Diagonal and LatticeAndDiagonal, the methods that carry a
            // diagonal table.
            copier.SetResultsData_Fl(digit, _flInfo.MeasureMethod == MeasureMethod.Diagonal
                                                || _flInfo.MeasureMethod == MeasureMethod.LatticeAndDiagonal);
        }

        // 元データをクリップボードにコピー
        private void OriginalValuesToClipboard()
        {
            ClipboardCopier copier;

            // Each jagged input array is converted to a 2D array before copying; the diagonal
            // methods add ValueD as a third table.
            switch (_flInfo.MeasureMethod)
            {
                case MeasureMethod.Lattice:
                case MeasureMethod.ThreePointing:
                    copier = new(new[] { ArrayHelper.ConvertJaggedTo2DWithNaN(_flInfo.ValueX), ArrayHelper.ConvertJaggedTo2DWithNaN(_flInfo.ValueY), });
                    break;
                case MeasureMethod.Diagonal:
                case MeasureMethod.LatticeAndDiagonal:
                    copier = new(new[] { ArrayHelper.ConvertJaggedTo2DWithNaN(_flInfo.ValueX), ArrayHelper.ConvertJaggedTo2DWithNaN(_flInfo.ValueY), ArrayHelper.ConvertJaggedTo2DWithNaN(_flInfo.ValueD), });
                    break;
                // Any other method copies an empty table list.
                default:
                    copier = new(Array.Empty<double[,]>());
                    break;
            }

            copier.SetOriginalsData_Fl(_flInfo.MeasureMethod == MeasureMethod.Diagonal
                                            || _flInfo.MeasureMethod == MeasureMethod.LatticeAndDiagonal);
        }

        // 計算結果データと入力データの表示切替と表示変更
        private void SwitchDataToggle()
        {
            // For example, on the first toggle of a Diagonal measurement the flag becomes false,
            // the switch offers the result data, labels A, B and C become horizontal, vertical and
            // diagonal, and the result tables are hidden.
            _resultsDisplayed = !_resultsDisplayed;
            SwitchDataText = _resultsDisplayed ? App.GetResource("LR_Sys_DisplayInputData") : App.GetResource("LR_Sys_DisplayResultData");
            TableLabelA = _resultsDisplayed ? App.GetResource("LR_Meas_MeasVerAndHor") : App.GetResource("LR_Meas_MeasHorizontal");

            // For Lattice and ThreePointing table C is never written, so it stays empty in both
            // views.
            if (_flInfo.MeasureMethod == MeasureMethod.Lattice || _flInfo.MeasureMethod == MeasureMethod.ThreePointing)
            {
                TableLabelB = _resultsDisplayed ? string.Empty : App.GetResource("LR_Meas_MeasVertical");
            }
            else
            {
                TableLabelB = _resultsDisplayed ? App.GetResource("LR_Meas_MeasDiagonal") : App.GetResource("LR_Meas_MeasVertical");
                TableLabelC = _resultsDisplayed ? string.Empty : App.GetResource("LR_Meas_MeasDiagonal");
            }

            // Flips on the current field value, so it stays in step with _resultsDisplayed only
            // while both start matched and change together here.
            ResultDataVisibility = _resultDataVisibility == Visibility.Visible ? Visibility.Hidden : Visibility.Visible;
            // MeasuredDataVisibility is computed, so without this call the input tables would not
            // show or hide when the view switches.
            OnPropertyChanged("MeasuredDataVisibility");
        }

        protected void OnPropertyChanged(string propertyName)
        {
            // The null-conditional call skips raising when nothing is subscribed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
