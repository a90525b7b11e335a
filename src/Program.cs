/*
 * Extracts files from a GMAD archive, either through the GUI or, when -nogui is given, as a
 * console tool. Main sets the console title first, then either hides the console window (found by
 * that title) and runs App, or reads the other switches and calls GmadArchive.Extract. While
 * extracting, the FileExtracting handler checks each file name against the filter list and sets
 * Cancel on files that match no filter. The argument helpers all go through
 * GetCommandLineArgument, which rescans Environment.GetCommandLineArgs on every call.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Morten.Gmod.Gmad;

namespace GmadExtractor
{
    internal class Program
    {
        /// <summary>
        /// FindWindow is called with a null class name, so it matches a window by its title alone.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr FindWindow(string className, string windowName);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr handle, int show);

        [STAThread]
        private static void Main()
        {
            string name = Application.ProductName;
            string version = "v" + Application.ProductVersion;

            string appTitle = name + " " + version;
            // The title has to be set here because SetConsoleVisibility finds the console window
            // by this exact title.
            Console.Title = appTitle;
            Console.WriteLine(appTitle);

            // Without -nogui, every other switch is ignored.
            bool cliMode = IsCommandLineArgumentDefined("nogui");
            if (!cliMode)
            {
                SetConsoleVisibility(false);
                RunApplication();
                return;
            }

            Console.WriteLine();

            // A bare "-archive" with no "=PATH" also yields null here, so it prints the usage text
            // too.
            string archive = GetCommandLineArgumentString("archive");
            if (archive == null)
            {
                Console.WriteLine("Supported arguments:");
                Console.WriteLine("\t-nogui\t\t\tEnables the command line interface instead of the GUI interface. (Must be specified to allow any other argument)");
                Console.WriteLine("\t-archive=PATH\t\tSpecifies the path to the .gm file to extract.");
                Console.WriteLine("\t-out=PATH\t\tSpecifies the path to the output folder.");
                Console.WriteLine("\t-filter=FILTER\t\tOnly extracts files with the specified file names: Eg. filter=lol.png;*.lua (Does only support initial and ending wildcards)");
                Console.WriteLine("\t-nostructure\t\tIgnores the file structure and extracts all files to the root of the output folder.");
                Console.WriteLine();
                Console.WriteLine("Example:");
                Console.WriteLine("\t" + System.IO.Path.GetFileNameWithoutExtension(Application.ExecutablePath) + ".exe -nogui \"-archive=C:\\1337.gm\" \"-out=c:\\extraction_folder\"");
                return;
            }

            bool structure = !IsCommandLineArgumentDefined("nostructure");
            string[] filters = null;

            string filterArgument = GetCommandLineArgumentString("filter");
            if (filterArgument != null)
            {
                // Filters are lowercased to match the lowercased file names, so "Lol.PNG;*.lua"
                // becomes ["lol.png", "*.lua"].
                filters = filterArgument.ToLower().Split(';');
            }

            string output = GetCommandLineArgumentString("out");
            if (output == null)
            {
                // The default output folder is the archive path without its extension, so
                // C:\1337.gm extracts into C:\1337.
                output = System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(archive),
                    System.IO.Path.GetFileNameWithoutExtension(archive)
                );
            }

            if (!System.IO.File.Exists(archive))
            {
                Console.WriteLine("The specified archive does not exist.");
                return;
            }

            try
            {
                if (!System.IO.Directory.Exists(output))
                {
                    System.IO.Directory.CreateDirectory(output);
                }
            }
            catch (Exception e)
            {
                // Only a message is printed here, and extraction is still attempted afterwards.
                Console.WriteLine("Could not create the output directory. " + e.Message);
            }

            GmadArchive gmad = null;

            try
            {
                gmad = new GmadArchive(archive);
                gmad.FileExtracting += (object sender, FileEventArgs e) =>
                {
                    // Uses Write rather than WriteLine so that " OK", " SKIPPED" or " FAIL" ends
                    // up on the same line.
                    Console.Write("Extracting " + e.File + "...");

                    if (filters != null)
                    {
                        // Slashes are turned into backslashes so that GetFileName drops the
                        // folders, so "lua/autorun/A.LUA" is matched as "a.lua".
                        string filename = System.IO.Path.GetFileName(e.File.Name.Replace("/", "\\")).ToLower();
                        bool allowed = false;

                        // The filters are ORed together, so one match is enough to allow the file,
                        // and the loop still checks every filter.
                        foreach (string filter in filters)
                        {
                            bool deny = false;
                            string validator = filter;

                            if (filter.StartsWith("*") || filter.EndsWith("*"))
                            {
                                // Trim removes all leading and trailing asterisks. A lone "*"
                                // becomes "", which Contains accepts for every name.
                                validator = filter.Trim('*');

                                // With wildcards at both ends, the text may stand anywhere in the
                                // name: "*ab*" accepts "abc.lua" and "xaby".
                                if (filter.StartsWith("*") && filter.EndsWith("*"))
                                {
                                    if (!filename.Contains(validator))
                                    {
                                        deny = true;
                                    }
                                }
                                else if (filter.StartsWith("*"))
                                {
                                    // "*.lua" gives ".lua", which must end the name.
                                    if (!filename.EndsWith(validator))
                                    {
                                        deny = true;
                                    }
                                }
                                else if (filter.EndsWith("*"))
                                {
                                    if (!filename.StartsWith(validator))
                                    {
                                        deny = true;
                                    }
                                }
                            }
                            else
                            {
                                // A filter without a wildcard must equal the whole lowercased
                                // name.
                                if (!filename.Equals(filter))
                                {
                                    deny = true;
                                }
                            }

                            if (!deny)
                            {
                                allowed = true;
                            }
                        }

                        if (!allowed)
                        {
                            e.Cancel = true;
                            Console.WriteLine(" SKIPPED");
                        }
                    }
                };
                gmad.FileExtracted += (object sender, FileEventArgs e) =>
                {
                    Console.WriteLine(" OK");
                };
                // The structure flag is false only when -nostructure is present.
                gmad.Extract(output, structure);

                Console.WriteLine("Done!");
            }
            catch (Exception)
            {
                // Any exception from opening or extracting ends up here. " FAIL" is appended to
                // the pending "Extracting" line, and the message is not shown.
                Console.WriteLine(" FAIL");
            }
        }

        private static bool IsCommandLineArgumentDefined(string name)
        {
            return GetCommandLineArgument(name).HasValue;
        }

        /// <summary>
        /// The value is floored before conversion, so "2.9" gives 2 and "-2.1" gives -3. A missing
        /// or unparsable value gives def.
        /// </summary>
        private static int GetCommandLineArgumentInteger(string name, int def)
        {
            return Convert.ToInt32(Math.Floor(GetCommandLineArgumentDouble(name, def)));
        }

        private static double GetCommandLineArgumentDouble(string name, double def)
        {
            string value = GetCommandLineArgumentString(name);

            double result = def;
            // TryParse returns false for null, which covers both an absent switch and a bare
            // switch. Parsing follows the current culture.
            if (!double.TryParse(value, out result))
            {
                result = def;
            }

            return result;
        }

        /// <summary>
        /// Returns def both when the switch is absent and when it is present without an "=" value.
        /// </summary>
        private static string GetCommandLineArgumentString(string name, string def = null)
        {
            var value = GetCommandLineArgument(name);

            if (!value.HasValue)
            {
                return def;
            }

            return value.Value.Value ?? def;
        }

        /// <summary>
        /// Returns null when no argument matches. A bare switch returns a pair with a null Value,
        /// which is why IsCommandLineArgumentDefined can test HasValue for flags.
        /// </summary>
        private static KeyValuePair<string, string>? GetCommandLineArgument(string name)
        {
            // Normalising the name lets callers pass "archive" or "-Archive" alike. Matching
            // ignores case, while values keep their case.
            name = name.ToLower().Trim();

            if (!name.StartsWith("-"))
            {
                name = "-" + name;
            }

            // This array also includes the program path, which matches only if it happens to equal
            // the switch.
            string[] args = Environment.GetCommandLineArgs();

            foreach (string arg in args)
            {
                // An argument with more than one "=" splits into three or more parts and never
                // matches, so "-out=C:\a=b" is ignored.
                string[] pair = arg.Split('=');

                if (pair.Length == 1)
                {
                    if (arg.Trim().ToLower().Equals(name))
                    {
                        return new KeyValuePair<string, string>(arg.Trim(), null);
                    }
                }

                // The first matching argument wins, so later duplicates of the same switch are
                // ignored.
                if (pair.Length == 2 && pair[0].Trim().ToLower().Equals(name))
                {
                    return new KeyValuePair<string, string>(pair[0].Trim(), pair[1].Trim());
                }
            }

            return null;
        }

        private static void RunApplication()
        {
            App app = new App();
            app.InitializeComponent();
            app.Run();
        }

        private static void SetConsoleVisibility(bool visible)
        {
            // A zero handle means no window had this title, and then nothing is changed.
            var handle = FindWindow(null, Console.Title);

            if (handle != IntPtr.Zero)
            {
                // In ShowWindow, 0 hides the window and 1 shows it normally.
                ShowWindow(handle, visible ? 1 : 0);
            }
        }
    }
}
