/*
 * Copies an update folder over an installed application, checks that the executable's file version
 * now matches the source copy, and then launches it. Main takes source, target and executable from
 * the command line and logs to update.log inside the target. The version check reads the target
 * executable, so it must run after Copy has finished.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading;

namespace DossieUpdate
{
    internal class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
           
            if (args.Length != 0)
            {
                string sourceDir = args[0];// Origem das alterações
                string targetDir = args[1]; // Destino das alterações
                string executavel = args[2];// Executável a ser rodado
                string argumentos;

                // With exactly four arguments the fourth is appended. Otherwise the source path is
                // cut before "UPDATE": "C:\App\Update" gives IndexOf 7, so Substring(0, 6) yields
                // "C:\App". A path without "UPDATE" makes IndexOf return -1 and Substring throw.
                if (args.Length == 4)
                    argumentos = " NULL NAO " + args[3];
                else
                    argumentos = "NULL NULL " + sourceDir.Substring(0, sourceDir.ToUpper().IndexOf("UPDATE") - 1);

                // The file name is appended directly to the target argument, so that argument is
                // expected to end with a separator.
                Logger logger = new Logger(args[1] + "update.log");
                logger.Log("Iniciando cópia de arquivos de " + args[0] + " para " + args[1] + "...");
                Copy(sourceDir, targetDir, logger);
                // The source path gets a backslash but the target path does not, which again
                // relies on the trailing separator in args[1].
                bool atualizado = ComparaVersoesExecutaveis(args[0] + "\\" + args[2], args[1] + args[2]);
                // garantir que a cópia foi realizada corretamente
                if (!atualizado)
                {
                    MessageBox.Show("Não foi possível atualizar o arquivo " + args[1] + args[2] + " com o arquivo " + args[0] + "\\" + args[2] + "!", "Erro na atualização", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    // A version mismatch ends the updater with exit code 0, and the application is
                    // not started.
                    Environment.Exit(0);
                }
                // chamar o executável.
                logger.Log("Executando aplicação " + args[2] + "...");
                Directory.SetCurrentDirectory(targetDir);
                Process processo = new Process();

                processo.StartInfo.WorkingDirectory = targetDir;
                processo.StartInfo.Arguments = argumentos;
                processo.StartInfo.FileName = executavel;
                processo.StartInfo.CreateNoWindow = true;

                // The updater does not wait for the started process, so the final log line follows
                // immediately.
                processo.Start();

                logger.Log("Fim da cópia!");
            }
        }      

        /// <summary>
        /// Creating the source directory means a missing source produces an empty copy instead of
        /// an exception. Subfolders are handled by recursion after the files.
        /// </summary>
        private static void Copy(string sourceDir, string targetDir, Logger logger)
        {
            Directory.CreateDirectory(sourceDir);
            Directory.CreateDirectory(targetDir);

            foreach (string file in Directory.GetFiles(sourceDir))
            {
                try
                {
                    // The name is upper-cased, so the updater itself, Thumbs.db and INFO are
                    // skipped regardless of case.
                    if (Path.GetFileName(file).ToUpper() != "DOSSIEUPDATE.EXE" & Path.GetFileName(file).ToUpper() != "THUMBS.DB" & Path.GetFileName(file).ToUpper() != "INFO")
                    {
                        File.Copy(file, Path.Combine(targetDir, Path.GetFileName(file)), true); // Copiando os arquivos com o path já existentes na pasta de download do UpdatePackage.
                        logger.Log("Copiando arquivo " + file + " para " + Path.Combine(targetDir, Path.GetFileName(file)) + "...");
                    }
                }
                catch (System.IO.IOException e)
                {
                    logger.Log("Erro: " + e.Message);
                    // Only an IOException whose localized message contains "outro processo" (file
                    // in use) gets one retry after three seconds. If the retry fails, or any other
                    // IOException occurs, the exception escapes and the update stops.
                    if (e.Message.Contains("outro processo"))
                    {
                        logger.Log("Aguardando 3 segundos para tentar copiar novamente...");
                        Thread.Sleep(3000);
                        if (Path.GetFileName(file).ToUpper() != "DOSSIEUPDATE.EXE" & Path.GetFileName(file).ToUpper() != "THUMBS.DB" & Path.GetFileName(file).ToUpper() != "INFO")
                        {
                            File.Copy(file, Path.Combine(targetDir, Path.GetFileName(file)), true); // Copiando os arquivos com o path já existentes na pasta de download do UpdatePackage.
                            logger.Log("Copiando arquivo " + file + " para " + Path.Combine(targetDir, Path.GetFileName(file)) + "...");
                        }
                    }
                    else
                        throw;
                }
            }
            foreach (string directory in Directory.GetDirectories(sourceDir))
            {
                Copy(directory, Path.Combine(targetDir, Path.GetFileName(directory)), logger);
            }
        }

        private static bool ComparaVersoesExecutaveis(string executavelOrigem, string executavelDestino)
        {
            FileVersionInfo executavelOrigemInfo = FileVersionInfo.GetVersionInfo(executavelOrigem);
            FileVersionInfo executavelDestinoInfo = FileVersionInfo.GetVersionInfo(executavelDestino);
            if (executavelDestinoInfo.FileVersion != executavelOrigemInfo.FileVersion)
            {
                return false;
            }
            else
            {
                return true;
            }
        }
    }
}
