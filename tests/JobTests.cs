using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace CleanPath.Tests
{
    // Each test runs the built cleanpath in a pseudo-terminal (util-linux's script), since
    // Console.ReadKey needs one, on a tree of its own, typing a key only once its prompt is shown.
    public class JobTests : IDisposable
    {
        private const string Prompt = "\tDelete this file? [Y]es, [N]o, [A]ll, [C]ancel :";

        private static readonly string[] Offered = { "App_tfs/Src/Bin/Debug/app.exe", "App_tfs/Src/Bin/Debug/app.pdb",
            "App_tfs/Src/Bin/Debug/notes.txt", "bin/lib.dll", "bin/lib.pdb" };

        /// <summary>
        /// Each test instance gets its own random folder, so tests running in parallel never share
        /// a tree.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public JobTests()
        {
            // main.cs and cleanpath.exe are never offered; the tests check that they survive.
            foreach (string file in Offered.Concat(new[] { "App_tfs/Src/main.cs", "cleanpath.exe" }))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(In(file)));
                File.WriteAllText(In(file), "");
            }
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        private string In(string relative)
        {
            return Path.Combine(_root, relative);
        }

        // Types the given text at once, then the answer to each prompt, given the file it asks about.
        private (List<string> asked, string output) Run(string args, string typed, Func<string, string> answer)
        {
            // Root reads any folder, so it gives up that right here, as an unreadable folder must be one.
            string dropRootRights = Environment.UserName == "root" ? "setpriv --bounding-set=-dac_override,-dac_read_search " : "";
            // The -q flag keeps script quiet, -e passes on the child's exit code, and /dev/null as
            // the log keeps a typescript file out of the tree being cleaned.
            var start = new ProcessStartInfo("script", new[] { "-qec", dropRootRights + "dotnet \"" +
                Path.Combine(AppContext.BaseDirectory, "cleanpath.dll") + "\" " + args, "/dev/null" })
            {
                WorkingDirectory = _root,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            var asked = new List<string>();
            var output = new StringBuilder();

            using (Process process = Process.Start(start))
            {
                process.StandardInput.Write(typed);
                process.StandardInput.Flush();
                Task reading = Task.Run(() =>
                {
                    int c;
                    while ((c = process.StandardOutput.Read()) >= 0)
                    {
                        output.Append((char)c);
                        string text = output.ToString();
                        if (text.EndsWith(Prompt))
                        {
                            // The terminal ends lines with CRLF, and the prompt follows the file's
                            // full path, so the second-last line is that path.
                            asked.Add(text.Split("\r\n")[^2]);
                            process.StandardInput.Write(answer(asked[^1]));
                            process.StandardInput.Flush();
                        }
                    }
                });
                // Killing the whole tree also ends the dotnet child under script, so a prompt left
                // unanswered fails within a minute instead of hanging.
                if (!reading.Wait(TimeSpan.FromMinutes(1)))
                    process.Kill(true);
                process.WaitForExit();
            }

            return (asked, output.ToString());
        }

        [Fact]
        public void CleanNamedTree()
        {
            Directory.CreateDirectory(In("App_tfs/Release/locked"));
            // This folder has no permissions, so the tool must get past an unreadable folder
            // without an unhandled exception.
            File.SetUnixFileMode(In("App_tfs/Release/locked"), UnixFileMode.None);
            var (asked, output) = Run("\"" + _root + "\"", "", file => file.EndsWith("lib.dll") ? "n" : "Y");
            // Permissions are restored before asserting, so the recursive delete in Dispose can
            // still enter this folder.
            File.SetUnixFileMode(In("App_tfs/Release/locked"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            // Paths are compared sorted, since the tool's walk order is not fixed.
            Assert.Equal(Offered.Select(In).OrderBy(f => f), asked.OrderBy(f => f));
            Assert.True(File.Exists(In("bin/lib.dll")));
            Assert.False(File.Exists(In("bin/lib.pdb")));
            Assert.False(Directory.Exists(In("App_tfs/Src/Bin")));
            Assert.True(File.Exists(In("App_tfs/Src/main.cs")));
            Assert.True(File.Exists(In("cleanpath.exe")));
            Assert.DoesNotContain("Unhandled exception", output);
        }

        [Fact]
        public void CleanCurrentFolder()
        {
            // With no argument, the working directory _root is cleaned.
            var (asked, _) = Run("", "", file => "y");

            Assert.Equal(Offered.Select(In).OrderBy(f => f), asked.OrderBy(f => f));
            Assert.False(File.Exists(In("bin/lib.dll")));
            Assert.True(Directory.Exists(In("bin")));
            Assert.False(Directory.Exists(In("App_tfs/Src/Bin")));
            Assert.True(File.Exists(In("App_tfs/Src/main.cs")));
        }

        [Fact]
        public void DeleteAll()
        {
            var (asked, _) = Run("\"" + _root + "\"", "", file => "a");

            // Answering All deletes the rest with no further prompts.
            Assert.Single(asked);
            Assert.False(File.Exists(In("bin/lib.dll")));
            Assert.False(File.Exists(In("bin/lib.pdb")));
            Assert.False(Directory.Exists(In("App_tfs/Src/Bin")));
            Assert.True(File.Exists(In("App_tfs/Src/main.cs")));
        }

        [Fact]
        public void Cancel()
        {
            var (asked, _) = Run("\"" + _root + "\"", "", file => "C");

            Assert.Single(asked);
            Assert.All(Offered, file => Assert.True(File.Exists(In(file))));
        }

        [Fact]
        public void WrongKeyIsIgnored()
        {
            var (asked, output) = Run("\"" + _root + "\"", "", file => "xc");

            Assert.Single(asked);
            // A wrong key must be echoed and then erased with a backspace before the accepted key
            // appears.
            Assert.Contains(Prompt + "x\bc", output);
            Assert.All(Offered, file => Assert.True(File.Exists(In(file))));
        }

        [Fact]
        public void TwoArgumentsShowUsage()
        {
            var (asked, output) = Run("one two", "\n", file => "y");

            Assert.Contains("Usage:", output);
            Assert.Empty(asked);
            Assert.All(Offered, file => Assert.True(File.Exists(In(file))));
        }
    }
}
