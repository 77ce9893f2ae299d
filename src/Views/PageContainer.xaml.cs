using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Talrovel.Common.Models;
using Talrovel.Common.Services;
using Talrovel.Common.Views;
using Talrovel.Enums;
using Talrovel.Views.Settings;
using Page = System.Windows.Controls.Page;

namespace Talrovel.Views;

/// <summary>
/// PageContainer.xaml の相互作用ロジック
/// </summary>
public partial class PageContainer : Page
{
    /// <summary>
    /// Whether the page may be switched without confirmation.
    /// </summary>
    public bool canPageSwitch = true;

    private static PageContainer _current = null!;

    private const double SidebarAnimationSpeed = 250d;
    private const string SidebarDefaultBackground = "#485558";
    private const string SidebarActiveBackground = "#1fcf80";

    private bool _isSidebarOpen;
    private Function? _activeFunction;
    private string? _activeSidebarTag;
    private string? _temporaryActiveSidebarTag;
    private ConfigInfo _configInfo;

    private readonly ColorAnimation _backgroundAnimation;
    private readonly ColorAnimation _foregroundAnimation;
    private readonly DoubleAnimation _sidebarWidthAnimation;
    private readonly DoubleAnimation _textWidthAnimation;
    private readonly DoubleAnimation _fadeInAnimation;
    private readonly DoubleAnimation _fadeOutAnimation;

