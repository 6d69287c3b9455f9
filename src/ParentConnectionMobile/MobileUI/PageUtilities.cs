/*
 * Turns server responses into Xamarin.Forms pages and views. A URL is fetched through the
 * context's API client, the response bytes are parsed as XML, and the root element goes to
 * Element.CreateElement, whose Instance becomes the result. Pages also take the response's image
 * cache settings, follow a redirect root element, and run the context's on-load scripts before
 * receiving the context. Views skip all three steps.
 */
using Xamarin.Forms;
using System;
using System.Threading.Tasks;
using System.Xml;
using Galmeza.WebAPIClient;

namespace ParentConnectionMobile.MobileUI
{
    public static class PageUtilities
    {
        public async static Task<Page> GetPageAsync(Context context, string url)
        {
            CachedHttpResponse res = await context.APIClient.GetAsync(url);
            return await GetPageAsync(context, url, res);
        }

        /// <summary>
        /// The image cache settings are copied to the context before the page is built from the
        /// XML; this step is skipped when context is null.
        /// </summary>
        public async static Task<Page> GetPageAsync(Context context, string url, CachedHttpResponse response)
        {
            XmlDocument doc = GetResponseXml(response);
            if (context != null)
            {
                context.ImageCacheValidity = response.ImageCacheValidity;
                context.ImageCachingEnabled = response.ImageCachingEnabled;
            }
            XmlElement documentElement = doc.DocumentElement;
            return await GetPageAsync(context, url, documentElement);
        }

        public static XmlDocument GetResponseXml(CachedHttpResponse response)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, external DTDs and entities referenced by the response are not
            // fetched while loading.
            doc.XmlResolver = null;
            // Loading from the raw bytes lets XmlDocument detect the encoding from the byte order
            // mark or the XML declaration.
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream(response.ResponseData))
            {
                doc.Load(stream);
            }
            return doc;
        }

        public async static Task<Page> GetPageAsync(Context context, string url, XmlNode node)
        {
            // A root element named redirect, in any letter case, makes its text the next URL to
            // fetch. That response is processed the same way, so chains of redirects are followed.
            if (node.Name.ToLower() == "redirect")
            {
                return await GetPageAsync(context, node.InnerText);
            }
            else
            {
                Element pageElement = Element.CreateElement(context, node);
                if (pageElement != null)
                {
                    // On-load scripts run after the element tree is built and before the page
                    // receives its context.
                    await context.Scripting.OnLoadScripts.ExecuteAsync();

                    // The cast throws InvalidCastException if the created instance is not a Page.
                    Page page = (Page)pageElement.Instance;
                    if (page is IReceivesContext)
                    {
                        await ((IReceivesContext)page).SetContextAsync(context);
                    }
                    return page;
                }
                else
                {
                    // Null when CreateElement produces no element for the node.
                    return null;
                }
            }
        }

        public async static Task<View> GetViewAsync(Context context, string url)
        {
            CachedHttpResponse res = await context.APIClient.GetAsync(url);
            return await GetViewAsync(context, res);
        }

        public async static Task<View> GetViewAsync(Context context, CachedHttpResponse response)
        {
            XmlDocument doc = GetResponseXml(response);
            XmlElement documentElement = doc.DocumentElement;
            return await GetViewAsync(context, documentElement);
        }

        /// <summary>
        /// Unlike the page path, this does no redirect handling and runs no on-load scripts. A null
        /// element gives null, and an instance that is not a View throws on the cast.
        /// </summary>
        public async static Task<View> GetViewAsync(Context context, XmlNode node)
        {
            Element viewElement = Element.CreateElement(context, node);
            if (viewElement != null)
            {
                View view = (View)viewElement.Instance;
                if (view is IReceivesContext)
                {
                    await ((IReceivesContext)view).SetContextAsync(context);
                }
                return view;
            }
            else
            {
                return null;
            }
        }
    }
}
