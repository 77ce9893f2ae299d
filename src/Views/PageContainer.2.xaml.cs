/*
 * Hosts the application's main frame and wraps it in a breadcrumb header and a collapsible
 * sidebar. The constructor registers the page as the shared instance and reads the application
 * settings. It then opens the configured start page, or the measurement selection page when no
 * start page matches. Each switch between functions follows the same order: confirm leaving
 * unsaved changes, clear the breadcrumbs, rebuild them for the new function, then navigate. The
 * sidebar state in _isSidebarOpen decides whether ToggleSidebar expands or collapses the sidebar.
 * It also decides whether the click-catching curtain fades in or out.
 */
using Talrovel.Common.Models;
using Talrovel.Enums;
using Talrovel.Views.Settings;
using Talrovel.Common.Views;
using Talrovel.Measure.Straightness.Views;
using Talrovel.Measure.Flatness.Views;
using Talrovel.Measure.TwoAxisStraightness.Views;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Talrovel.Views;

public partial class PageContainer : Page
{
    // ページを切り替えて良いかどうかを表す
    public bool canPageSwitch = true;

    //
    // シングルトン
    //
    static PageContainer _current;
    /// <summary>
    /// The getter returns the instance stored by the most recent constructor call, and the setter
    /// body stores nothing.
    /// </summary>
    public static PageContainer Current
    {
        get => _current;
        set { }
    }

    //
    // サイドバーのアニメーション
    //
    const double SidebarAnimationSpeed = 250;
    /// <summary>
    /// Used by SetHeaderColor to move a breadcrumb from the grey inactive colours to the green and
    /// white active ones over 500 ms. These are the same hex values AddBreadcrumb uses for inactive
    /// and first items.
    /// </summary>
    readonly ColorAnimation _backgroundAnimation = new()
    {
        From = (Color)ColorConverter.ConvertFromString("#f1f3f3"),
        To = (Color)ColorConverter.ConvertFromString("#148854"),
        Duration = TimeSpan.FromMilliseconds(500)
    };
    readonly ColorAnimation _foregroundAnimation = new()
    {
        From = (Color)ColorConverter.ConvertFromString("#9db7af"),
        To = (Color)Colors.White,
        Duration = TimeSpan.FromMilliseconds(500)
    };
    /// <summary>
    /// ToggleSidebar overwrites To before every use, so the 0 here is only an initial value. The
    /// 250 ms duration matches the wait in OnClickOpenConfig.
    /// </summary>
    readonly DoubleAnimation _sidebarWidthAnimation = new()
    {
        To = 0,
        Duration = TimeSpan.FromMilliseconds(SidebarAnimationSpeed),
        EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
    };
    readonly DoubleAnimation _textWidthAnimation = new()
    {
        To = 0,
        Duration = TimeSpan.FromMilliseconds(SidebarAnimationSpeed),
        EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
    };
    /// <summary>
    /// The curtain only reaches half opacity, so the page under it stays visible while the sidebar
    /// is open.
    /// </summary>
    readonly DoubleAnimation _fadeInAnimation = new()
    {
        From = 0,
        To = 0.5,
        Duration = TimeSpan.FromMilliseconds(200)
    };
    readonly DoubleAnimation _fadeOutAnimation = new()
    {
        From = 0.5,
        To = 0,
        Duration = TimeSpan.FromMilliseconds(200)
    };

    // その他メンバ
    bool _isSidebarOpen = false;
    /// <summary>
    /// Set only by SetHeaderContents, and it stays null until one of its known function names is
    /// shown.
    /// </summary>
    Function? _activeFunction = null;
    enum Function { Straightness, Flatness, PitchAndRoll, TwoAxisStraightness }
    ConfigInfo _configInfo;