    /// <summary>
    /// Constructor.
    /// </summary>
    public PageContainer()
    {
        _backgroundAnimation = new ColorAnimation
        {
            From = (Color)ColorConverter.ConvertFromString("#f1f3f3"),
            To = (Color)ColorConverter.ConvertFromString("#148854"),
            Duration = TimeSpan.FromMilliseconds(500),
        };
        _foregroundAnimation = new ColorAnimation
        {
            From = (Color)ColorConverter.ConvertFromString("#9db7af"),
            To = Colors.White,
            Duration = TimeSpan.FromMilliseconds(500),
        };
        _sidebarWidthAnimation = new DoubleAnimation
        {
            To = 0,
            Duration = TimeSpan.FromMilliseconds(SidebarAnimationSpeed),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut },
        };
        _textWidthAnimation = new DoubleAnimation
        {
            To = 0,
            Duration = TimeSpan.FromMilliseconds(SidebarAnimationSpeed),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut },
        };
        _fadeInAnimation = new DoubleAnimation
        {
            From = 0,
            To = 0.5,
            Duration = TimeSpan.FromMilliseconds(200),
        };
        _fadeOutAnimation = new DoubleAnimation
        {
            From = 0.5,
            To = 0,
            Duration = TimeSpan.FromMilliseconds(200),
        };

        InitializeComponent();
        _current = this;
        _fadeOutAnimation.Completed += (_, __) => Border_Curtain.Visibility = Visibility.Collapsed;

        _configInfo =
            App.Current.Properties[ConfigInfo.AppPropsKey] as ConfigInfo
            ?? throw new NullReferenceException("App.ini properties not found.");

        try
        {
            switch (_configInfo.System.StartPage)
            {
                case "Straightness":
                    SetHeaderContents("Straightness");
                    Frame_Main.Navigate(new Measure.Straightness.Views.DataEntry());
                    break;
                case "Flatness":
                    SetHeaderContents("Flatness");
                    Frame_Main.Navigate(new Measure.Flatness.Views.ConditionsEntry());
                    break;
                case "PitchRoll":
                    SetHeaderContents("PitchRoll");
                    Frame_Main.Navigate(new Measure.PitchRoll.Views.DataEntry());
                    break;
                default:
                    SetActiveSidebarButton("StartPage");
                    Frame_Main.Navigate(new StartPage());
                    break;
            }
        }
        catch
        {
#if DEBUG
            // Output log file in Debug build only.
            Serilog.Log.Fatal(
                "{ExceptionName}\n{StackTrace}",
                Helpers.CallerName(),
                Environment.StackTrace
            );
#endif
            throw;
        }
    }

    /// <summary>
    /// Gets or sets this instance. <br />
    /// Enforce a singleton pattern on this class in order to access to instance from child class. <br />
    /// However this way violates the principle of separation of concerns.
    /// </summary>
    public static PageContainer Current
    {
        get { return _current; }
        set
        {
            //do nothing
        }
    }

    /// <summary>
    /// Sets the breadcrumbs. <br />
    /// Call this to add a navigation when you change the page.
    /// </summary>
    /// <param name="functionName">Function name.</param>
    public void SetHeaderContents(string functionName)
    {
        //
        // Set first header label.
        //     Straightness: Measurement settings & Input measurement data
        //     Flatness    : Measurement settings & Input measurement data & Measurement results
        //     Pitch/Roll  : Measurement settings & Input measurement data & Measurement results
        // Set each color on second and after header labels (only first is set in XAML).
        //
        switch (functionName)
        {
            case "Straightness":
                var labels = new string[]
                {
                    $"{Application.Current.FindResource("LR_Meas_Setting")} & {FindResource("LR_Head_InputMeasData")}",
                    $"{Application.Current.FindResource("LR_Head_MeasResult")}",
                };
                CreateBreadcrumbsGrid(2, labels);
                _activeFunction = PageContainer.Function.Straightness;
                SetActiveSidebarButton("Straightness");
                break;
            case "Flatness":
                labels = new string[]
                {
                    $"{Application.Current.FindResource("LR_Meas_Setting")}",
                    $"{Application.Current.FindResource("LR_Head_InputMeasData")}",
                    $"{Application.Current.FindResource("LR_Head_MeasResult")}",
                };
                CreateBreadcrumbsGrid(3, labels);
                _activeFunction = PageContainer.Function.Flatness;
                SetActiveSidebarButton("Flatness");
                break;
            case "PitchRoll":
                labels = new string[]
                {
                    $"{Application.Current.FindResource("LR_Meas_Setting")}",
                    $"{Application.Current.FindResource("LR_Head_InputMeasData")}",
                    $"{Application.Current.FindResource("LR_Head_MeasResult")}",
                };
                CreateBreadcrumbsGrid(3, labels);
                _activeFunction = PageContainer.Function.PitchRoll;
                SetActiveSidebarButton("PitchRoll");
                break;
        }
    }

    /// <summary>
    /// Reset the breadcrumbs. <br />
    /// Call this to delete navigation when redirecting to the StartPage. <br />
    /// </summary>
    public void ResetHeaderContents()
    {
        Grid_Breadcrumbs.Children.Clear();
        Grid_Breadcrumbs.ColumnDefinitions.Clear();
        _activeFunction = null;
        SetActiveSidebarButton("StartPage");
    }

    /// <summary>
    /// Shows the sidebar settings button highlighted while the settings dialog is open.
    /// </summary>
    public void ShowSettingsSidebarButton()
    {
        _temporaryActiveSidebarTag = "Settings";
        ApplyActiveSidebarButton();
    }

    /// <summary>
    /// Restores the sidebar button highlight to the active page after the settings dialog closes.
    /// </summary>
    public void RestoreActiveSidebarButton()
    {
        _temporaryActiveSidebarTag = null;
        ApplyActiveSidebarButton();
    }

    /// <summary>
    /// Navigates to the page corresponding to a loaded measurement and highlights the relevant sidebar button.
    /// </summary>
    /// <param name="measurement">The measurement type to navigate to.</param>
    /// <param name="filePath">Path to the measurement CSV file.</param>
    public async void NavigateToLoadedMeasurement(
        MeasureDataManager.Measurement measurement,
        string filePath
    )
    {
        ResetHeaderContents();
        switch (measurement)
        {
            case MeasureDataManager.Measurement.Straightness:
                SetActiveSidebarButton("Straightness");
                await NavigateMainAsync(new Measure.Straightness.Views.DataEntry(filePath));
                break;
            case MeasureDataManager.Measurement.Flatness:
                SetActiveSidebarButton("Flatness");
                await NavigateMainAsync(new Measure.Flatness.Views.ConditionsEntry(filePath));
                break;
            case MeasureDataManager.Measurement.PitchRoll:
                SetActiveSidebarButton("PitchRoll");
                await NavigateMainAsync(new Measure.PitchRoll.Views.DataEntry(filePath));
                break;
        }
    }

    /// <summary>
    /// Asks before a page with unsaved data is left; false when the user cancels.
    /// </summary>
    private bool ConfirmPageSwitch()
    {
        if (!canPageSwitch)
        {
            var messagebox = new CustomMessageBox(
                (string)FindResource("LR_Msg006"), // It seems that there is unsaved data. <br /> Do you want to switch display?
                (string)FindResource("LR_MsgCat000"), // Confirmation
                CustomMessageBoxIcon.Question,
                CustomMessageBoxButton.OKCancel
            );
            messagebox.ShowDialog();
            if (messagebox.Result == CustomMessageBoxResult.Cancel)
            {
                return false;
            }
            canPageSwitch = true;
        }

        return true;
    }

    /// <summary>
    /// Navigates Frame_Main, fading out the current page before switching.
    /// </summary>
    /// <param name="nextPage">The destination page.</param>
    private async Task NavigateMainAsync(Page nextPage)
    {
        if (Frame_Main.Content is Page currentPage)
        {
            await PageTransition.FadeOutAsync(currentPage);
        }
        Frame_Main.Navigate(nextPage);
    }

    /// <summary>
    /// Creates the width animation of a breadcrumbs column.
    /// </summary>
    /// <param name="fromValue">Start width (star).</param>
    /// <param name="toValue">End width (star).</param>
    /// <returns>The column width animation.</returns>
    internal static TransitionGridAnimator CreateTransitionGridAnimator(double fromValue, double toValue)
    {
        return new TransitionGridAnimator
        {
            From = new GridLength(fromValue, GridUnitType.Star),
            To = new GridLength(toValue, GridUnitType.Star),
            Duration = TimeSpan.FromMilliseconds(1250),
            EasingFunction = new QuinticEase { EasingMode = EasingMode.EaseInOut },
        };
    }

    /// <summary>
    /// Creates the breadcrumbs. <br />
    /// Call from SetHeaderContents().
    /// </summary>
    /// <param name="columns">Number of header columns.</param>
    /// <param name="labelContents">String array in header.</param>
    private void CreateBreadcrumbsGrid(int columns, string[] labelContents)
    {
        for (var i = 0; i < columns; i++)
        {
            Grid_Breadcrumbs.ColumnDefinitions.Add(
                new ColumnDefinition
                {
                    Name = $"ColDefinition{i + 1}",
                    Width = new GridLength(1, GridUnitType.Star),
                }
            );

            var bc_BoxLabel = new Label
            {
                Content = $"0{i + 1} {labelContents[i]}",
                FontSize = 14,
                Background =
                    (Brush)new BrushConverter().ConvertFrom(
                        (i == 0) ? "#148854"
                        : "#f1f3f3"
                    )!,
                Foreground =
                    (Brush)new BrushConverter().ConvertFrom(
                        (i == 0) ? "#FFFFFF"
                        : "#9db7af"
                    )!,
            };
            Grid_Breadcrumbs.Children.Add(bc_BoxLabel);
            Grid.SetColumn(bc_BoxLabel, i);

            if (i > 0) // Add triangle and full-width separator in all columns except the first.
            {
                // Add green triangle element
                var bc_LabelCurve = new Path
                {
                    Fill =
                        (Brush)new BrushConverter().ConvertFrom(
                            (i <= 1) ? "#148854"
                            : "#f1f3f3"
                        )!,
                    Tag = "Triangle",
                    Data = new PathGeometry
                    {
                        Figures =
                        {
                            new PathFigure
                            {
                                StartPoint = new (-20, 0),
                                Segments =
                                {
                                    new LineSegment(new Point(-20, 30), isStroked: false),
                                    new LineSegment(new Point(0, 30), isStroked: false),
                                    new LineSegment(new Point(10, 15), isStroked: false),
                                    new LineSegment(new Point(0, 0), isStroked: false),
                                    new LineSegment(new Point(-20, 0), isStroked: false),
                                },
                            },
                        },
                    },
                };
                Grid_Breadcrumbs.Children.Add(bc_LabelCurve);
                Grid.SetColumn(bc_LabelCurve, i);

                // Add full-width white separator element
                var bc_CurveLine = new Path
                {
                    Fill = Brushes.White,
                    Tag = "Separator",
                    Data = new PathGeometry
                    {
                        Figures =
                        {
                            new PathFigure
                            {
                                StartPoint = new Point(0, 0),
                                Segments =
                                {
                                    new LineSegment(new Point(10, 15), isStroked: false),
                                    new LineSegment(new Point(0, 30), isStroked: false),
                                    new LineSegment(new Point(2, 30), isStroked: false),
                                    new LineSegment(new Point(12, 15), isStroked: false),
                                    new LineSegment(new Point(2, 0), isStroked: false),
                                },
                            },
                        },
                    },
                };
                Grid_Breadcrumbs.Children.Add(bc_CurveLine);
                Grid.SetColumn(bc_CurveLine, i);
            }

            Grid_Breadcrumbs.ColumnDefinitions[i]
                .BeginAnimation(ColumnDefinition.WidthProperty, CreateTransitionGridAnimator(0, 1));
        }
    }

    private void SetActiveSidebarButton(string tag)
    {
        _activeSidebarTag = tag;
        ApplyActiveSidebarButton();
    }

    private void ApplyActiveSidebarButton()
    {
        var activeTag = _temporaryActiveSidebarTag ?? _activeSidebarTag;
        var defaultBrush = new SolidColorBrush(
            (Color)ColorConverter.ConvertFromString(SidebarDefaultBackground)
        );
        var activeBrush = new SolidColorBrush(
            (Color)ColorConverter.ConvertFromString(SidebarActiveBackground)
        );

        var buttons = new[]
        {
            StartPageButton,
            StraightnessButton,
            FlatnessButton,
            PitchRollButton,
            SettingsButton,
        };
        foreach (var button in buttons)
        {
            button.Background = ((button.Tag as string) == activeTag) ? activeBrush : defaultBrush;
        }
    }

    /// <summary>
    /// Animate the column that becomes active next in the breadcrumbs.
    /// </summary>
    /// <param name="colNumber">Number of columns.</param>
    public void SetHeaderColor(int colNumber)
    {
        var defaultBackComponent = new SolidColorBrush(
            (Color)ColorConverter.ConvertFromString("#f1f3f3")
        );
        var defaultForeComponent = new SolidColorBrush(
            (Color)ColorConverter.ConvertFromString("#9db7af")
        );

        foreach (UIElement uiElement in Grid_Breadcrumbs.Children)
        {
            if (Grid.GetColumn(uiElement) == colNumber && uiElement is Label)
            {
                // Change the color of the target column in the header to the active state
                var labelElement = (Label)uiElement;
                labelElement.Background = defaultBackComponent;
                labelElement.Foreground = defaultForeComponent;
            }
            else if (Grid.GetColumn(uiElement) == colNumber + 1 && uiElement is Path)
            {
                // Change the color of the triangle in the target column to the active state
                var pathElement = (Path)uiElement;
                if ((string)pathElement.Tag == "Triangle")
                {
                    pathElement.Fill = defaultBackComponent;
                }
            }
        }

        defaultBackComponent.BeginAnimation(SolidColorBrush.ColorProperty, _backgroundAnimation);
        defaultForeComponent.BeginAnimation(SolidColorBrush.ColorProperty, _foregroundAnimation);
    }

    /// <summary>
    /// Event Handler: Opens the settings dialog from the sidebar.
    /// </summary>
    /// <param name="sender">Event sender.</param>
    /// <param name="e">Event arguments.</param>
    private async void Config_Click(object sender, RoutedEventArgs e)
    {
        if (_isSidebarOpen)
        {
            ToggleSidebar();
            await Task.Delay((int)SidebarAnimationSpeed);
        }

        SettingsContainer.OpenDialog(SettingsContainer.ConfigSource.Levelnic);

        switch (Frame_Main.Content)
        {
            case Measure.Flatness.Views.ConditionsEntry conditionsEntry:
                conditionsEntry.RefreshLevelnicSettings();
                break;
            case Measure.Straightness.Views.DataEntry dataEntry:
                dataEntry.RefreshLevelnicSettings();
                break;
            case Measure.Flatness.Views.Results flatnessResults:
                flatnessResults.RefreshGraphColorSettings();
                break;
            case Measure.Straightness.Views.Results straightnessResults:
                straightnessResults.RefreshGraphColorSettings();
                break;
        }
    }

    /// <summary>
    /// Event Handler: Fade out the current page and return to the StartPage.
    /// </summary>
    /// <param name="sender">Event sender.</param>
    /// <param name="e">Event arguments.</param>
    private async void OnClickSwitchMeasure(object sender, RoutedEventArgs e)
    {
        if (!ConfirmPageSwitch())
        {
            return;
        }

        if (Frame_Main.Content is Page currentPage)
        {
            await PageTransition.FadeOutAsync(currentPage);
        }
        ResetHeaderContents();
        Frame_Main.Content = new StartPage();
    }

    private void OnClickSidebarButton(object sender, RoutedEventArgs e)
    {
        ToggleSidebar();
    }

    private void ToggleSidebar()
    {
        var newWidth = _isSidebarOpen ? 50d : 200d;

        // Curtain
        if (_isSidebarOpen)
        {
            Border_Curtain.BeginAnimation(OpacityProperty, _fadeOutAnimation);
        }
        else
        {
            Border_Curtain.Visibility = Visibility.Visible;
            Border_Curtain.BeginAnimation(OpacityProperty, _fadeInAnimation);
        }

        // Sidebar
        _sidebarWidthAnimation.To = newWidth;
        Border_Sidebar.BeginAnimation(WidthProperty, _sidebarWidthAnimation);

        // Text
        _textWidthAnimation.To = newWidth - 50d;
        TextBlock_SidebarToggle.BeginAnimation(WidthProperty, _textWidthAnimation);
        TextBlock_StartPage.BeginAnimation(WidthProperty, _textWidthAnimation);
        TextBlock_Settings.BeginAnimation(WidthProperty, _textWidthAnimation);
        TextBlock_Straightness.BeginAnimation(WidthProperty, _textWidthAnimation);
        TextBlock_Flatness.BeginAnimation(WidthProperty, _textWidthAnimation);
        TextBlock_PitchRoll.BeginAnimation(WidthProperty, _textWidthAnimation);

        // Text Opacity
        var opacityAnimation = new DoubleAnimation
        {
            To = _isSidebarOpen ? 0 : 1,
            Duration = TimeSpan.FromMilliseconds(200),
            BeginTime = _isSidebarOpen ? TimeSpan.Zero : TimeSpan.FromMilliseconds(100),
        };
        TextBlock_SidebarToggle.BeginAnimation(OpacityProperty, opacityAnimation);
        TextBlock_StartPage.BeginAnimation(OpacityProperty, opacityAnimation);
        TextBlock_Settings.BeginAnimation(OpacityProperty, opacityAnimation);
        TextBlock_Straightness.BeginAnimation(OpacityProperty, opacityAnimation);
        TextBlock_Flatness.BeginAnimation(OpacityProperty, opacityAnimation);
        TextBlock_PitchRoll.BeginAnimation(OpacityProperty, opacityAnimation);

        // Image Opacity
        Image_SidebarToggle.Opacity = _isSidebarOpen ? 1 : 0;
        Image_SidebarClose.Opacity = _isSidebarOpen ? 0 : 1;

        _isSidebarOpen = !_isSidebarOpen;
    }

    /// <summary>
    /// Event Handler: Select measure content and redirect to Frame_Main.
    /// </summary>
    /// <param name="sender">Event sender.</param>
    /// <param name="e">Event argumnets.</param>
    private async void MeasureContent_Click(object sender, RoutedEventArgs e)
    {
        Button button = (Button)sender;

        // Collapse opened sidebar
        if (_isSidebarOpen)
        {
            ToggleSidebar();
            await Task.Delay((int)(SidebarAnimationSpeed + 100));
        }

        if (!ConfirmPageSwitch())
        {
            return;
        }

        switch (button.Tag as string)
        {
            case "StartPage":
                ResetHeaderContents();
                await NavigateMainAsync(new StartPage());
                break;

            case "Straightness":
                ResetHeaderContents();
                SetHeaderContents((string)button.Tag);
                await NavigateMainAsync(new Measure.Straightness.Views.DataEntry());
                break;

            case "Flatness":
                ResetHeaderContents();
                SetHeaderContents((string)button.Tag);
                await NavigateMainAsync(new Measure.Flatness.Views.ConditionsEntry());
                break;

            case "PitchRoll":
                ResetHeaderContents();
                SetHeaderContents((string)button.Tag);
                await NavigateMainAsync(new Measure.PitchRoll.Views.DataEntry());
                break;
        }
    }

    private void OnMouseDownCurtainArea(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_isSidebarOpen)
        {
            OnClickSidebarButton(sender: null!, e: null!);
        }
    }

    /// <summary>
    /// Measurement function shown in the breadcrumbs.
    /// </summary>
    private enum Function
    {
        Straightness,
        Flatness,
        PitchRoll,
    }
}
