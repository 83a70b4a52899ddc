/*
 * Popup page with no code-behind logic beyond loading its XAML, used to show a load-success
 * message.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin;
using Rg.Plugins.Popup.Animations.Base;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;

namespace BlueTooth1
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class LoadSuccessDialog : PopupPage
	{
		public LoadSuccessDialog ()
		{
			InitializeComponent ();
		}
	}
}
