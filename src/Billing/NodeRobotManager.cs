/*
 * Starts a Node.js script as a separate process to make an adjustment, passing a username,
 * password, numeric identifier and amount on its command line. Adjust builds the argument string
 * through QuoteArgument, starts node.exe in the script's folder, and disposes the process handle
 * without waiting for it to finish.
 */
using System.Diagnostics;
using System.Text;

namespace Billing
{
    public static class NodeRobotManager
    {
        const string nodePath = @"c:\kdcdata\nodejs";

        public static void Adjust(string username, string password, ulong icn, float amount)
        {
            var args = string.Format("{0} --harmony -username {1} -password {2} -adjust {3} -amount {4}", QuoteArgument(nodePath + "\\mmisrobot.js"), QuoteArgument(username), QuoteArgument(password), icn, amount);
            var p = new Process();
            p.StartInfo.FileName = "node.exe";
            p.StartInfo.WorkingDirectory = nodePath;
            p.StartInfo.Arguments = args;
            p.Start();
            p.Dispose();
        }

        /// <summary>
        /// Wraps a value in double quotes so it reaches the child as one argument. Backslashes are
        /// counted and written only once the next character is known: before a quote they are
        /// doubled plus one, before other characters they stay as they are, and at the end they are
        /// doubled. For example, a"b becomes "a\"b" and dir\ becomes "dir\\". Null gives "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            var sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (var ch in value ?? string.Empty)
            {
                if (ch == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (ch == '"')
                    sb.Append('\\', backslashes * 2 + 1);
                else
                    sb.Append('\\', backslashes);
                backslashes = 0;
                sb.Append(ch);
            }
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }
    }
}
