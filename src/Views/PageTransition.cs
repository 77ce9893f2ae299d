/*
 * Fades a page to zero opacity over FadeOutMs with a quartic ease-in and returns a task that
 * completes when the fade ends, so callers can await it.
 */
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Talrovel.Views;

internal static class PageTransition
{
	private const int FadeOutMs = 200;

	public static Task FadeOutAsync(Page page)
	{
		var tcs = new TaskCompletionSource();
		var anime = new DoubleAnimation
		{
			To = 0,
			Duration = System.TimeSpan.FromMilliseconds(FadeOutMs),
			EasingFunction = new QuarticEase { EasingMode = EasingMode.EaseIn },
		};
		// TrySetResult rather than SetResult, so a second Completed raise cannot throw.
		anime.Completed += (_, _) => tcs.TrySetResult();
		page.BeginAnimation(Page.OpacityProperty, anime);
		return tcs.Task;
	}
}
