/*
 * Animates a GridLength, such as a Grid column width, between the star values in From and To. WPF
 * calls GetCurrentValue on each frame with the clock's progress from 0 to 1. That progress is
 * passed through EasingFunction when one is set and then interpolated between the two values. The
 * result is always star-sized, whatever units From and To carry.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace Talrovel.Views
{
    // Grid 列幅をアニメーションさせるための独自クラス
    public class TransitionGridAnimator : AnimationTimeline
    {
        // このアニメーションが適用されるプロパティの型
        public override Type TargetPropertyType => typeof(GridLength);

        // 変化開始時の数値関連プロパティ
        public static readonly DependencyProperty FromProperty =
            DependencyProperty.Register(nameof(From), typeof(GridLength), typeof(TransitionGridAnimator));

        public GridLength From
        {
            get { return (GridLength)GetValue(FromProperty); }
            set { SetValue(FromProperty, value); }
        }

        // 変化終了時の数値関連プロパティ
        public static readonly DependencyProperty ToProperty =
            DependencyProperty.Register(nameof(To), typeof(GridLength), typeof(TransitionGridAnimator));
 
        public GridLength To
        {
            get { return (GridLength)GetValue(ToProperty); }
            set { SetValue(ToProperty, value); }
        }

        // イージング用プロパティ
        public static readonly DependencyProperty EasingFunctionProperty =
            DependencyProperty.Register(nameof(EasingFunction), typeof(IEasingFunction), typeof(TransitionGridAnimator));

        public IEasingFunction EasingFunction
        {
            get { return (IEasingFunction)GetValue(EasingFunctionProperty); }
            set { SetValue(EasingFunctionProperty, value); }
        }

        // アニメーションの中核部分に相当
        // このメソッドを応用してイージングを実現する
        public override object GetCurrentValue(object defaultOriginValue, object defaultDestinationValue, AnimationClock animationClock)
        {
            // 0～1 で進行度が取得できそうにないなら自動サイズを返す
            if (animationClock.CurrentProgress == null)
            {
                // With no progress value there is nothing to interpolate, so the column falls back
                // to automatic sizing.
                return GridLength.Auto;
            }

            // 変化開始時の値、変化終了時の値を取得
            var fromValue = From.Value;
            // Only the numeric parts are used, and the default origin and destination values WPF
            // passes in are ignored.
            var toValue = To.Value;

            // 0～1 の進行度をイージング
            var easeProgress = animationClock.CurrentProgress.Value;
            if (EasingFunction != null)
            {
                // Without an easing function the progress stays linear.
                easeProgress = EasingFunction.Ease(easeProgress);
            }

            // アニメーションの現在値を返す
            if (fromValue > toValue)
            {
                // Both branches give from + p × (to − from). For example, going from 1 to 0 at
                // eased progress 0.25 gives 0.75 star.
                var result1 = (1 - easeProgress) * (fromValue - toValue) + toValue;
                return new GridLength(result1, GridUnitType.Star);
            } else {
                var result2 = easeProgress * (toValue - fromValue) + fromValue;
                return new GridLength(result2, GridUnitType.Star);
            }
        }

        // アニメーションで使用するインスタンスを作成
        protected override Freezable CreateInstanceCore()
        {
            // Freezable requires this override so WPF can create copies of the animation, for
            // example when cloning or freezing it.
            return new TransitionGridAnimator();
        }
    }
}
