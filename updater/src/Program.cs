/*
 * Runs extractor.exe to unpack an archive into an output folder, shows an error box if that fails,
 * then starts pos.exe from the same folder whatever the result. Main stores the archive path,
 * target folder and any further arguments in static fields that StartExtractor and StartPOS read,
 * so Main must set them before either is called.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Windows.Forms;

namespace updater
{
    class Program
    {
        private static string zipPath;
        private static string outputPath;
        private static string additionalArgs;

        static void Main(string[] args)
        {
            // With fewer than two arguments the program exits without extracting or launching
            // anything.
            if (args.Length < 2)
                return;

            zipPath = args[0];
            outputPath = args[1];

            StringBuilder sb = new StringBuilder();
            for (int i = 2; i < args.Length; i++)
            {
                // Each extra argument is quoted and followed by a space, so an argument
                // containing spaces reaches pos.exe as one.
                sb.AppendFormat("\"{0}\" ", args[i]);
            }

            additionalArgs = sb.ToString();

            System.Threading.Thread.Sleep(2000);

            bool extractorResult = StartExtractor();
            if( false == extractorResult )
            {
                // The owner window is made TopMost so the message box appears above other windows.
                Form owner = new Form();
                owner.TopMost = true;
                MessageBox.Show( owner, "Aktualizacja zakończona niepowodzeniem.", "Problem z aktualizacją", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // pos.exe is started even after a failed extraction.
            StartPOS();
        }

        private static bool StartExtractor()
        {
            ProcessStartInfo start = new ProcessStartInfo();
            start.UseShellExecute = true;
            start.FileName = "extractor.exe";
            start.Arguments = string.Format("\"{0}\" \"{1}\"", zipPath, outputPath);
            start.WorkingDirectory = outputPath;
            
            try
            {
                Process p = Process.Start(start);
                p.WaitForExit();
                // Only exit code 0 counts as success, and any other code makes Main show its
                // generic failure message.
                if (p.ExitCode == 0)
                    return true;
                else
                    return false;
            }
            catch (Exception ex)
            {
                // A start failure shows the exception text here and then Main's failure message as
                // well, so the user sees two boxes.
                Form owner = new Form();
                owner.TopMost = true;
                MessageBox.Show(owner, ex.Message);
                return false;
            }
        }

        private static void StartPOS()
        {
            ProcessStartInfo start = new ProcessStartInfo();
            start.UseShellExecute = true;
            start.FileName = "pos.exe";
            start.WorkingDirectory = outputPath;

            // With exactly two arguments additionalArgs is empty, so pos.exe starts without
            // arguments.
            if (additionalArgs != null && additionalArgs.Length > 0)
            {
                start.Arguments = additionalArgs;
            }

            // Not waited on: the updater returns and exits while pos.exe keeps running.
            Process.Start(start);
        }
    }
}