    //=================================================================================================================
    //  コンストラクタ
    //=================================================================================================================
    public PageContainer()
    {
        // XAML の初期化
        InitializeComponent();

        // シングルトンインスタンスを登録
        _current = this;

        // カーテンのフェードアウト完了時に非表示にする
        _fadeOutAnimation.Completed += (_, _) =>
        {
            // Hidden elements are not hit-tested, whereas an element at opacity 0 still is.
            // Without this, the invisible curtain would keep catching clicks through
            // OnMouseDownCurtainArea.
            Border_Curtain.Visibility = Visibility.Hidden;
        };

        // アプリケーション設定を取得
        try
        {
            // A missing key and a value of another type both yield null here. Turning null into an
            // exception lets the single catch handle both cases.
            _configInfo = System.Windows.Application.Current.Properties[ConfigInfo.AppPropsKey] as ConfigInfo
                          ?? throw new NullReferenceException("指定したキーはプロパティコレクションに存在しませんでした。");
        }
        catch (Exception ex)
        {
            // Falling back to a default ConfigInfo lets the start-page switch below still run
            // after a failure.
            _configInfo = new();

            var msg = new CustomMessageBox(
                "アプリケーション設定を取得できませんでした。" + System.Environment.NewLine + ex.Message,
                "アプリケーションプロパティエラー",
                CustomMessageBoxIcon.Error,
                CustomMessageBoxButton.OK);
            // ShowDialog blocks, so construction does not continue until the user dismisses the
            // error.
            msg.ShowDialog();
        }

        // スタートページ設定に従う
        switch (_configInfo.System.StartPage)
        {
            // Each known start page both builds its breadcrumbs and navigates. Any other value
            // opens the selection page with an empty header.
            case "Straightness":
                SetHeaderContents("Straightness");
                Frame_Main.Navigate(new DataEntry());
                break;
            case "Flatness":
                SetHeaderContents("Flatness");
                Frame_Main.Navigate(new ConditionsEntry());
                break;
            case "TwoAxisStraightness":
                SetHeaderContents("TwoAxisStraightness");
                Frame_Main.Navigate(new Results());
                break;
            default:
                Frame_Main.Navigate(new SelectMeasurement());
                break;
        }
    }




    //=================================================================================================================
    //  ページ上部のコンテンツ管理
    //=================================================================================================================
    //  ヘッダーコンテンツをセットする（コンテンツ名を指定して直接）
    public void SetHeaderContents(string functionName)
    {
        // Stays unassigned when no case matches, so an unknown name adds no breadcrumbs and leaves
        // _activeFunction unchanged.
        string[] strings;

        switch (functionName)
        {
            case "Straightness":
                // Straightness merges settings and data entry into one step, giving two breadcrumb
                // columns. Flatness gets three and two-axis straightness gets one.
                strings = [
                    (string)Application.Current.FindResource("LR_Meas_Setting") + " & " + (string)FindResource("LR_Head_InputMeasData"),
                    (string)Application.Current.FindResource("LR_Head_MeasResult"),
                ];
                AddBreadcrumb(2, strings);
                _activeFunction = Function.Straightness;
                break;

            case "Flatness":
                strings = [
                    (string)Application.Current.FindResource("LR_Meas_Setting"),
                    (string)Application.Current.FindResource("LR_Head_InputMeasData"),
                    (string)Application.Current.FindResource("LR_Head_MeasResult"),
                ];
                AddBreadcrumb(3, strings);
                _activeFunction = Function.Flatness;
                break;

            case "TwoAxisStraightness":
                strings = [
                    (string)Application.Current.FindResource("LR_Head_MeasResult"),
                ];
                AddBreadcrumb(1, strings);
                _activeFunction = Function.TwoAxisStraightness;
                break;
        }
    }

    //  ヘッダーコンテンツをクリアする
    public void ResetHeaderContents()
    {
        // Both collections must be cleared because AddBreadcrumb numbers its columns from 0.
        // Without this, new labels would land on top of the old ones while extra columns were
        // appended.
        Grid_Breadcrumbs.Children.Clear();
        Grid_Breadcrumbs.ColumnDefinitions.Clear();
    }

