using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace RalraNor
{
    static class Program
    {
        /// <summary>
        /// "/common" chooses the machine-wide file; without it, the per-user file is edited.
        /// </summary>
        [STAThread]
        static void Main(String[] args)
        {
            bool bCommonFile = args.Contains("/common", StringComparer.OrdinalIgnoreCase);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            ConfigFileParser configParser = new ConfigFileParser();

            try
            {
                bool bLoaded = bCommonFile ? configParser.ParseCommonConfigFile() : configParser.ParseUserConfigFile();

                // The parser has already shown its message.
                if (!bLoaded)
                {
                    return;
                }
            }
            catch (FileNotFoundException)
            {
                // The machine-wide file is missing or empty: the window opens on the current
                // values, and saving creates the file.
            }

            Application.Run(new ConfigForm(configParser, bCommonFile));
        }
    }
}
