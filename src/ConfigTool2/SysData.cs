/*
 * Keeps process-wide settings in static fields. InitConfig must run first: it replaces configMap
 * with the key=value pairs of config/config.ini and reads the WebSocket address and port from it,
 * with the current values as fallbacks.
 */
using MyTool;
using System.Collections.Generic;

namespace ConfigTool2
{
    class SysData
    {
        public static Dictionary<string, string> configMap = new Dictionary<string, string>();

        public static string websocketIp = "127.0.0.1";

        public static int websocketPort = 8011;

        public static bool closeConnectWeb = true;

        public static void InitConfig()
        {
            configMap = MyTool.MyFile.ReadKeyValuesFromConfig("config/config.ini");
            websocketPort = MyTools.GetDictionaryIntValue(configMap, "WebSocketPort", websocketPort);
            websocketIp = MyTools.GetDictionaryValue(configMap, "WebSocketIp", websocketIp);
            // Only the exact text true sets it, so True gives false.
            closeConnectWeb = MyTools.GetDictionaryValue(configMap, "CloseConnectWeb")=="true";
        }

        public static bool UseBrowserSocket()
        {
            return MyTools.IsDictionaryValueEqual(configMap, "UseBrowser", "true");
        }
    }
}