    //  ヘッダーの何番目のアイテムを強調表示するか
    public void SetHeaderColor(int colNumber)
    {
        // New brushes are made on each call and start at the inactive colours. The animations at
        // the end then carry them to the active colours.
        var bgColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#f1f3f3"));
        var fgColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#9db7af"));

        // Only the label in colNumber and the arrow in colNumber + 1 are changed, and every other
        // element keeps its brushes. For example, colNumber 1 recolours the second label and the
        // arrow drawn in column 2.
        foreach (UIElement element in Grid_Breadcrumbs.Children)
        {
            switch (Grid.GetColumn(element))
            {
                // ラベL
                case var x when (x == colNumber) && (element is Label):
                    Label label = (Label)element;
                    label.Background = bgColor;
                    label.Foreground = fgColor;
                    break;

                // 黒三角形
                case var x when (x == (colNumber + 1)) && (element is Path):
                    Path path = (Path)element;
                    // Separators also sit in column colNumber + 1, but this Tag check leaves them
                    // white.
                    if ((string)path.Tag == "Triangle")
                    {
                        path.Fill = bgColor;
                    }
                    break;
            }
        }

        // アニメーション
        bgColor.BeginAnimation(SolidColorBrush.ColorProperty, _backgroundAnimation);
        // Both brushes animate together, so the label's background and text reach green and white
        // at the same moment.
        fgColor.BeginAnimation(SolidColorBrush.ColorProperty, _foregroundAnimation);
    }

    //  列幅のアニメーションを作成する
    internal static TransitionGridAnimator CreateColumnWidthAnimation(double fromValue, double toValue)
    {
        // Star units make the columns share the header width in proportion. Growing every column
        // from 0 to 1 therefore ends with equal widths.
        return new TransitionGridAnimator
        {
            From = new GridLength(fromValue, GridUnitType.Star),
            To = new GridLength(toValue, GridUnitType.Star),
            Duration = TimeSpan.FromMilliseconds(1250),
            EasingFunction = new QuinticEase { EasingMode = EasingMode.EaseInOut }
        };
    }

