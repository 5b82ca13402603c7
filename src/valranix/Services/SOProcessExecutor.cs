using log4net;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace valranix.Services
{
    /// <summary>
    /// Runs an operating-system command (a program or script found on the PATH, or a full path) with
    /// System.Diagnostics.Process and hands back what it printed.
    /// </summary>
    public class SOProcessExecutor
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Runs <paramref name="command"/> with <paramref name="arguments"/>.
        /// </summary>
        /// <param name="command">program or script to run</param>
        /// <param name="arguments">its arguments in one string; words split at blanks, kept together inside
        /// single or double quotes (no shell is involved)</param>
        /// <param name="waitForExit">true: wait until the command ends and return its standard output followed
        /// by its error output; false: start it, leave it running and return ""</param>
        /// <param name="workingDirectory">folder to run it in (a path string or a DirectoryInfo); null: the
        /// program's current folder</param>
        /// <param name="throwOnError">true: a command that cannot be started is thrown to the caller;
        /// false: it is logged and "" is returned</param>
        /// <returns>what the command printed; "" when it printed nothing, was not waited for or could not be
        /// started (never null)</returns>
        public string execute(string command, string arguments, bool waitForExit, object workingDirectory = null, bool throwOnError = false)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                log.Error("No command given to run");
                if (throwOnError)
                {
                    throw new ArgumentException("No command given to run", nameof(command));
                }
                return "";
            }

            ProcessStartInfo startInfo = new ProcessStartInfo(command);
            foreach (string argument in SplitArguments(arguments))
            {
                // ArgumentList hands each word to the program as it is, with no platform quoting
                // to get right.
                startInfo.ArgumentList.Add(argument);
            }
            // Must be false to redirect the streams and to keep a shell out of it.
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            // When not waited for, the command inherits this process's output and error, so no
            // unread pipe can fill and block it.
            startInfo.RedirectStandardOutput = waitForExit;
            startInfo.RedirectStandardError = waitForExit;

            string folder = WorkingDirectoryOf(workingDirectory);
            if (folder != null)
            {
                startInfo.WorkingDirectory = folder;
            }

            // Used only in log lines; holds the argument text as given, not the split words.
            string commandLine = command + (string.IsNullOrEmpty(arguments) ? "" : " " + arguments);

            try
            {
                using (Process process = new Process())
                {
                    process.StartInfo = startInfo;
                    log.Debug("Running command: " + commandLine + (folder != null ? " in " + folder : ""));
                    process.Start();

                    // The Process object is disposed on return, but the started program keeps
                    // running.
                    if (!waitForExit)
                    {
                        log.Debug("Command started, not waited for: " + commandLine + " (pid " + process.Id + ")");
                        return "";
                    }

                    // Both streams are read at once, before waiting. Waiting first, or reading one
                    // stream and then the other, can hang once a full pipe blocks the command.
                    Task<string> output = process.StandardOutput.ReadToEndAsync();
                    Task<string> error = process.StandardError.ReadToEndAsync();
                    process.WaitForExit();

                    // Output then errors, with nothing between: "ok\n" and "warn\n" give
                    // "ok\nwarn\n".
                    StringBuilder result = new StringBuilder(output.Result);
                    result.Append(error.Result);

                    // A non-zero exit is only logged; the caller gets the text all the same.
                    if (process.ExitCode != 0)
                    {
                        log.Warn("Command " + commandLine + " ended with exit code " + process.ExitCode + ": " + error.Result.Trim());
                    }
                    else
                    {
                        log.Debug("Command " + commandLine + " ended");
                    }
                    return result.ToString();
                }
            }
            catch (Win32Exception e)
            {
                // The program is not installed here (not on the PATH, not executable) or the folder is missing.
                log.Error("Command " + command + " could not be run (absent or not executable here): " + e.Message);
                if (throwOnError)
                {
                    throw;
                }
                return "";
            }
            catch (Exception e)
            {
                log.Error("Command " + commandLine + " failed: " + e);
                if (throwOnError)
                {
                    throw;
                }
                return "";
            }
        }

        /// <summary>
        /// Any other object is used by its ToString(); a blank path means the current folder.
        /// </summary>
        private static string WorkingDirectoryOf(object workingDirectory)
        {
            if (workingDirectory == null)
            {
                return null;
            }
            DirectoryInfo directory = workingDirectory as DirectoryInfo;
            string path = directory != null ? directory.FullName : workingDirectory.ToString();
            return string.IsNullOrWhiteSpace(path) ? null : path;
        }

        /// <summary>
        /// Splits an argument string into words: blanks separate words, text inside '...' or "..." stays one
        /// word (without the quotes), a backslash keeps the next character inside double quotes.
        /// </summary>
        private static List<string> SplitArguments(string arguments)
        {
            // Example: x "a b" 'c d'e gives the words x, a b and c de.
            List<string> words = new List<string>();
            if (string.IsNullOrEmpty(arguments))
            {
                return words;
            }

            StringBuilder word = new StringBuilder();
            bool inWord = false;
            char quote = '\0';
            for (int i = 0; i < arguments.Length; i++)
            {
                char c = arguments[i];
                // Inside quotes only the same quote closes them; the other kind stays as text.
                if (quote != '\0')
                {
                    if (c == quote)
                    {
                        quote = '\0';
                    }
                    else if (quote == '"' && c == '\\' && i + 1 < arguments.Length
                             && (arguments[i + 1] == '"' || arguments[i + 1] == '\\'))
                    {
                        // Inside double quotes, \" and \\ give " and \. Other backslashes, and all
                        // backslashes inside single quotes, stay as they are.
                        word.Append(arguments[++i]);
                    }
                    else
                    {
                        word.Append(c);
                    }
                }
                else if (c == '\'' || c == '"')
                {
                    quote = c;
                    // Marks a word even if the quotes stay empty, so "" gives one empty argument.
                    inWord = true;
                }
                else if (char.IsWhiteSpace(c))
                {
                    if (inWord)
                    {
                        words.Add(word.ToString());
                        word.Clear();
                        inWord = false;
                    }
                }
                else
                {
                    word.Append(c);
                    inWord = true;
                }
            }
            // An unclosed quote runs to the end and still makes a word.
            if (inWord)
            {
                words.Add(word.ToString());
            }
            return words;
        }
    }
}
