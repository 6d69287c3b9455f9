using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Newtonsoft.Json;
using Galmeza.WebAPIClient;
using ParentConnectionMobile.Models;

namespace ParentConnectionMobile.MobileUI {
	/// <summary>
	/// One context per displayed page; child contexts chain to their parent through Parent, and a
	/// parent points at its newest child through ChildContext.
	/// </summary>
	public class Context {
		public Application Application { get { return Application.Current;  } }
		Xamarin.Forms.NavigationPage p_navigationPage;
		/// <summary>
		/// Navigation page for the current context.
		/// </summary>
		/// <value>The navigation page.</value>
		public NavigationPage NavigationPage {
			get { return p_navigationPage; }
			// Assigning a non-null page replays every recorded bar property onto it, so properties
			// set before the page existed still take effect.
			set {
				p_navigationPage = value;
				if (p_navigationPage != null) {
					Properties.SetNavigationPageProperties ();
				}
			}
		}

		/// <summary>
		/// Walks Parent links to the top; returns this context when it has no parent. A cycle in
		/// Parent would loop forever.
		/// </summary>
		public Context RootContext {
			get {
				Context context = this;
				Context rootContext = null;
				while (context != null) {
					rootContext = context;
					context = context.Parent;
				}

				return rootContext;
			}
		}

		public void InheritColors() {
			try {
				// Leaves colours unchanged unless both this context and its parent have navigation
				// pages; any failure while copying is swallowed.
				if (NavigationPage != null && p_parent != null && p_parent.NavigationPage != null) {
					NavigationPage.BarTextColor = p_parent.NavigationPage.BarTextColor;
					NavigationPage.BarBackgroundColor = p_parent.NavigationPage.BarBackgroundColor;
				}
			} catch {
				// Do nothing
			}
		}

		public Form Form;

		Page p_page;
		/// <summary>
		/// Page for the current context
		/// </summary>
		/// <value>The page.</value>
		public Page Page {
			get { return p_page; }
			// The handler moves from the old page to the new one, so OnSizeChanged fires once per change.
			set {
				if (p_page != null) {
					p_page.SizeChanged -= OnSizeChanged;
				}
				p_page = value;

				if (p_page != null) {
					Properties.SetPageProperties ();
					p_page.SizeChanged += OnSizeChanged;
				}
			}
		}

		private static ElementTypes p_types;
		/// <summary>
		/// All available element types
		/// </summary>
		/// <value>The types.</value>
		public static ElementTypes Types {
			get {
				if (p_types == null) {
					p_types = new ElementTypes ();
				}

				return p_types;
			}
		}

		/// <summary>
		/// Create a form element from the specified element name
		/// </summary>
		/// <param name="name">Name.</param>
		public object CreateElement(string name) {
			return CreateElement (name, name);
		}

		/// <summary>
		/// Create a form element of the specified type and assign it the specified identifier
		/// </summary>
		/// <param name="name">Element type name.</param>
		/// <param name="id">Identifier.</param>
		public object CreateElement(string name, string id) {
			// Returns null when the type name is unknown; an empty or null id creates the element
			// without registering an id.
			ElementTypeInfo elementTypeInfo = Types [name];

			if (elementTypeInfo != null) {
				Element element = new Element (elementTypeInfo);
				if (!String.IsNullOrEmpty (id)) {
					element.SetId (this, id);
				}
				return element.Instance;
			}

			return null;
		}

		private Bindings p_bindings;
		/// <summary>
		/// Bindings for this context
		/// </summary>
		/// <value>The bindings.</value>
		public Bindings Bindings {
			get {
				if (p_bindings == null) {
					p_bindings = new Bindings ();
				}

				return p_bindings;
			}
		}

		private ContextUtilities p_utilities;
		/// <summary>
		/// Utilities for this context
		/// </summary>
		/// <value>The utilities.</value>
		public ContextUtilities Utilities {
			get {
				if (p_utilities == null) {
					p_utilities = new ContextUtilities (this);
				}

				return p_utilities;
			}
		}

		private ApplicationProperties p_applicationProperties;
		/// <summary>
		/// Gets the application properties.
		/// </summary>
		/// <value>The application properties.</value>
		public ApplicationProperties ApplicationProperties {
			get {
				if (p_applicationProperties == null) {
					p_applicationProperties = new ApplicationProperties ();
				}

				return p_applicationProperties;
			}
		}

