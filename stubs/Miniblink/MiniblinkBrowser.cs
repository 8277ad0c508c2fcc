// Stand-in for the Miniblink browser control (Windows-only, not to be had here). It renders
// nothing: it keeps the address and the registered object and writes each call to the console.
using System;
using System.Windows.Forms;

namespace Miniblink
{
    /// <summary>
    /// Marks a method that the page may call.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class JsFuncAttribute : Attribute
    {
    }

    public class MiniblinkBrowser : Control
    {
        public string Uri { get; private set; }

        public object JsFuncObject { get; private set; }

        public void LoadUri(string uri)
        {
            Uri = uri;
            Console.WriteLine("Miniblink LoadUri: " + uri);
        }

        public void RegisterJsFunc(object obj)
        {
            JsFuncObject = obj;
            foreach (var method in obj.GetType().GetMethods())
            {
                if (method.IsDefined(typeof(JsFuncAttribute), true))
                {
                    Console.WriteLine("Miniblink RegisterJsFunc: " + method.Name);
                }
            }
        }

        public object CallJsFunc(string name, params object[] args)
        {
            Console.WriteLine("Miniblink CallJsFunc: " + name + "(" + string.Join(", ", args) + ")");
            return null;
        }

        public void ShowDevTools()
        {
            Console.WriteLine("Miniblink ShowDevTools");
        }
    }
}
