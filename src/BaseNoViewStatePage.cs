/*
 * Keeps a page's view state on the server and sends the client only a key for it. On save, the
 * state is serialized, optionally gzip-compressed and stored, either in a per-session list or in
 * the database through Util, and the key goes out in the hidden field __VSTATE. On load, that key
 * is read back and split into address, path and timestamp. The address and path must match the
 * current request before the stored bytes are found, decompressed if set, and deserialized.
 * Storage mode and compression are read from configuration on every request, so save and load must
 * see the same settings.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.IO;
using System.Web.UI.WebControls;

namespace PeldaVel.Biz.UI.ViewStateEliminator
{
    public class BaseNoViewStatePage : Page
    {
        /// <summary>
        /// Each entry pairs the key string sent to the client with the stored base64 state.
        /// </summary>
        private List<KeyValuePair<string, string>> ViewStateInSession
        {
            get
            {
               // Created on first use in each session. Each save appends one entry, and only the
               // newest nine are kept.
               if (Session["ViewStateInSession"] == null)
                   Session["ViewStateInSession"] = new List<KeyValuePair<string, string>>();

               return (List<KeyValuePair<string, string>>)Session["ViewStateInSession"];
            }
        }
        protected override object LoadPageStateFromPersistenceMedium()
        {
            object viewState;

            string receivedViewStateIndex = Request.Form["__VSTATE"];
            // The parts are client address, page path and timestamp; the timestamp only locates
            // the entry and is not checked by ValidateKey.
            string[] keyParts = receivedViewStateIndex.Split('@');
            byte[] viewStateBytes = null;

            if (Util.ValidateKey(this.Context, keyParts[0], keyParts[1]))
            {
                // Any mode text other than "database" uses the session list.
                switch(Util.GetMode().ToLower())
                {

                    case"session":
                    default:

                        string viewStateBase64 = "";

                        // The loop does not stop at a match, so the last match wins; if nothing
                        // matches, the empty string decodes to zero bytes.
                        foreach (KeyValuePair<string, string> k in ViewStateInSession)
                        {
                           if (k.Key.Equals(receivedViewStateIndex))
                           {
                              viewStateBase64 = k.Value;
                           }
                        }

                        viewStateBytes = Convert.FromBase64String(viewStateBase64);

                        break;

                    case"database":
                        viewStateBytes = Convert.FromBase64String(Util.GetViewState(keyParts[0],keyParts[1],DateTime.Parse(keyParts[2])));

                        break;
                }

                // The bytes must have been compressed on save for this to succeed, so the setting
                // has to match the one in force then.
                if (Util.UseCompression())
                {
                    viewStateBytes = Util.Decompress(viewStateBytes);
                }

                LosFormatter losFormatter = new LosFormatter();

                // LosFormatter reads base64 text, so the raw bytes are encoded again before
                // deserializing.
                viewState = losFormatter.Deserialize(Convert.ToBase64String(viewStateBytes));
            }
            else
                throw new Exception("VIEWSTATECOMPROMISED");

            return viewState;
        }

        protected override void SavePageStateToPersistenceMedium(object viewState)
        {
            LosFormatter losFormatter = new LosFormatter();

            StringWriter sw = new StringWriter();

            losFormatter.Serialize(sw, viewState);

            string viewStateString = sw.ToString();

            // LosFormatter writes base64 text; decoding it gives the raw bytes, so compression
            // works on bytes rather than text.
            byte[] viewStateBytes = Convert.FromBase64String(viewStateString);

            if (Util.UseCompression())
            {
                viewStateBytes = Util.Compress(viewStateBytes);
            }

            string viewStateBase64 = Convert.ToBase64String(viewStateBytes);
            
            //get the page's path, without the query
            //so www.test.com/folder/default.aspx?param=true
            //   o                                          v
            //   l                                          l
            //   n                                          n
            //   y                                          l
            //   V                                          v
            //www.test.com/folder/default.aspx 
            string url = this.Context.Request.FilePath;
            string viewStateIndex = "";
            switch (Util.GetMode().ToLower())
            {
                case "session":
                default:

                    // The key keeps time to the tick, so two saves of one page from one address
                    // get two keys.
                    viewStateIndex = Request.UserHostAddress + '@' + url + '@' + DateTime.Now.ToString("o");

                    KeyValuePair<string, string> p = new KeyValuePair<string, string>(viewStateIndex, viewStateBase64);

                    ViewStateInSession.Add(p);

                    // Entries are appended in order, so index 0 is the oldest; a posted key for a
                    // dropped entry is no longer found on load.
                    if (ViewStateInSession.Count > 9)
                        ViewStateInSession.RemoveAt(0);

                    break;
                
                case "database":

                    // The database path returns a key in the same address@path@timestamp form that
                    // load splits.
                    viewStateIndex = Util.AddViewState(Request.UserHostAddress, url, DateTime.Now, viewStateBase64);
                    
                    break;

            }
            
            // Only the key reaches the client, and load reads it back from this field.
            this.ClientScript.RegisterHiddenField("__VSTATE", viewStateIndex);
        }
    }
}
