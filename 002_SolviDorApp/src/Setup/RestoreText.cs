using SolviDor.Core.Setup;
using System.Collections.Generic;

namespace SolviDor.App.Setup
{
    // The restore text for the start-up task and File Explorer entry that setup removed: the
    // commands that put each back, the note written beside the saved files, and the log lines.
    internal sealed class RestoreText : SolviDor.Core.Setup.IRestoreText
    {
        public string TaskCommand(string taskName, string taskXmlPath)
        {
            return "schtasks /create /xml \"" + taskXmlPath + "\" /tn \"" + taskName + "\"";
        }

        public string KeyCommand(string keyRegPath)
        {
            return "reg import \"" + keyRegPath + "\"";
        }

        // One block per receipt that exists - start-up task, then File Explorer entry - after
        // the common introduction.
        public string RestoreFile(string taskName, string taskXmlPath, string keyRegPath)
        {
            List<string> lines = new List<string>
            {
                "SolviDor setup saved these files before it removed the earlier PowerShell beta's "
                + "start-up task and its File Explorer entry.",
                "If you ever want the beta's task or entry back, open a Command Prompt and run "
                + "the lines below that apply. Nothing else was removed.",
                ""
            };
            // A null path means that receipt was not saved, so its block is left out.
            if (taskXmlPath != null)
            {
                lines.Add("The start-up task:");
                lines.Add(TaskCommand(taskName, taskXmlPath));
                lines.Add("");
            }
            if (keyRegPath != null)
            {
                lines.Add("The File Explorer entry:");
                lines.Add(KeyCommand(keyRegPath));
                lines.Add("");
            }
            // CRLF line endings keep the note readable in Notepad on Windows.
            return string.Join("\r\n", lines);
        }

        // The log lines, one per receipt that exists.
        public IReadOnlyList<string> LogLines(string taskName, string taskXmlPath, string keyRegPath)
        {
            List<string> lines = new List<string>();
            // The task and entry lines appear in the same order as in the restore file.
            if (taskXmlPath != null)
            {
                lines.Add("migration: to restore the beta's task run: " + TaskCommand(taskName, taskXmlPath));
            }
            if (keyRegPath != null)
            {
                lines.Add("migration: to restore the beta's File Explorer entry run: "
                    + KeyCommand(keyRegPath));
            }
            return lines;
        }

        public string RunValueLogLine(string runRegPath)
        {
            // This line reuses KeyCommand, since the earlier Run value is also saved as a .reg
            // file.
            return "migration: to restore the earlier start-at-sign-in entry run: "
                 + KeyCommand(runRegPath);
        }
    }
}