		private PageSize p_pageSize;
		/// <summary>
		/// Gets the Page size.
		/// </summary>
		/// <value>The page size.</value>
		public PageSize PageSize {
			get {
				// Stays null until a page is assigned, so callers reached before that must handle
				// null.
				if (p_pageSize == null && Page != null) {
					p_pageSize = new PageSize (Page);
				}
				return p_pageSize;
			}
		}

		private Elements p_elements;
		/// <summary>
		/// Elements for this context
		/// </summary>
		/// <value>The elements.</value>
		public Elements Elements {
			get {
				if (p_elements == null) {
					p_elements = new Elements ();
				}

				return p_elements;
			}
		}

		private Styles p_styles;
		/// <summary>
		/// Styles for this context
		/// </summary>
		/// <value>The styles.</value>
		public Styles Styles {
			get {
				if (p_styles == null) {
					p_styles = new Styles ();
				}

				return p_styles;
			}
		}

		private ContextScript p_scripting;
		/// <summary>
		/// Scripting context for this context
		/// </summary>
		/// <value>The scripting.</value>
		public ContextScript Scripting {
			get {
				if (p_scripting == null) {
					p_scripting = new ContextScript (this);
				}

				return p_scripting;
			}
		}

		/// <summary>
		/// Set to false to stop caching images loaded from the server. Image caching is enabled by default,
		/// so pages load more quickly, but images generated without a version number in the URL may not
		/// be updated when the page is redisplayed.
		/// </summary>
		/// <value><c>true</c> if caching of images is enabled; otherwise, <c>false</c>.</value>
		public bool ImageCachingEnabled {
			// Inherited from the parent in the constructor, so a change here only affects contexts
			// created afterwards.
			get;
			set;
		} = true;

		/// <summary>
		/// The image cache validity.
		/// Indicates the amount of time that an image might be retrieved from the Cache
		/// object instead of being loaded from the Internet.
		/// </summary>
		/// <value>The image cache validity.</value>
		public TimeSpan ImageCacheValidity {
			get;
			set;
		} = TimeSpan.FromDays (180);

		private ContextProperties p_properties;
		public ContextProperties Properties {
			get {
				if (p_properties == null) {
					p_properties = new ContextProperties (this);
				}

				return p_properties;
			}
		}
			
		private ContextDevice p_device;
		public ContextDevice Device {
			get {
				if (p_device == null) {
					p_device = new ContextDevice ();
				}
				return p_device;
			}
		}

		private Context p_parent;
		public Context Parent {
			get { return p_parent; }
		}

		public APIClient ChildAPIClient;
		private APIClient p_apiClient;
		public APIClient APIClient {
			get { return p_apiClient; }
		}

		private string p_target;
		public string Target {
			get { return p_target; }
		}

		private bool p_modal;
		public bool Modal {
			get { return p_modal; }
		}

		public bool DebugMode = false;

		private FormsUri p_uri;
		public FormsUri Uri {
			get { return p_uri; }
		}

		protected Context p_childContext;
		public Context ChildContext {
			get { return p_childContext; }
		}

		public Context(FormsUri Uri, Context parentContext, APIClient apiClient, string target) {
			p_uri = Uri;
			p_parent = parentContext;
			p_apiClient = apiClient;
			p_target = target;
			// Culture-aware, case-insensitive match, so "_Modal" also counts as modal.
			p_modal = String.Equals (target, "_modal", StringComparison.CurrentCultureIgnoreCase);

			// A new context replaces the parent's ChildContext, so only the most recent child is
			// reachable from the parent.
			if (parentContext != null) {
				parentContext.p_childContext = this;
				// A modal context gets no navigation page from its parent; a non-modal one shares
				// the parent's, assigned through the field so parent bar properties are not
				// replayed.
				if (!p_modal) {
					p_navigationPage = parentContext.NavigationPage;
				}
				ImageCacheValidity = parentContext.ImageCacheValidity;
				ImageCachingEnabled = parentContext.ImageCachingEnabled;
			}
        }

        /// <summary>
        /// Navigate to the specified URL.
        /// </summary>
        /// <returns>The async.</returns>
        /// <param name="href">URL.</param>
        public async Task NavigateAsync (string href) {
			await Navigation.NavigateAsync (this, href, "");
			return;
		}

