// Stand-in for the two System.Windows.Forms types the viewer uses, which .NET on Linux does not
// have: OpenFileDialog shows a real file chooser through zenity --file-selection.
using System.Diagnostics;

namespace System.Windows.Forms
{
    public enum DialogResult
    {
        None,
        OK,
        Cancel
    }

    public class OpenFileDialog
    {
        /// <summary>
        /// Windows filter text, pairs of "description|pattern;pattern" joined by "|".
        /// </summary>
        public string Filter = "";
        public string FileName = "";

        public DialogResult ShowDialog()
        {
            ProcessStartInfo info = new ProcessStartInfo("zenity") { RedirectStandardOutput = true };
            info.ArgumentList.Add("--file-selection");
            string[] parts = Filter.Split('|');
            for (int i = 0; i + 1 < parts.Length; i += 2)
            {
                // zenity takes "description | pattern pattern".
                info.ArgumentList.Add("--file-filter=" + parts[i] + " | " + parts[i + 1].Replace(';', ' '));
            }
            using (Process zenity = Process.Start(info))
            {
                string chosen = zenity.StandardOutput.ReadToEnd().TrimEnd('\n');
                zenity.WaitForExit();
                if (zenity.ExitCode != 0 || chosen == "")
                    return DialogResult.Cancel;
                FileName = chosen;
                return DialogResult.OK;
            }
        }
    }
}
