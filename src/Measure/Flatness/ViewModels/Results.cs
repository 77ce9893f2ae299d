/*
 * Backs a table that flips between computed results and measured inputs, and copies either set to
 * the clipboard. The SwitchData command inverts _resultsDisplayed, rewrites the label texts and
 * flips ResultDataVisibility; MeasuredDataVisibility is computed from that field, so the toggle
 * must raise its change event by hand. Both copy commands pack 2D grids into an array for
 * ClipboardCopier, together with a flag that is true for the Diagonal and LatticeAndDiagonal
 * methods. The measure method is read from UserInputModel each time, and the constructor sets the
 * first value of label B from it.
 */
using Talrovel.Common.Helpers;
using Talrovel.Common.Services;
using Talrovel.Common.ViewModels;
using Talrovel.Measure.Flatness.Models;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace Talrovel.Measure.Flatness.ViewModels
{
    public class Results : INotifyPropertyChanged
    {
        private readonly UserInputModel _userInput;
        private readonly ResultsModel _results;

        /// <summary>
        /// Starts true to match the field initialisers, which hold the results-view labels;
        /// SwitchDataToggle inverts it on every call.
        /// </summary>
        private bool _resultsDisplayed = true;

        private string _switchDataText = App.GetResource("LR_Sys_DisplayInputData");
        private string _tableLabelA = App.GetResource("LR_Meas_MeasVerAndHor");
        private string _tableLabelB = "";
        /// <summary>
        /// Stays empty in the results view; only the diagonal branch of SwitchDataToggle fills it,
        /// when inputs are shown.
        /// </summary>
        private string _tableLabelC = "";

        public event PropertyChangedEventHandler? PropertyChanged;

        public ICommand ResultsCopy { get; }
        public ICommand OriginalsCopy { get; }
        public ICommand SwitchData { get; }

        /// <summary>
        /// Read on each results copy and mapped to the digit count handed to ClipboardCopier.
        /// </summary>
        public int IntegerDigitCount { get; set; }

        public string SwitchDataText
        {
            get => _switchDataText;
            set
            {
                if (_switchDataText != value)
                {
                    _switchDataText = value;
                    OnPropertyChanged(nameof(SwitchDataText));
                }
            }
        }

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
        /// Defaults to Visibility.Visible (enum value 0), so the result grid shows first, in step
        /// with _resultsDisplayed being true.
        /// </summary>
        private Visibility _resultDataVisibility;
        public Visibility ResultDataVisibility
        {
            get => _resultDataVisibility;
            set
            {
                if (_resultDataVisibility != value)
                {
                    _resultDataVisibility = value;
                    OnPropertyChanged(nameof(ResultDataVisibility));
                }
            }
        }

        /// <summary>
        /// Has no backing field and raises no event of its own; bindings refresh only when
        /// SwitchDataToggle notifies for it.
        /// </summary>
        public Visibility MeasuredDataVisibility
        {
            get
            {
                if (_resultDataVisibility == Visibility.Visible) return Visibility.Hidden;
                return Visibility.Visible;
            }
        }

        public Results(UserInputModel userInput, ResultsModel results)
        {
            ResultsCopy = new RelayCommand(_ => ResultValuesToClipboard());
            OriginalsCopy = new RelayCommand(_ => OriginalValuesToClipboard());
            SwitchData = new RelayCommand(_ => SwitchDataToggle());

            _userInput = userInput ?? throw new ArgumentNullException(nameof(userInput));
            _results = results ?? throw new ArgumentNullException(nameof(results));

            // Lattice and ThreePointing carry no diagonal grid, so label B starts empty; every
            // other method starts with the diagonal label. The field is set directly, so no change
            // event is raised.
            if (_userInput.MeasureMethod == MeasureMethod.Lattice || _userInput.MeasureMethod == MeasureMethod.ThreePointing)
            {
                _tableLabelB = "";
            }
            else
            {
                _tableLabelB = App.GetResource("LR_Meas_MeasDiagonal");
            }
        }

        private void ResultValuesToClipboard()
        {
            int logicalIntegerDigitCount;
            // Larger counts give fewer digits: 3 or less (including 0) gives 2, exactly 4 gives 1,
            // 5 or more gives 0.
            if (IntegerDigitCount <= 3)
            {
                logicalIntegerDigitCount = 2;// 最小パーツ用
            }
            else if (IntegerDigitCount == 4)
            {
                logicalIntegerDigitCount = 1;// 中間
            }
            else
            {
                logicalIntegerDigitCount = 0;// 最大パーツ用
            }

            // Both the XY and diagonal grids are always passed; the boolean flag tells the copier
            // whether the diagonal grid belongs to this method.
            ClipboardCopier cc = new(new double[][,] { _results.MinimumZone.DataXY, _results.MinimumZone.DataD });
            cc.SetResultsData_Fl(logicalIntegerDigitCount, (_userInput.MeasureMethod == MeasureMethod.Diagonal
                || _userInput.MeasureMethod == MeasureMethod.LatticeAndDiagonal));
        }

        private void OriginalValuesToClipboard()
        {
            double[][,] data;

            // Lattice and ThreePointing copy only the X and Y grids, and the two diagonal methods
            // add D. Any other method sends an empty array with the flag false.
            switch (_userInput.MeasureMethod)
            {
                case MeasureMethod.Lattice:
                case MeasureMethod.ThreePointing:
                    data = new double[][,]{
                        ArrayHelper.ConvertJaggedTo2DWithNaN(_userInput.ValueX),
                        ArrayHelper.ConvertJaggedTo2DWithNaN(_userInput.ValueY)
                    };
                    break;
                case MeasureMethod.Diagonal:
                case MeasureMethod.LatticeAndDiagonal:
                    data = new double[][,]{
                        ArrayHelper.ConvertJaggedTo2DWithNaN(_userInput.ValueX),
                        ArrayHelper.ConvertJaggedTo2DWithNaN(_userInput.ValueY),
                        ArrayHelper.ConvertJaggedTo2DWithNaN(_userInput.ValueD)
                    };
                    break;
                default:
                    data = Array.Empty<double[,]>();
                    break;
            }
            new ClipboardCopier(data).SetOriginalsData_Fl(_userInput.MeasureMethod == MeasureMethod.Diagonal
                || _userInput.MeasureMethod == MeasureMethod.LatticeAndDiagonal);
        }

        private void SwitchDataToggle()
        {
            // Inverted first because every ternary below reads the new value.
            _resultsDisplayed = !_resultsDisplayed;

            SwitchDataText = _resultsDisplayed ? App.GetResource("LR_Sys_DisplayInputData") : App.GetResource("LR_Sys_DisplayResultData");
            TableLabelA = _resultsDisplayed ? App.GetResource("LR_Meas_MeasVerAndHor") : App.GetResource("LR_Meas_MeasHorizontal");
            // For Lattice and ThreePointing, TableLabelC is never touched and stays empty. For a
            // diagonal method, switching to inputs gives horizontal, vertical and diagonal labels
            // for A, B and C. Switching back gives vertical-and-horizontal, diagonal and empty.
            if (_userInput.MeasureMethod == MeasureMethod.Lattice || _userInput.MeasureMethod == MeasureMethod.ThreePointing)
            {
                TableLabelB = _resultsDisplayed ? "" : App.GetResource("LR_Meas_MeasVertical");
            }
            else
            {
                TableLabelB = _resultsDisplayed ? App.GetResource("LR_Meas_MeasDiagonal") : App.GetResource("LR_Meas_MeasVertical");
                TableLabelC = _resultsDisplayed ? "" : App.GetResource("LR_Meas_MeasDiagonal");
            }
            // Flips from its own current value rather than from _resultsDisplayed; the two stay in
            // step because they start matched and flip together on each call.
            ResultDataVisibility = _resultDataVisibility == Visibility.Visible ? Visibility.Hidden : Visibility.Visible;

            // Without this call, bound views would not learn that the computed
            // MeasuredDataVisibility changed, and the measured grid would keep its old state.
            OnPropertyChanged(nameof(MeasuredDataVisibility));
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
