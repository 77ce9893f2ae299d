/*
 * Custom WPF animation timeline that animates a GridLength, such as a row or column size, between
 * From and To. GetCurrentValue reads the clock's progress, passes it through EasingFunction when
 * one is set, and interpolates the numeric parts. The result is always star-sized, whatever unit
 * From and To had. CreateInstanceCore supplies new instances when WPF clones the timeline.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace Talrovel.Views;

public class TransitionGridAnimator : AnimationTimeline
{
	// 開始位置を表すDependencyProperty
	// アニメーションの開始値を定義
	public static readonly DependencyProperty FromProperty =
		DependencyProperty.Register("From", typeof(GridLength), typeof(TransitionGridAnimator));

	// 終了位置を表すDependencyProperty
	// アニメーションの終了値を定義
	public static readonly DependencyProperty ToProperty =
		DependencyProperty.Register("To", typeof(GridLength), typeof(TransitionGridAnimator));

	// イージング関数を表すDependencyProperty
	// アニメーションのイージング（緩急）を制御
	public static readonly DependencyProperty EasingFunctionProperty =
		DependencyProperty.Register("EasingFunction", typeof(IEasingFunction), typeof(TransitionGridAnimator));

	// アニメーションのターゲットプロパティの型を指定
	public override Type TargetPropertyType
	{
		// Tells WPF this timeline can only animate GridLength properties.
		get { return typeof(GridLength); }
	}

	// 開始位置を取得・設定するプロパティ
	public GridLength From
	{
		get { return (GridLength)GetValue(FromProperty); }
		set { SetValue(FromProperty, value); }
	}

	// 終了位置を取得・設定するプロパティ
	public GridLength To
	{
		get { return (GridLength)GetValue(ToProperty); }
		set { SetValue(ToProperty, value); }
	}

	// イージング関数を取得・設定するプロパティ
	public IEasingFunction EasingFunction
	{
		get { return (IEasingFunction)GetValue(EasingFunctionProperty); }
		set { SetValue(EasingFunctionProperty, value); }
	}

	// アニメーションの現在値を計算するメソッド
	public override object GetCurrentValue(object defaultOriginValue,
		object defaultDestinationValue,
		AnimationClock animationClock)
	{
		// アニメーションの進行度が存在しない場合はデフォルト値を返す
		if (!animationClock.CurrentProgress.HasValue)
			return GridLength.Auto;

		// FromとToのGridLengthのValueプロパティ（数値部分）を取得
		double fromValue = From.Value;
		// Only the numeric parts are used, so units are ignored: a pixel 200 and a star 1 are
		// treated as plain 200 and 1.
		double toValue = To.Value;

		// アニメーションの進行度を取得
		double progress = animationClock.CurrentProgress.Value;

		// イージング関数が設定されている場合はイージングを適用
		if (EasingFunction != null)
		{
			// Easing reshapes progress before interpolation; for example, an ease-in returns less
			// than 0.5 at the midpoint, which slows the start.
			progress = EasingFunction.Ease(progress);
		}

		// 進行度に基づいて中間値を計算
		// fromValue > toValue の場合（逆方向のアニメーション）
		if (fromValue > toValue)
		{
			// Example: From 3, To 1, progress 0.25 gives 0.75 × 2 + 1 = 2.5, the same value the
			// forward formula gives.
			return new GridLength(
				((1 - progress) * (fromValue - toValue)) + toValue,
				GridUnitType.Star);
		}
		else // fromValue <= toValue の場合（順方向のアニメーション）
		{
			// Example: From 1, To 3, progress 0.5 gives 0.5 × 2 + 1 = 2 stars.
			return new GridLength(
				progress * (toValue - fromValue) + fromValue,
				GridUnitType.Star);
		}
	}

	// このタイムラインのインスタンスを作成して返すメソッド
	protected override System.Windows.Freezable CreateInstanceCore()
	{
		// Returns a new blank instance for Freezable cloning.
		return new TransitionGridAnimator();
	}
}
