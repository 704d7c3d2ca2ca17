/*
 * Unpacks a zip archive into a target folder, holding back any executable whose signing
 * certificate fails the checks. Main takes the archive path and the destination folder and exits
 * with the code from DoUpdate: 2 for too few arguments, 1 when the user cancels after a failure,
 * and 0 otherwise. DoUpdate runs ExtractToDirectory and offers Retry on any exception. Each .exe
 * entry is first written to temp.exe, and CheckSign decides whether it replaces the target file.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace extractor
{
    class Program
    {
        static void Main(string[] args)
        {
            int result = 0;
            if (args.Length < 2)
            {
                result = 2;
            }
            else
            {
                result = DoUpdate(args[0], args[1]);
            }
            Environment.Exit(result);
        }

        public static int DoUpdate(string zipPath, string ifiPath)
        {
            try
            {
                ExtractToDirectory(zipPath, ifiPath);
            }
            catch (Exception ex)
            {
                DialogResult result;
                Form form = new Form();
                form.TopMost = true;
                result = MessageBox.Show(form, ex.Message, "Niepowodzenie aktualizacji Integratora Urządzeń Fiskalnych - vendor.example", MessageBoxButtons.RetryCancel);
                if (result == DialogResult.Retry)
                {
                    // Retry calls DoUpdate again with the same paths, so extraction restarts from
                    // the first entry and overwrites files already written.
                    return DoUpdate(zipPath, ifiPath);
                }
                else
                {
                    return 1;
                }
            }
            return 0;
        }

        public static void ExtractToDirectory(string zipPath, string destinationDirectoryName)
        {
            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                string temp_path = Path.Combine(destinationDirectoryName, "temp.exe");
                // basePath is absolute and ends with a separator, so for base "C:\out\" the prefix
                // test below rejects a sibling such as "C:\out2\a.txt".
                string basePath = Path.GetFullPath(string.IsNullOrEmpty(destinationDirectoryName) ? "." : destinationDirectoryName);
                if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    basePath += Path.DirectorySeparatorChar;
                foreach (ZipArchiveEntry file in archive.Entries)
                {
                    string completeFileName = Path.Combine(destinationDirectoryName, file.FullName);
                    string fullEntryPath = Path.GetFullPath(Path.Combine(basePath, file.FullName));
                    // An entry such as "..\x.dll" resolves outside basePath and stops the whole
                    // extraction with an IOException, which DoUpdate then shows.
                    if (!fullEntryPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Nieprawidłowa ścieżka pliku w archiwum: " + file.FullName);

                    string directory = Path.GetDirectoryName(completeFileName);

                    if (!Directory.Exists(directory))
                        Directory.CreateDirectory(directory);
                    // Folder entries have an empty Name, so only their folder is created.
                    if (file.Name != "")
                    {
                        if (Path.GetExtension(completeFileName).Equals(".exe", StringComparison.OrdinalIgnoreCase))
                        {
                            // Every executable goes through the same temp.exe in the destination
                            // root, overwritten each time, so a failed check never touches the
                            // existing file.
                            file.ExtractToFile(temp_path, true);
                            bool result;
                            try
                            {
                                result = CheckSign(temp_path);
                            }
                            catch (CryptographicException cex)
                            {
                                MessageBox.Show(cex.GetType().Name + ": (2) " + cex.Message);
                                result = false;
                            }
                            if (result)
                            {
                                // File.Move fails if the target exists, so the old file is deleted
                                // first.
                                if (File.Exists(completeFileName)) File.Delete(completeFileName);
                                File.Move(temp_path, completeFileName);
                            }
                            else
                            {
                                // A rejected executable is reported but raises no exception, so
                                // extraction continues and can still end with exit code 0.
                                File.Delete(temp_path);
                                MessageBox.Show("Aktualizacja zawiera plik wykonywalny, który nie został poprawnie zweryfikowany.\nSpróbuj zaktualizować ponownie. Jeśli błąd będzie występował nadal, pobierz aktualny instalator ze strony i zainstaluj program ponownie.");
                            }
                        }
                        else
                        {
                            file.ExtractToFile(completeFileName, true);
                        }
                    }
                }
            }
        }

        public static bool CheckSign(string path)
        {
            X509Certificate2 cert = null;
            try
            {
                cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            }
            catch (Exception)
            {
                // An unsigned file, or any other failure to read a signing certificate, counts as
                // a failed check.
                return false;
            }

            var chainValid = false;
            var chain = new X509Chain();
            chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
            // Revocation is checked only against locally cached data, and the root certificate is
            // exempt from that check.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.Offline;
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
            chainValid = chain.Build(cert);
            if (chainValid)
            {
                string subject = cert.SubjectName.Name;
                string validFrom = cert.GetEffectiveDateString();
                string validTo = cert.GetExpirationDateString();
                // These strings come in the current culture and in local time, so parsing them
                // under that same culture and comparing with DateTime.Now stays consistent.
                DateTime dateFrom = DateTime.Parse(validFrom);
                DateTime dateTo = DateTime.Parse(validTo);
                // Organization and unit are matched as substrings of the full subject name.
                if (subject.Contains("O=Example Vendor SA") && subject.Contains("OU=vendor.example") && dateFrom <= DateTime.Now && dateTo >= DateTime.Now)
                {
                    return true;
                }
                else return false;
            }
            else return false;
        }
    }
}
