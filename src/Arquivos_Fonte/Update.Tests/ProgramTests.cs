/*
 * Exercises the updater's private static entry point and its executable comparison through
 * reflection. Each update test builds a temporary install folder holding an Update subfolder, then
 * calls Main with the update path, the install path with a trailing slash, and a program name plus
 * any further arguments. The test then inspects the copied files, update.log and the output of the
 * relaunched shell script.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

namespace DossieUpdate.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Invoke wraps any exception thrown by the target in TargetInvocationException, which
        /// FalhaNaCopiaInterrompeAtualizacao expects.
        /// </summary>
        static object Chama(string metodo, params object[] args)
        {
            Type program = Assembly.Load("DossieUpdate").GetType("DossieUpdate.Program");
            return program.GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        /// <summary>
        /// The expected argument text is a format string whose {0} is replaced by the install
        /// folder.
        /// </summary>
        [Theory]
        [InlineData(new[] { "app.sh" }, "NULL NULL {0}")]
        [InlineData(new[] { "app.sh", "xyz" }, "NULL NAO xyz")]
        public void AtualizaEExecutaNovamente(string[] resto, string argumentos)
        {
            string instalacao = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string update = Path.Combine(instalacao, "Update");
            Directory.CreateDirectory(Path.Combine(update, "sub"));
            foreach (string nome in new[] { "a.txt", "sub/s.txt", "Thumbs.db", "INFO", "DossieUpdate.exe" })
                File.WriteAllText(Path.Combine(update, nome), nome);
            // The script writes its working directory and arguments to saida.txt, showing where
            // and with what the application was relaunched.
            File.WriteAllText(Path.Combine(update, "app.sh"), "#!/bin/sh\necho \"$PWD|$*\" > saida.txt\n");
            // The file is created without execute permission, so chmod is required, which needs a
            // Unix-like host.
            Process.Start("chmod", "+x " + Path.Combine(update, "app.sh")).WaitForExit();

            string[] args = new string[2 + resto.Length];
            args[0] = update;
            args[1] = instalacao + "/";
            resto.CopyTo(args, 2);
            Chama("Main", new object[] { args });

            Assert.True(File.Exists(Path.Combine(instalacao, "a.txt")));
            Assert.True(File.Exists(Path.Combine(instalacao, "sub/s.txt")));
            foreach (string nome in new[] { "Thumbs.db", "INFO", "DossieUpdate.exe" })
                Assert.False(File.Exists(Path.Combine(instalacao, nome)));
            Assert.Contains("Copiando arquivo", File.ReadAllText(Path.Combine(instalacao, "update.log")));
            string saida = Path.Combine(instalacao, "saida.txt");
            // The script runs in another process, so this polls up to 100 times at 100 ms (about
            // 10 seconds) for its output.
            for (int i = 0; i < 100 && !File.Exists(saida); i++)
                Thread.Sleep(100);
            Assert.Equal(instalacao + "|" + string.Format(argumentos, instalacao), File.ReadAllText(saida).Trim());
        }

        [Fact]
        public void FalhaNaCopiaInterrompeAtualizacao()
        {
            string instalacao = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string update = Path.Combine(instalacao, "Update");
            Directory.CreateDirectory(update);
            File.WriteAllText(Path.Combine(update, "a.txt"), "a");
            File.WriteAllText(Path.Combine(update, "app.sh"), "");
            // Writes to /dev/full fail with no space left, so copying a.txt through this symlink
            // throws.
            Process.Start("ln", "-s /dev/full " + Path.Combine(instalacao, "a.txt")).WaitForExit(); // disco cheio

            Assert.Throws<TargetInvocationException>(() => Chama("Main", new object[] { new[] { update, instalacao + "/", "app.sh" } }));
            string log = File.ReadAllText(Path.Combine(instalacao, "update.log"));
            Assert.Contains("Erro: ", log);
            // A failed copy must stop the update before the application is launched.
            Assert.DoesNotContain("Executando aplicação", log);
        }

        [Fact]
        public void ComparaVersoesExecutaveis()
        {
            string teste = typeof(ProgramTests).Assembly.Location;
            string xunit = typeof(FactAttribute).Assembly.Location;
            // An assembly compared with itself gives true, while the test assembly against the
            // xunit assembly gives false.
            Assert.True((bool)Chama("ComparaVersoesExecutaveis", teste, teste));
            Assert.False((bool)Chama("ComparaVersoesExecutaveis", teste, xunit));
        }
    }
}
