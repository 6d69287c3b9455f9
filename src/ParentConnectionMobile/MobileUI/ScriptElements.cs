/*
 * Holds scripts bound to one ContextScript and runs them in order. Inline elements keep their
 * script text, while external elements keep a URL and fetch the text on first run. Both keep the
 * sender and event arguments captured when they were added. ScriptElements.ExecuteAsync awaits
 * each element in insertion order, and each element passes its text to
 * ContextScript.ExecuteScript. The overload with sender and event arguments is chosen whenever
 * either of them is non-null. ScriptResult carries a success flag, an error message and a result
 * value.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jint;

namespace ParentConnectionMobile.MobileUI
{
    //--------------------------------------------------------------------------------
    //
    // ScriptResult
    //
    //--------------------------------------------------------------------------------
    public class ScriptResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public object Result { get; set; }

        public ScriptResult(bool success, string errorMessage, object result)
        {
            Success = success;
            ErrorMessage = errorMessage;
            Result = result;
        }

        /// <summary>
        /// Keeps only the exception's message; Success is false and Result is null.
        /// </summary>
        public ScriptResult(Exception ex)
        {
            Success = false;
            ErrorMessage = ex.Message;
            Result = null;
        }
    }

    //--------------------------------------------------------------------------------
    //
    // ScriptElementBase
    //
    //--------------------------------------------------------------------------------
    public abstract class ScriptElementBase
    {
        /// <summary>
        /// The list awaits each call before starting the next element.
        /// </summary>
        public abstract Task ExecuteAsync();
    }

    //--------------------------------------------------------------------------------
    //
    // InlineScriptElement
    //
    //--------------------------------------------------------------------------------
    public class InlineScriptElement : ScriptElementBase
    {
        private ContextScript p_contextScript;
        private string p_scriptContent;
        // The following are sender and e from an event handler or whatever type of event is occurring in the context of execution
        private object p_sender;
        private object p_e;

        public InlineScriptElement(ContextScript contextScript, string scriptContent, object sender, object e)
        {
            p_contextScript = contextScript;
            p_scriptContent = scriptContent;
            p_sender = sender;
            p_e = e;
        }

        public async override Task ExecuteAsync()
        {
            // Blank or whitespace-only content is skipped without calling ContextScript.
            if (!string.IsNullOrWhiteSpace(p_scriptContent))
            {
                // The overload with sender and e is used when either one is set, even if the other
                // is null.
                if (p_sender == null && p_e == null)
                {
                    p_contextScript.ExecuteScript(p_scriptContent);
                }
                else
                {
                    p_contextScript.ExecuteScript(p_scriptContent, p_sender, p_e);
                }
            }
            // The script runs synchronously, so the returned task is already complete.
            await Task.FromResult(0);
        }
    }

    //--------------------------------------------------------------------------------
    //
    // ExternalScriptElement
    //
    //--------------------------------------------------------------------------------
    public class ExternalScriptElement : ScriptElementBase
    {
        private ContextScript p_contextScript;
        private string p_url;
        private string p_scriptContent;
        /// <summary>
        /// Stays false until a fetch returns, so a fetch that throws is tried again on the next
        /// ExecuteAsync.
        /// </summary>
        private bool p_initialized = false;
        // The following are sender and e from an event handler or whatever type of event is occurring in the context of execution
        private object p_sender;
        private object p_e;

        public ExternalScriptElement(ContextScript contextScript, string url, object sender, object e)
        {
            p_contextScript = contextScript;
            p_url = url;
            p_sender = sender;
            p_e = e;
        }

        public override async Task ExecuteAsync()
        {
            // If we have not yet been initialized then we need to get our content.  If we HAVE been intialized, then this call is cheap.
            if (!p_initialized)
            {
                // Content is fetched on the first run and reused afterwards. A blank result is
                // kept too, so later runs neither fetch again nor execute anything.
                p_scriptContent = await p_contextScript.GetExternalScriptContentAsync(p_url);
                p_initialized = true;
            }
            if (!string.IsNullOrWhiteSpace(p_scriptContent))
            {
                if (p_sender == null && p_e == null)
                {
                    p_contextScript.ExecuteScript(p_scriptContent);
                }
                else
                {
                    p_contextScript.ExecuteScript(p_scriptContent, p_sender, p_e);
                }
            }
        }
    }

    //--------------------------------------------------------------------------------
    //
    // ScriptElements
    //
    //--------------------------------------------------------------------------------
    public class ScriptElements : List<ScriptElementBase>
    {
        // This is the only private variable we need.
        private ContextScript p_contextScript;

        public ScriptElements(ContextScript contextScript) 
        {
            p_contextScript = contextScript;
        }

        /// <summary>
        /// The sender and e given here are stored in the element and passed to the script on every
        /// run.
        /// </summary>
        public void AddInlineScript(string script, object sender, object e)
        {
            InlineScriptElement inlineScriptElement = new InlineScriptElement(p_contextScript, script, sender, e);
            Add(inlineScriptElement);
        }

        public void AddExternalScript(string url, object sender, object e)
        {
            ExternalScriptElement externalScriptElement = new ExternalScriptElement(p_contextScript, url, sender, e);
            Add(externalScriptElement);
        }

        /// <summary>
        /// Elements run one at a time in the order they were added. An exception from one
        /// propagates, and the remaining elements do not run.
        /// </summary>
        public async Task ExecuteAsync()
        {
            foreach (ScriptElementBase scriptElement in this)
            {
                await scriptElement.ExecuteAsync();
            }
        }
    }
}