    //  パンくずリストを追加する
    private void AddBreadcrumb(int columns, string[] labelContents)
    {
        // Requires labelContents to hold at least columns entries, or indexing throws. Each new
        // column's width is animated from 0 to 1 star at the end of the iteration.
        for (int i = 0; i < columns; i++)
        {
            // 列を追加
            Grid_Breadcrumbs.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star),
                Name = $"ColDefinition{i + 1}"
            });

            // ラベル
            var label = new Label
            {
                Content = $"0{i + 1} " + labelContents[i],
                FontSize = 14,
                Background = new BrushConverter().ConvertFrom(i == 0 ? "#148854" : "#f1f3f3") as Brush,
                Foreground = new BrushConverter().ConvertFrom(i == 0 ? "#FFFFFF" : "#9db7af") as Brush
            };
            // The first label starts highlighted in green and white as the current step, and the
            // others start grey.
            Grid_Breadcrumbs.Children.Add(label);
            Grid.SetColumn(label, i);

            // Column 0 gets no arrow because there is no earlier step to point from.
            if (i > 0)
            {
                // 三角形
                var triangle = new Path
                {
                    Fill = new BrushConverter().ConvertFrom(i <= 1 ? "#148854" : "#f1f3f3") as Brush,
                    Tag = "Triangle"
                };
                // The outline spans x from -20 to 10, so it reaches back over the end of the
                // previous column and ends in a point. Its fill matches the previous label: green
                // only at i == 1, because only column 0 starts highlighted.
                var geometry = new PathGeometry();
                var figure = new PathFigure { StartPoint = new Point(-20, 0) };
                figure.Segments.Add(new LineSegment(new Point(-20, 30), false));
                figure.Segments.Add(new LineSegment(new Point(0, 30), false));
                figure.Segments.Add(new LineSegment(new Point(10, 15), false));
                figure.Segments.Add(new LineSegment(new Point(0, 0), false));
                figure.Segments.Add(new LineSegment(new Point(-20, 0), false));
                geometry.Figures.Add(figure);
                triangle.Data = geometry;
                Grid_Breadcrumbs.Children.Add(triangle);
                Grid.SetColumn(triangle, i);

                // 区切り線
                var separator = new Path
                {
                    Fill = Brushes.White,
                    Tag = "Separator"
                };
                // A white band 2 px wide that follows the arrow's pointed edge from (0,0) through
                // (10,15) to (0,30). It sets the arrow apart from the next label.
                geometry = new PathGeometry();
                figure = new PathFigure { StartPoint = new Point(0, 0) };
                figure.Segments.Add(new LineSegment(new Point(10, 15), false));
                figure.Segments.Add(new LineSegment(new Point(0, 30), false));
                figure.Segments.Add(new LineSegment(new Point(2, 30), false));
                figure.Segments.Add(new LineSegment(new Point(12, 15), false));
                figure.Segments.Add(new LineSegment(new Point(2, 0), false));
                geometry.Figures.Add(figure);
                separator.Data = geometry;
                Grid_Breadcrumbs.Children.Add(separator);
                Grid.SetColumn(separator, i);
            }

            // 列幅のアニメーション
            Grid_Breadcrumbs.ColumnDefinitions[i].BeginAnimation(ColumnDefinition.WidthProperty, CreateColumnWidthAnimation(0, 1));
        }
    }





    //=================================================================================================================
    //  サイドバーの操作
    //=================================================================================================================
    //  設定ウィンドウを表示する
    private async void OnClickOpenConfig(object sender, RoutedEventArgs e)
    {
        //サイドバーを閉じてからウィンドウを表示する
        if (_isSidebarOpen)
        {
            // The 250 ms wait equals the sidebar animation, so the settings dialog opens after the
            // sidebar has collapsed.
            ToggleSidebar();
            await Task.Delay(250);
        }
        SettingsContainer.OpenDialog(SettingsContainer.ConfigSource.Levelnic);
    }

    //  Measurement Select へ戻る
    private void OnClickSwitchMeasure(object sender ,RoutedEventArgs e)
    {
        // Cancelling here leaves the breadcrumbs and the current page untouched.
        if (!ConfirmPageSwitch())
        {
            return;
        }
        // パンくずリストを削除する
        ResetHeaderContents();

        // Splash Contents に変更する
        Frame_Main.Content = new SelectMeasurement();
    }

    //  サイドバーの開閉ボタンがクリックされた時
    private void OnClickSidebarButton(object sender, RoutedEventArgs e)
    {
        ToggleSidebar();
    }

    //  サイドバーが開閉する
    private void ToggleSidebar()
    {
        // サイドバーの幅を設定
        var newWidth = _isSidebarOpen ? 50 : 200;

        // カーテンのExisted
        if(_isSidebarOpen) {
            // The Completed handler is registered once in the constructor.
            Border_Curtain.BeginAnimation(OpacityProperty, _fadeOutAnimation);
        }
        else
        {
            // The fade-out handler set the curtain to Hidden, so it must be made visible again
            // before fading in.
            Border_Curtain.Visibility = Visibility.Visible;
            Border_Curtain.BeginAnimation(OpacityProperty, _fadeInAnimation);
        }
        

        // サイドバーを拡張・収縮
        _sidebarWidthAnimation.To = newWidth;
        // Closing animates the sidebar to 50 and opening animates it to 200. The labels therefore
        // get widths of 0 or 150.
        Border_Sidebar.BeginAnimation(WidthProperty, _sidebarWidthAnimation);

        // テキストを拡張・収縮
        _textWidthAnimation.To = newWidth - 50;
        // One timeline is shared by all five labels, so setting To once sizes every one of them.
        TextBlock_SidebarToggle.BeginAnimation(WidthProperty, _textWidthAnimation);
        TextBlock_Settings.BeginAnimation(WidthProperty, _textWidthAnimation);
        TextBlock_Straightness.BeginAnimation(WidthProperty, _textWidthAnimation);
        TextBlock_Flatness.BeginAnimation(WidthProperty, _textWidthAnimation);
        TextBlock_TwoAxisStraightness.BeginAnimation(WidthProperty, _textWidthAnimation);

        // フェードイン/フェードアウト
        var textOpacityAnimation = new DoubleAnimation
        {
            To = _isSidebarOpen ? 0 : 1,
            Duration = TimeSpan.FromMilliseconds(200),
            BeginTime = _isSidebarOpen ? TimeSpan.Zero : TimeSpan.FromMilliseconds(100)
        };        
        // When opening, the text fades in after a 100 ms delay so it appears while the sidebar is
        // widening. When closing, it fades out at once.
        TextBlock_SidebarToggle.BeginAnimation(OpacityProperty, textOpacityAnimation);
        TextBlock_Settings.BeginAnimation(OpacityProperty, textOpacityAnimation);
        TextBlock_Straightness.BeginAnimation(OpacityProperty, textOpacityAnimation);
        TextBlock_Flatness.BeginAnimation(OpacityProperty, textOpacityAnimation);
        TextBlock_TwoAxisStraightness.BeginAnimation(OpacityProperty, textOpacityAnimation);

        // サイドバーのボタン変更
        Image_SidebarToggle.Opacity = _isSidebarOpen ? 1 : 0;
        // The open and close icons swap instantly through opacity, with no animation.
        Image_SidebarClose.Opacity = _isSidebarOpen ? 0 : 1;

        // 状態を反転
        _isSidebarOpen = !_isSidebarOpen;
    }





    //=================================================================================================================
    //  サイドバーのボタン
    //=================================================================================================================

    // 変更が保存されていない場合、ページを遷移してよいか確認する。遷移してよければtrue
    private bool ConfirmPageSwitch()
    {
        // The user is asked only while the flag is false. Any result other than Cancel sets the
        // flag back to true, so later switches proceed without asking.
        if (canPageSwitch == false)
        {
            var confirm = new CustomMessageBox(
                (string)FindResource("LR_Msg006"), (string)FindResource("LR_MsgCat000"),
                CustomMessageBoxIcon.Question, CustomMessageBoxButton.OKCancel);
            confirm.ShowDialog();
            if(confirm.Result == CustomMessageBoxResult.Cancel)
            {
                return false;
            }

            canPageSwitch = true;
        }
        return true;
    }

    // 機能切り替えボタン
    private async void OnClickContentsSwitchButton(object sender, RoutedEventArgs e)
    {
        Button button = (Button)sender;
        // Takes the text after the first underscore, e.g. "Button_Flatness" gives "Flatness",
        // which matches the cases in SetHeaderContents.
        var functionName = button.Name.Split('_')[1];

        // サイドバーを閉じてから処理する
        if (_isSidebarOpen)
        {
            ToggleSidebar();
            // Waits 350 ms, longer than the 250 ms width animation, so the sidebar has finished
            // collapsing before the confirmation dialog.
            await Task.Delay(350);
        }

        if (!ConfirmPageSwitch())
        {
            return;
        }

        ResetHeaderContents();

        // A button name matching no case leaves the header cleared and the frame on its current
        // page.
        switch (button.Name)
        {
            case "Button_Straightness":
                // The breadcrumbs are reset before this call, so the new function's columns
                // replace any already present.
                SetHeaderContents(functionName);
                Frame_Main.Navigate(new DataEntry());
                break;

            case "Button_Flatness":
                SetHeaderContents(functionName);
                Frame_Main.Navigate(new ConditionsEntry());
                break;

            case "Button_TwoAxisStraightness":
                SetHeaderContents(functionName);
                Frame_Main.Navigate(new Results());
                break;
        }
    }


    //=================================================================================================================
    //  カーテンが操作された時の挙動
    //=================================================================================================================
    private void OnMouseDownCurtainArea(object sender, MouseButtonEventArgs e)
    {
        // Clicking the curtain closes the sidebar. The null arguments are acceptable because the
        // handler does not read them.
        if (_isSidebarOpen){ OnClickSidebarButton(null, null); }
    }
}