		/// <summary>
		/// Navigate to the specified URL in the specified target.
		/// </summary>
		/// <returns>The async.</returns>
		/// <param name="href">URL.</param>
		/// <param name="target">Target.</param>
		public async Task NavigateAsync (string href, string target) {
			await Navigation.NavigateAsync (this, href, target);
			return;
		}

		/// <summary>
		/// Navigate to the specified URL with the tap forward animation.
		/// </summary>
		/// <returns>The async.</returns>
		/// <param name="href">URL.</param>
		public async Task TapNavigateAsync (string href) {
			await Navigation.TapNavigateAsync (this, href, "");
		}

		/// <summary>
		/// Navigate to the specified URL in the specified target with the tap forward animation.
		/// </summary>
		/// <returns>The async.</returns>
		/// <param name="href">URL.</param>
		/// <param name="target">Target.</param>
		public async Task TapNavigateAsync (string href, string target) {
			await Navigation.TapNavigateAsync (this, href, target);
			return;
		}

		/// <summary>
		/// Get an element by ID as defined in XML
		/// </summary>
		/// <returns>The element by identifier.</returns>
		/// <param name="id">Identifier.</param>
		public object GetElementById (string id) {
			// Looks the id up twice; a missing id returns null rather than throwing.
			if (this.Elements [id] != null) {
				return this.Elements [id].Instance;
			} else {
				return null;
			}
		}

		private void OnSizeChanged (object sender, EventArgs e) {
			if (p_page != null) {
				this.PageSize.SetSize (p_page.Width, p_page.Height);
			}
		}

		public async Task<bool> SetAppInstanceAsync (string code, bool navigate, bool animated) {
			// The code is stored in preferences only when it resolves, so an unknown code leaves
			// the saved organisation unchanged and returns false.
			AppInstanceUrl appInstanceUrl = await AppInstanceUtilities.GetAppInstanceUrlAsync (code);
			if (appInstanceUrl != null) {
				UserPreferences userPreferences = new UserPreferences ();
				userPreferences.SetValueCommit ("OrganizationCode", code);
				return await SetAppInstanceAsync (appInstanceUrl, navigate, animated);
			}
			return false;
		}

		public async Task<bool> SetAppInstanceAsync(AppInstanceUrl appInstanceUrl, bool navigate, bool animated) {
			// ChildAPIClient is replaced even when navigate is false; this context's own APIClient
			// is untouched.
			ChildAPIClient = AppInstanceUtilities.GetAppInstanceAPIClient(appInstanceUrl);

			bool result = true;

			if (navigate) {
				string href = appInstanceUrl.DefaultUrl;
				Context newContext = await Navigation.NavigateAsync (this, href, "_root", animated);
				// Reports failure when navigation hands back this same context rather than a new
				// root.
				result = newContext != this;
			}

			return result;
		}

        public void SetColors() {
            try {
                NavigationPage navigationPage = p_navigationPage;
                Page page = p_page;
                if (navigationPage != null && page != null) {
                    bool applyColors = false;
                    // On Android colours apply only while this page, or its child's page, is on
                    // top, so a background context does not recolour the bar; other platforms
                    // always apply.
                    if (Xamarin.Forms.Device.OS == TargetPlatform.Android) {
                        Page currentPage = navigationPage.CurrentPage;
                        if (currentPage == page) {
                            applyColors = true;
                        } else if (p_childContext != null && p_childContext.Page == currentPage) {
                            applyColors = true;
                        } else {
                            applyColors = false;
                        }
                    } else {
                        applyColors = true;
                    }

                    if (applyColors) {
                        StatusBar statusBar = new StatusBar ();

                        // The bar and status bar use fixed colours here, overriding any
                        // barbackgroundcolor or bartintcolor property; errors are swallowed.
                        if (!String.IsNullOrEmpty ("#FF8500")) {
                            navigationPage.BarBackgroundColor = Color.FromHex ("#FF8500");
                            statusBar.SetBackgroundColor (navigationPage.BarBackgroundColor);
                        }

                        if (!String.IsNullOrEmpty ("#000000")) {
                            navigationPage.BarTextColor = Color.FromHex ("#000000");
                            statusBar.SetTextColor (navigationPage.BarTextColor);
                        }

                    }
                }

            } catch {
            }
        }
    }
}
