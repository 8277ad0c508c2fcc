/*
 * String constants shared by the tool: command reply texts, config-relative page and script paths,
 * file extensions and a name prefix.
 */
namespace ConfigTool2
{
    class Strings
    {
        public const string CMD_OK = "CMD OK";
        public const string CMD_ERR = "CMD ERR";

        public const string PATH_PAGES = "config/pages";

        public const string EXTENSION_JS = ".js";

        public const string EXTENSION_TXT = ".txt";

        public const string PATH_PAGELOADER = "config/js/pageloader.js";

        public const string FILE_SAVEWHEAD = "RTU_";
    }
}
