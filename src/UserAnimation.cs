/*
 * Popup animation that fades the background and slides the content vertically over 300 ms.
 * Preparing hides the page and records the content's resting TranslationY. Appearing moves the
 * content to the GetTopOffset position, shows the page and slides back to rest. Disappearing
 * slides to that offset, and Disposing restores the resting position.
 */
using Rg.Plugins.Popup.Animations.Base;
using Rg.Plugins.Popup.Pages;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace BlueTooth1
{
	class UserAnimation : FadeBackgroundAnimation
	{
		/// <summary>
		/// Resting vertical translation of the content, shared across the four overrides.
		/// </summary>
		double _defaultTranslationY;

		public UserAnimation()
			: base()
		{
			DurationIn = DurationOut = 300;
			EasingIn = Easing.CubicOut;
			EasingOut = Easing.CubicIn;
		}

		public override void Preparing(View content, PopupPage page)
		{
			base.Preparing(content, page);

			// Hidden until Appearing has moved the content to its start offset, so the content is
			// not briefly drawn at rest.
			page.IsVisible = false;

			if (content == null)
				return;

			_defaultTranslationY = content.TranslationY;
		}

		public override void Disposing(View content, PopupPage page)
		{
			base.Disposing(content, page);

			page.IsVisible = true;

			if (content == null)
				return;

			content.TranslationY = _defaultTranslationY;
		}

		public override async Task Appearing(View content, PopupPage page)
		{
			var taskList = new System.Collections.Generic.List<Task>
			{
				base.Appearing(content, page)
			};

			if (content != null)
			{
				var top = GetTopOffset(content, page);
                content.TranslationY = top;
				// The background fade and the slide run together, and the method completes when
				// both finish.
				taskList.Add(content.TranslateTo(content.TranslationX, _defaultTranslationY, DurationIn, EasingIn));
			}

			page.IsVisible = true;

			await Task.WhenAll(taskList);
		}

		public override async Task Disappearing(View content, PopupPage page)
		{
			var taskList = new System.Collections.Generic.List<Task>
			{
				base.Disappearing(content, page)
			};

			if (content != null)
			{
				// Re-captured because the resting position may have changed since Preparing, and
				// Disposing uses this value to restore it.
				_defaultTranslationY = content.TranslationY;
				var top = GetTopOffset(content, page);
				taskList.Add(content.TranslateTo(content.TranslationX, top, DurationOut, EasingOut));
			}

			await Task.WhenAll(taskList);
		}
	}
}
