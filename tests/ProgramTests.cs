/*
 * Tests mac2ip end to end by running its built dll in fresh network and mount namespaces, with a
 * temporary hosts file and a fake arp.exe first on PATH. Run builds that setup in a temp
 * directory, starts the program, and returns its output, exit code and the number of arp reads,
 * which the tests check.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace mac2ip.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Both rows share a prefix; the tests ask for the row ending EE, in lower case, while the
        /// table holds upper case.
        /// </summary>
        const string Table = "\r\nInterface: 192.0.2.5 --- 0x2\r\n  Internet Address      Physical Address      Type\r\n"
            + "  192.0.2.7             00-AA-BB-CC-DD-01     dynamic\r\n"
            + "  192.0.2.9             00-AA-BB-CC-DD-EE     dynamic\r\n";

        // Runs the built program in a network namespace of its own, where its host name resolves
        // first to an IPv6 address, then to 192.0.2.128, with a fake arp.exe first on PATH that
        // counts its reads and prints the table only from read number fromRead on.
        static (string Out, int Code, int Reads) Run(string table, int fromRead, params string[] args)
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(dir, "hosts"), "2001:db8::1 " + Environment.MachineName + "\n192.0.2.128 " + Environment.MachineName + "\n");
            File.WriteAllText(Path.Combine(dir, "table"), table);
            File.WriteAllText(Path.Combine(dir, "reads"), "0");
            string arp = Path.Combine(dir, "arp.exe");
            // The script changes into dir so reads and table resolve there, and prints the table
            // only once n reaches fromRead: with fromRead 3, reads 1 and 2 print nothing.
            File.WriteAllText(arp, "#!/bin/sh\ncd " + dir + "\nn=$(($(cat reads) + 1)); echo $n > reads\n"
                + "[ $n -lt " + fromRead + " ] || cat table\n");
            File.SetUnixFileMode(arp, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            var start = new ProcessStartInfo("unshare") { RedirectStandardOutput = true, WorkingDirectory = dir };
            // Inside the new namespaces, sh bind-mounts the temp hosts over /etc/hosts and execs
            // dotnet; the second "sh" fills $0, so "$@" holds dotnet, the dll and the test's
            // arguments.
            foreach (string a in new[] { "-n", "-m", "sh", "-c", "mount --bind hosts /etc/hosts && exec \"$@\"", "sh", "dotnet", Path.Combine(AppContext.BaseDirectory, "mac2ip.dll") }) start.ArgumentList.Add(a);
            foreach (string a in args) start.ArgumentList.Add(a);
            start.Environment["PATH"] = dir + ":" + Environment.GetEnvironmentVariable("PATH");
            Process p = Process.Start(start);
            // After 30 seconds the whole process tree is killed, so output is read only once the
            // process has ended.
            if (!p.WaitForExit(30000)) p.Kill(true);
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            // Reads comes from the counter file the script rewrites on every call.
            return (output, p.ExitCode, int.Parse(File.ReadAllText(Path.Combine(dir, "reads"))));
        }

        [Fact]
        public void PrintsTheIpOfAMacInTheTableIgnoringCase()
        {
            Assert.Equal("192.0.2.9", Run(Table, 1, "00-aa-bb-cc-dd-ee").Out);
            // A table larger than the pipe's buffer.
            Assert.Equal("192.0.2.9", Run(string.Concat(Enumerable.Repeat(Table, 1000)), 1, "00-aa-bb-cc-dd-ee").Out);
        }

        [Fact]
        public void PrintsASetLineWithAnEnvName()
        {
            Assert.Equal("SET SVR_ADDR=192.0.2.9\n", Run(Table, 1, "SVR_ADDR", "00-aa-bb-cc-dd-ee").Out);
        }

        [Fact]
        public void PrintsUsageWithoutArguments()
        {
            string output = Run(Table, 1).Out;
            // Both call forms must appear in the usage text.
            Assert.Contains("mac2ip [MAC Address]", output);
            Assert.Contains("mac2ip [ENV Name] [MAC Address]", output);
        }

        [Fact]
        public void ProbesUntilTheTableShowsTheMac()
        {
            var run = Run(Table, 3, "00-aa-bb-cc-dd-ee");
            Assert.Equal("192.0.2.9", run.Out);
            // Exactly 3 reads shows the program reads no further once the MAC appears.
            Assert.Equal(3, run.Reads);
        }

        [Fact]
        public void PrintsNothingForAMacThatNoReadShows()
        {
            var run = Run(Table, 1, "00-aa-bb-cc-dd-ff");
            Assert.Equal("", run.Out);
            // A missing MAC still exits with code 0.
            Assert.Equal(0, run.Code);
            // Own IPv4 address .128: the table, the broadcast, then 127 rounds out to .1 and .255.
            Assert.Equal(129, run.Reads);
        }
    }
}
