/*
 * Runs element scripts for one Context in a Jint engine that is built on first use and exposes the
 * context, its utilities, a navigator and a log function. Scripts tied to a source object are
 * wrapped once into named functions, cached by their text and invoked with (source, e). Scripts
 * without a source run as plain code and yield their completion value. ProcessElementClick uses
 * this to decide whether a tap navigates.
 */
using System;
using System.Collections;
using System.Xml;
using System.Threading.Tasks;
using Jint;
using Jint.Native.Json;
using Jint.Parser.Ast;
using Jint.Native;
using Jint.Runtime;
using Galmeza.WebAPIClient;


namespace ParentConnectionMobile.MobileUI {
	public class ContextScript {
		/// <summary>
		/// Maps script text to its generated function name; the count at insertion gives each name
		/// a unique suffix.
		/// </summary>
		private Hashtable contextFunctions = new Hashtable ();
		private Object thisLock = new Object ();

		private Engine p_scriptEngine;
		private Context p_context;
		public Context Context {
			get { return p_context; }
		}

		public ContextScript(Context context) {
			p_context = context;
			p_onLoadScript = new ScriptElements (this);
		}

		/// <summary>
		/// Null becomes JS null and a JsValue passes through unchanged; only other objects need the
		/// engine.
		/// </summary>
		public JsValue GetJsValue(Object value) {
			if (value == null) {
				return Null.Instance;
			}

			if (value is JsValue) {
				return (JsValue)value;
			}

			InitScriptEngine ();

			return JsValue.FromObject (p_scriptEngine, value);
		}

		JsonParser p_jsonParser;
		public JsValue ParseJson(string json) {
			InitScriptEngine ();

			if (p_jsonParser == null) {
				p_jsonParser = new JsonParser (p_scriptEngine);
			}

			return p_jsonParser.Parse (json);
		}

		ScriptElements p_onLoadScript;
		public ScriptElements OnLoadScripts {
			get { return p_onLoadScript; }
		}

		/// <summary>
		/// Returns the body only when Content-Type is absent or contains application/javascript in
		/// any case, and the body is not blank; otherwise returns null.
		/// </summary>
		public async Task<String> GetExternalScriptContentAsync(string url) {
			CachedHttpResponse result = await p_context.APIClient.GetAsync (url);
			if (result != null) {
				string contentType = result.GetResponseHeader ("Content-Type");
				if (String.IsNullOrEmpty (contentType) || contentType.ToLower ().Contains ("application/javascript")) {
					string s = result.ResponseString;
					if (!String.IsNullOrWhiteSpace (s)) {
						return s;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// A node with both a src attribute and inline text queues both, the external script first.
		/// </summary>
		public void LoadScriptNode (XmlNode node, object sender, object e) {
	        String src = XmlUtilities.GetAttributeValue (node, "src");
	        if (!String.IsNullOrWhiteSpace (src)) {
	            OnLoadScripts.AddExternalScript (src, sender, e);
	        }

	        String script = node.InnerText;
	        if (!String.IsNullOrWhiteSpace (script)) {
	            OnLoadScripts.AddInlineScript (script, sender, e);
	        }
	    }

		/// <summary>
		/// A handler result of true or false decides the outcome. A null or non-bool result, a
		/// thrown error, or an empty onClick all navigate; for example, onClick "return false"
		/// stops navigation.
		/// </summary>
		public async void ProcessElementClick (Context context, String href, String hrefTarget, String onClick, object thisObj) {
			bool navigate = false;
			if (!String.IsNullOrEmpty (onClick)) {
				try {
					object handlerResult = context.Scripting.EvaluateScript (onClick, thisObj, null);
					if (handlerResult != null && handlerResult is bool) {
						navigate = (bool)handlerResult;
					} else {
						navigate = true;
					}
				} catch {
					navigate = true;
				}
			} else {
				navigate = true;
			}

			if (navigate) {
				await Navigation.TapNavigateAsync (context, href, hrefTarget);
			}
		}

		private bool simulator;

		private void InitScriptEngine() {
			if (p_scriptEngine == null) {
				DeviceInfo deviceInfo = new DeviceInfo ();
				simulator = deviceInfo.IsSimulator ();

				p_scriptEngine = new Engine ();
				p_scriptEngine.SetValue ("context", Context);
				p_scriptEngine.SetValue ("util", Context.Utilities);
				p_scriptEngine.SetValue ("navigator", new Navigator (this.Context));
				p_scriptEngine.SetValue ("log", new Action<object>(Log));
			}
		}

		/// <summary>
		/// On a simulator messages go to the console, otherwise to the API client's debug output;
		/// null is ignored.
		/// </summary>
		private async void Log(object message) {
			if (message != null) {
				string strMessage = message.ToString ();
				if (simulator) {
					Console.WriteLine (strMessage);
				} else {
					await this.p_context.APIClient.DebugOutputAsync (strMessage);
				}
			}
		}

		public Jint.Engine ExecuteScript (string script) {
			if (!String.IsNullOrEmpty (script)) {
				InitScriptEngine ();

				return p_scriptEngine.Execute (script);
			}
			return null;
		}

		/// <summary>
		/// With a source, the wrapped function runs with this set to source, and invoke errors are
		/// reported and give JS null. Without a source, the script runs as written and its
		/// completion value is returned.
		/// </summary>
		public JsValue ExecuteScript (string script, object source, object e) {
			if (source != null) {
				JsValue result;
				if (!String.IsNullOrEmpty (script)) {
					InitScriptEngine ();

					string functionName = GetFunctionName (script);

					try {
						result = p_scriptEngine.Invoke (functionName, source, new object[] { source, e });
					} catch (Exception ex) {
						ErrorReporting.ReportError (p_context.APIClient, "Invoke error", this.Context.Page, ex);
						result = Null.Instance;
					}

					return result;
				} else {
					return Null.Instance;
				}
			} else {
				Engine result = ExecuteScript (script);
				if (result != null) {
					return result.GetCompletionValue ();
				}
				return Null.Instance;
			}
		}

		/// <summary>
		/// The first new script becomes __context_func_0 and the next __context_func_1; repeated
		/// text reuses its name without redefining it. The lock keeps the lookup, count and add
		/// together.
		/// </summary>
		private String GetFunctionName(string script) {
			String functionName;

			lock (thisLock) {
				if (contextFunctions.ContainsKey (script)) {
					functionName = (String)contextFunctions [script];
				} else {
					// wrap the script in a function
					functionName = "__context_func_" + contextFunctions.Count;
					p_scriptEngine.Execute ("function " + functionName + "(source, e){" + script + "}");
					contextFunctions.Add (script, functionName);
				}
			}

			return functionName;
		}

		public Object EvaluateScript(string script) {
			return EvaluateScript (script, null, null);
		}

		/// <summary>
		/// ToObject turns the JS result into a CLR object, with JS null giving null.
		/// </summary>
		public Object EvaluateScript(string script, object sender, Object e) {
			return ExecuteScript (script, sender, e).ToObject ();
		}
	}
}
