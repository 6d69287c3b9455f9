/*
 * Keeps the navigation-bar and page settings that elements assign to a Context, applying each one
 * at once and recording it for reuse. SetProperty applies a setting to both the NavigationPage and
 * the Page. When the Context later gets a new Page or NavigationPage, its setters call
 * SetPageProperties or SetNavigationPageProperties, which replay every recorded entry in order
 * against just that target. Entries are appended, so a name set twice is replayed twice and the
 * later value wins.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace ParentConnectionMobile.MobileUI {
	public class ContextProperties : List<ContextProperty> {
		private Context p_context;
		public Context Context {
			get { return p_context; }
		}

		public ContextProperties (Context context) : base() {
			p_context = context;
		}

		/// <summary>
		/// Replays all entries against both targets, in the order they were added.
		/// </summary>
		public void SetProperties() {
			foreach (ContextProperty contextProperty in this) {
				SetPropertyValue (contextProperty.Name, contextProperty.Value);
			}
		}

		public void SetPageProperties() {
			foreach (ContextProperty contextProperty in this) {
				SetPropertyValue (contextProperty.Name, contextProperty.Value, true, false);
			}
		}
		public void SetNavigationPageProperties() {
			foreach (ContextProperty contextProperty in this) {
				SetPropertyValue (contextProperty.Name, contextProperty.Value, false, true);
			}
		}


		/// <summary>
		/// Only names the switch recognizes are stored; an unknown name returns false and is not
		/// recorded.
		/// </summary>
		public bool SetProperty(Element element, string name, string value) {
			if (SetPropertyValue (name, value)) {
				this.Add (new ContextProperty (element, name, value));
				return true;
			}

			return false;
		}

		private StatusBar p_statusBar;
		public StatusBar StatusBar {
			get {
				if (p_statusBar == null) {
					p_statusBar = new StatusBar ();
				}
				return p_statusBar;
			}
		}

		public bool SetPropertyValue(string name, string value) {
			return SetPropertyValue (name, value, true, true);
		}

		/// <summary>
		/// Returns true for every recognized name even when the target is null, is not an
		/// ExtendedNavigationPage, or the value fails to parse, so such entries are still recorded
		/// and take effect on a later replay. Names match case-insensitively, e.g.
		/// BarBackgroundColor; a null name throws from ToLower.
		/// </summary>
		private bool SetPropertyValue(string name, string value, bool setPageProperties, bool setNavigationPageProperties) {
			switch (name.ToLower ()) {
				case "barbackgroundcolor":
					if (setNavigationPageProperties && this.Context.NavigationPage != null) {
						this.Context.NavigationPage.BarBackgroundColor = Color.FromHex (value);
					}
					return true;
				// Despite the name, this one sets BarTextColor.
				case "bartintcolor":
					if (setNavigationPageProperties && this.Context.NavigationPage != null) {
						this.Context.NavigationPage.BarTextColor = Color.FromHex (value);
					}
					return true;
				case "barfontfamily":
					if (setNavigationPageProperties && this.Context.NavigationPage != null && this.Context.NavigationPage is ExtendedNavigationPage) {
						((ExtendedNavigationPage)this.Context.NavigationPage).FontFamily = value;
					}
					return true;
				case "barfontsize":
					if (setNavigationPageProperties && this.Context.NavigationPage != null && this.Context.NavigationPage is ExtendedNavigationPage) {
						ExtendedNavigationPage extendedNavigationPage = (ExtendedNavigationPage)this.Context.NavigationPage;
						double fontSize;
						if (Double.TryParse (value, out fontSize)) {
							extendedNavigationPage.FontSize = fontSize;
						}
					}
					return true;
				case "barfontnamedsize":
					if (setNavigationPageProperties && this.Context.NavigationPage != null && this.Context.NavigationPage is ExtendedNavigationPage) {
						ExtendedNavigationPage extendedNavigationPage = (ExtendedNavigationPage)this.Context.NavigationPage;
						NamedSize namedSize;
						// Value must name a NamedSize member, e.g. Large, which becomes the font
						// size used for a Label.
						if (Enum.TryParse (value, out namedSize)) {
							extendedNavigationPage.FontSize = Device.GetNamedSize (namedSize, typeof(Label));
						}
					}
					return true;
				case "barfontattributes":
					if (setNavigationPageProperties && this.Context.NavigationPage != null && this.Context.NavigationPage is ExtendedNavigationPage) {
						ExtendedNavigationPage extendedNavigationPage = (ExtendedNavigationPage)this.Context.NavigationPage;
						FontAttributes fontAttributes;
						if (Enum.TryParse (value, out fontAttributes)) {
							extendedNavigationPage.FontAttributes = fontAttributes;
						}
					}
					return true;
				case "backbuttontitle":
					if (setPageProperties && this.Context.Page != null) {
						NavigationPage.SetBackButtonTitle (this.Context.Page, value);
					}
					return true;
				case "hasbackbutton":
					bool hasBackButton;
					// Boolean.TryParse accepts true or false in any case; other text leaves the
					// page unchanged.
					if (setPageProperties && this.Context.Page != null && Boolean.TryParse (value, out hasBackButton)) {
						NavigationPage.SetHasBackButton (this.Context.Page, hasBackButton);
					}
					return true;
				case "hasnavigationbar":
					bool hasNavigationBar;
					if (setPageProperties && this.Context.Page != null && Boolean.TryParse (value, out hasNavigationBar)) {
						NavigationPage.SetHasNavigationBar (this.Context.Page, hasNavigationBar);
					}
					return true;
				case "titleicon":
					if (setPageProperties && this.Context.Page != null) {
						// The string is used as an image file name through FileImageSource's
						// conversion from string.
						NavigationPage.SetTitleIcon (this.Context.Page, (FileImageSource)value);
					}
					return true;
			}

			return false;
		}
	}
}
