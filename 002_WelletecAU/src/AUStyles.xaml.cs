/*
 * Context-menu handlers for hyperlinks in the resource dictionary. Each handler walks from the
 * clicked menu item up to the owning Hyperlink. One copies its address to the clipboard and the
 * other opens it.
 */
using System.Windows;
using System.Windows.Controls;

namespace Welletec.AU {
	/// <summary>
	/// Логика взаимодействия для AUStyles.xaml
	/// </summary>
	public partial class AUStyles : ResourceDictionary {
		private void HyperlinkCopy_Click(object sender, RoutedEventArgs e) {
			MenuItem mi = (MenuItem)sender;
			// The menu item carries its ContextMenu as CommandParameter. The casts below expect a
			// TextBlock inside an InlineUIContainer inside a Hyperlink; any other layout throws
			// InvalidCastException.
			ContextMenu cm = (ContextMenu)mi.CommandParameter;
			TextBlock tb = (TextBlock)cm.PlacementTarget;
			System.Windows.Documents.InlineUIContainer iuic = (System.Windows.Documents.InlineUIContainer)tb.Parent;
			System.Windows.Documents.Hyperlink hp = (System.Windows.Documents.Hyperlink)iuic.Parent;
			Clipboard.SetText(hp.NavigateUri.OriginalString);
		}
		private void HyperlinkOpen_Click(object sender, RoutedEventArgs e) {
			MenuItem mi = (MenuItem)sender;
			ContextMenu cm = (ContextMenu)mi.CommandParameter;
			TextBlock tb = (TextBlock)cm.PlacementTarget;
			System.Windows.Documents.InlineUIContainer iuic = (System.Windows.Documents.InlineUIContainer)tb.Parent;
			System.Windows.Documents.Hyperlink hp = (System.Windows.Documents.Hyperlink)iuic.Parent;
			System.Uri uri = hp.NavigateUri;
			// Only absolute http or https addresses are launched; anything else is silently
			// ignored.
			if(uri != null && uri.IsAbsoluteUri &&
			   (uri.Scheme == System.Uri.UriSchemeHttp || uri.Scheme == System.Uri.UriSchemeHttps)) {
				System.Diagnostics.Process.Start(uri.AbsoluteUri);
			}
		}
	}
}
