// Stand-in for Rg.Plugins.Popup (not served here): popup pages, their animations and the popup stack,
// with the members the app calls. A host shows PopupNavigation.PopupStack above the current page.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Animations.Base;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Pages
{
    public class PopupPage : ContentPage
    {
        public bool CloseWhenBackgroundIsClicked { get; set; } = true;

        public bool HasSystemPadding { get; set; } = true;

        public FadeBackgroundAnimation Animation { get; set; } = new FadeBackgroundAnimation();
    }
}

namespace Rg.Plugins.Popup.Animations.Base
{
    /// <summary>Fades the page's background in and out; subclasses move the content as well.</summary>
    public class FadeBackgroundAnimation
    {
        Color background;

        public uint DurationIn { get; set; } = 200;
        public uint DurationOut { get; set; } = 200;
        public Easing EasingIn { get; set; } = Easing.Linear;
        public Easing EasingOut { get; set; } = Easing.Linear;

        public virtual void Preparing(View content, PopupPage page)
        {
            background = page.BackgroundColor;
            page.BackgroundColor = Color.Transparent;
        }

        public virtual void Disposing(View content, PopupPage page)
        {
            page.BackgroundColor = background;
        }

        public virtual Task Appearing(View content, PopupPage page)
        {
            page.BackgroundColor = background;
            return Task.CompletedTask;
        }

        public virtual Task Disappearing(View content, PopupPage page)
        {
            page.BackgroundColor = Color.Transparent;
            return Task.CompletedTask;
        }

        /// <summary>How far above its place the content starts so that it comes in from the top edge.</summary>
        protected double GetTopOffset(View content, Page page)
        {
            return -(content.Height + page.Height) / 2;
        }
    }
}

namespace Rg.Plugins.Popup.Animations
{
    public enum MoveAnimationOptions
    {
        Center,
        Top,
        Bottom
    }

    public class MoveAnimation : FadeBackgroundAnimation
    {
        public MoveAnimationOptions PositionIn { get; set; }
        public MoveAnimationOptions PositionOut { get; set; }

        public override async Task Appearing(View content, PopupPage page)
        {
            await base.Appearing(content, page);
            if (content != null && PositionIn != MoveAnimationOptions.Center)
            {
                content.TranslationY = PositionIn == MoveAnimationOptions.Top ? GetTopOffset(content, page) : -GetTopOffset(content, page);
                await content.TranslateTo(content.TranslationX, 0, DurationIn, EasingIn);
            }
        }

        public override async Task Disappearing(View content, PopupPage page)
        {
            await base.Disappearing(content, page);
            if (content != null && PositionOut != MoveAnimationOptions.Center)
            {
                double offset = PositionOut == MoveAnimationOptions.Top ? GetTopOffset(content, page) : -GetTopOffset(content, page);
                await content.TranslateTo(content.TranslationX, offset, DurationOut, EasingOut);
            }
        }
    }
}

namespace Rg.Plugins.Popup.Services
{
    /// <summary>The stack of shown popups: a push runs the page's animation in, a pop runs it out.</summary>
    public static class PopupNavigation
    {
        static readonly List<PopupPage> stack = new List<PopupPage>();

        public static IReadOnlyList<PopupPage> PopupStack
        {
            get { lock (stack) return stack.ToArray(); }
        }

        /// <summary>
        /// The animate argument is ignored in this stub, so Preparing and Appearing always run when
        /// the page has an Animation. In Rg.Plugins.Popup, passing false shows the page without
        /// running its animation.
        /// </summary>
        public static async Task PushAsync(PopupPage page, bool animate = true)
        {
            lock (stack)
            {
                stack.Add(page);
            }
            page.Animation?.Preparing(page.Content, page);
            if (page.Animation != null)
            {
                await page.Animation.Appearing(page.Content, page);
            }
        }

        /// <summary>
        /// As in PushAsync, animate is ignored here, and Remove always runs Disappearing and
        /// Disposing when an Animation is set. The library skips the animation when false is
        /// passed.
        /// </summary>
        public static async Task PopAsync(bool animate = true)
        {
            PopupPage page;
            lock (stack)
            {
                if (stack.Count == 0)
                {
                    return;
                }
                page = stack[stack.Count - 1];
            }
            await Remove(page);
        }

        public static async Task PopAllAsync(bool animate = true)
        {
            foreach (PopupPage page in PopupStack)
            {
                await Remove(page);
            }
        }

        static async Task Remove(PopupPage page)
        {
            lock (stack)
            {
                if (!stack.Remove(page))
                {
                    return;
                }
            }
            if (page.Animation != null)
            {
                await page.Animation.Disappearing(page.Content, page);
                page.Animation.Disposing(page.Content, page);
            }
        }
    }
}

namespace Rg.Plugins.Popup.Extensions
{
    public static class NavigationExtensions
    {
        public static Task PushPopupAsync(this INavigation navigation, PopupPage page, bool animate = true)
        {
            return PopupNavigation.PushAsync(page, animate);
        }

        public static Task PopAllPopupAsync(this INavigation navigation, bool animate = true)
        {
            return PopupNavigation.PopAllAsync(animate);
        }
    }
}
