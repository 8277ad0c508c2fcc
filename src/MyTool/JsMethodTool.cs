/*
 * Bridges named calls between a hosted web page and C# handlers. ExecuteJsMethod looks a name up
 * in JsMethodMap and runs its handler. InvokeWebJsMethod calls a script function in whichever
 * browser control was passed to the constructor. A help handler is registered at construction and
 * replies with the list of registered names.
 */
using Miniblink;
using MyTool;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace MyTool
{
    class JsMethodTool
    {
        private WebBrowser wb = null;

        private MiniblinkBrowser blink;

       public delegate void JsMethodHandler(string msg,string successMethod,string errorMethod);

       public Dictionary<string, JsMethodHandler> JsMethodMap = new Dictionary<string, JsMethodHandler>();
        /// <summary>
        /// Only the exact types WebBrowser or MiniblinkBrowser are recognised; a subclass or any
        /// other object leaves both fields null, so page calls do nothing.
        /// </summary>
        public JsMethodTool(Object web) {
            if (web.GetType() == typeof(WebBrowser)) {
                wb = (WebBrowser)web;
            }
            else if (web.GetType() == typeof(MiniblinkBrowser)) {
                blink = (MiniblinkBrowser)web;
            }
            JsMethodMap.Add("help", help);
        }

        public void AddMethod(string name,JsMethodHandler method) {
            MyTools.AddDictonaryValue(JsMethodMap, name, method);
        }

        /// <summary>
        /// For an unknown name, a WebBrowser page gets ShowException with the name, while a
        /// Miniblink page gets an alert of data.
        /// </summary>
        public void ExecuteJsMethod(string method, string data, string successMethod=null, string errorMethod=null) {
            if (JsMethodMap.ContainsKey(method)) {
                JsMethodMap[method](data, successMethod, errorMethod);
            }
            else
            {
                if (wb != null) { 
                    wb.Document.InvokeScript("ShowException", new object[] { "No method " + method });
                }
                if (blink != null)
                {
                    blink.CallJsFunc("alert",new object[] { data });
                }
            }
        }

        public void InvokeWebJsMethod(string method,string data) {
            if (!string.IsNullOrEmpty(method))
            {
                if (wb != null)
                    wb.Document.InvokeScript(method, new object[] { data });
                if (blink != null)
                    blink.CallJsFunc(method,new object[] { data });
            }
        }

        /// <summary>
        /// E.g. keys help and save give {"method":["help","save"]}.
        /// </summary>
        public string GetMethodNames()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            sb.Append("\"method\":[");
            int i = 0;
            foreach (var item in JsMethodMap.Keys)
            {
                if (i++ != 0) sb.Append(",");
                sb.Append("\"");
                sb.Append(item);
                sb.Append("\"");
            }
            sb.Append("]}");
            return sb.ToString();
        }

        public void help(string data,string successMethod=null, string errorMethod=null)
        {
            // Without a success callback the list goes to alert.
            InvokeWebJsMethod(successMethod??"alert",GetMethodNames());
        }
    }
}
