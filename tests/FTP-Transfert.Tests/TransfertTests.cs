/*
 * Runs end-to-end checks on the transfer program by launching it under mono with ten positional
 * arguments, then pressing Return through xdotool on any visible window titled "Transfert-FTP"
 * until the process exits. Send tests write random bytes locally and read the server's copy
 * straight from the remote folder on disk; fetch tests do the reverse. Each test instance gets its
 * own file name and temporary folder, so tests do not share files. Argument order is order number,
 * local file, host, remote folder, user, password, port, passive flag, SSL flag, operation.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace FTP_Transfert.Tests
{
    // Runs the built FTP-Transfert.exe under mono, as MINELIA starts it, against the servers
    // and the display that tests/run starts on this machine.
    public class TransfertTests
    {
        private const string User = "ftptest";
        private const string Password = "ftptest-pw";
        private const string RemoteDir = "/home/ftptest/in/"; // "/in/" for FTP, which starts in the home folder
        /// <summary>
        /// Ports select the server kind; Transfert compares against Sftp to choose the remote
        /// folder form.
        /// </summary>
        private const string Ftp = "2121", Ftps = "2990", Sftp = "2222";
        /// <summary>
        /// Operation codes passed as the tenth argument.
        /// </summary>
        private const string Send = "1", Fetch = "2";

        /// <summary>
        /// A fresh GUID per test instance keeps remote files from different tests apart.
        /// </summary>
        private readonly string name = Guid.NewGuid().ToString("N") + ".dat";
        private readonly string localFile;
        private readonly byte[] content = new byte[5000];

        public TransfertTests()
        {
            localFile = Path.Combine(Directory.CreateTempSubdirectory().FullName, name);
            new Random().NextBytes(content);
        }

        private static string Exe()
        {
            const string exe = "src/MINELIA/Imports/FTP-Transfert/bin/Debug/net48/FTP-Transfert.exe";
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, exe))) dir = dir.Parent;
            return Path.Combine(dir.FullName, exe);
        }

        private static Process Start(string program, params string[] args)
        {
            var info = new ProcessStartInfo(program) { RedirectStandardOutput = true };
            foreach (var arg in args) info.ArgumentList.Add(arg);
            return Process.Start(info);
        }

        private static string Xdotool(params string[] args)
        {
            using var p = Start("xdotool", args);
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            // xdotool search prints one window id per line; only the first is used, and no match
            // yields "".
            return output.Split('\n')[0].Trim();
        }

        // Starts the program with the ten arguments and presses Return in its closing box until it exits.
        private void Transfert(string host, string port, string passive, string ssl, string operation,
                               string password = Password)
        {
            // SFTP gets the absolute remote path, while FTP gets "/in/", which resolves inside the
            // user's home folder.
            using var program = Start("mono", Exe(), "D001", localFile, host,
                                      port == Sftp ? RemoteDir : "/in/", User, password,
                                      port, passive, ssl, operation);
            bool boxShown = false;
            // Polls at most 300 times at 200 ms, about 60 seconds, stopping as soon as the process
            // exits.
            for (int i = 0; i < 300 && !program.WaitForExit(200); i++)
            {
                string box = Xdotool("search", "--onlyvisible", "--name", "^Transfert-FTP$");
                if (box == "") continue;
                boxShown = true;
                // Return is sent on every poll where the box is visible, in case an earlier key
                // press did not close it.
                Xdotool("key", "--window", box, "Return");
            }
            if (!program.HasExited) program.Kill();
            Assert.True(boxShown);
            Assert.True(program.HasExited);
            Assert.Equal(0, program.ExitCode);
        }

        private void SendAndCheck(string host, string port, string passive, string ssl)
        {
            File.WriteAllBytes(localFile, content);
            Transfert(host, port, passive, ssl, Send);
            // Reading the server's file directly works because the servers run on this same
            // machine.
            Assert.Equal(content, File.ReadAllBytes(RemoteDir + name));
        }

        private void FetchAndCheck(string host, string port, string passive, string ssl)
        {
            File.WriteAllBytes(RemoteDir + name, content);
            Transfert(host, port, passive, ssl, Fetch);
            Assert.Equal(content, File.ReadAllBytes(localFile));
        }

        [Fact]
        public void SendsOverFtpInPassiveMode() => SendAndCheck("ftp://127.0.0.1", Ftp, "1", "0");

        [Fact]
        public void FetchesOverFtpInActiveMode() => FetchAndCheck("ftp://127.0.0.1", Ftp, "0", "0");

        [Fact]
        public void SendsAndFetchesOverFtpsFromTlsOnlyServer()
        {
            SendAndCheck("ftp://localhost", Ftps, "1", "1");
            // Removing the sent file ensures the later check sees bytes that came from the fetch.
            File.Delete(localFile);
            FetchAndCheck("ftp://localhost", Ftps, "1", "1");
        }

        [Fact]
        public void SendsOverSftpToBareHost() => SendAndCheck("127.0.0.1", Sftp, "1", "0");

        [Fact]
        public void FetchesOverSftpFromBareHost() => FetchAndCheck("localhost", Sftp, "1", "0");

        [Fact]
        public void SendsOverSftpToSftpUri() => SendAndCheck("sftp://localhost", Sftp, "1", "0");

        [Fact]
        public void FailedTransferStillEndsOnTheBox()
        {
            File.WriteAllBytes(localFile, content);
            Transfert("ftp://127.0.0.1", Ftp, "1", "0", Send, "wrong-password");
            // With a rejected login, the program still exits with code 0 after the box, and no
            // remote file is created.
            Assert.False(File.Exists(RemoteDir + name));
        }

        [Theory]
        [InlineData("D001", "/tmp/D001.txt", "ftp://127.0.0.1")]
        [InlineData("D001", "/tmp/D001.txt", "ftp://127.0.0.1", "/in/", "u", "p", "port", "1", "0", "1")]
        public void BadArgumentsEndAtOnceWithoutWindow(params string[] args)
        {
            var all = new string[args.Length + 1];
            all[0] = Exe();
            args.CopyTo(all, 1);
            using var program = Start("mono", all);
            Assert.True(program.WaitForExit(30000));
            Assert.Equal(0, program.ExitCode);
            // Without --onlyvisible, an empty result means no window whose name matches
            // "Transfert" exists, even a hidden one.
            Assert.Equal("", Xdotool("search", "--name", "Transfert"));
        }
    }
}
