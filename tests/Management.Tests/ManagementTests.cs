/*
 * Starts a server as a class fixture, with its management service on a named pipe or on Tcp, and
 * drives a copy of the management tool against it from xUnit facts. ManagedServer builds a Tool
 * while it is constructed. Tool copies the tool's build output under the server's Root, rewrites
 * its config for that server, and runs it under mono, returning the exit code and stdout followed
 * by stderr. The pipe-based facts share one server and one Connectors folder, so the facts that
 * remove or delete TestLive install it again before they end, since other facts expect it. Several
 * facts sleep six seconds first so that the folder-event blocks left by earlier management calls
 * lapse.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Prism.ETL.Shared;
using Server.Tests;
using Xunit;

namespace Management.Tests
{
    /// <summary>
    /// The server (its management service on the pipe {PipeName}-m, or on Tcp at a free port) and the tool beside it.
    /// </summary>
    public abstract class ManagedServer : ServerProcess
    {
        /// <summary>
        /// The data service always runs on Tcp with the Binary protocol, and parameters go to the
        /// server's settings. A managementPort of 0, as the pipes variant passes, still ends up in
        /// the tool's config, as "0".
        /// </summary>
        protected ManagedServer(int managementPort, string parameters) : base("Tcp", "Binary", parameters)
        {
            // Runs after the base constructor, so Root and PipeName are already set; the tool's
            // copy goes to Root/tool.
            Tool = new Tool(Root, PipeName + "-m", managementPort);
        }

        public Tool Tool { get; }
    }

    public class PipesManagedServer : ManagedServer
    {
        /// <summary>
        /// No extra settings, so management stays on the pipe; port 0 only fills the tool's config.
        /// </summary>
        public PipesManagedServer() : base(0, "")
        {
        }
    }

    public class TcpManagedServer : ManagedServer
    {
        /// <summary>
        /// FreePort() is called once and handed to the private constructor, so the server's
        /// settings and the tool's config name the same port.
        /// </summary>
        public TcpManagedServer() : this(FreePort())
        {
        }

        /// <summary>
        /// For a port of 50123 the settings read ManagementTransport=Tcp;ManagementPort=50123.
        /// </summary>
        private TcpManagedServer(int port) : base(port, $"ManagementTransport=Tcp;ManagementPort={port}")
        {
        }
    }

    /// <summary>
    /// `mono Fenbeno.Connectors.Container.UpdateConnectors.exe ...`: the tool's build output copied beside the server,
    /// its shipped App.config pointed at that server's pipe name and port (so that other servers on the machine are
    /// not reached).
    /// </summary>
    public class Tool
    {
        /// <summary>
        /// Four levels above the test build's output directory; the other projects' build outputs
        /// are found relative to it.
        /// </summary>
        public static readonly string Tests = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        private const string name = "Fenbeno.Connectors.Container.UpdateConnectors.exe";
        private readonly string exe;

        /// <summary>
        /// Constructing a second Tool for the same root fails, because File.Copy below does not
        /// overwrite.
        /// </summary>
        public Tool(string root, string pipeName, int port)
        {
            var output = Path.Combine(Tests, "../Fenbeno.Connectors.Container.UpdateConnectors/bin/Debug/net48");
            var folder = Directory.CreateDirectory(Path.Combine(root, "tool")).FullName;
            // Only the top-level files of the output folder are copied, not its subfolders.
            foreach (var file in Directory.GetFiles(output))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            exe = Path.Combine(folder, name);
            // Overwrites the config copied just above with the shipped one, edited by plain text
            // replacement. Every $!connectors! becomes the pipe name, and every quoted "9088"
            // becomes the quoted port, e.g. "50123"; an unquoted 9088 is left as it is.
            File.WriteAllText(exe + ".config", File.ReadAllText(Path.Combine(output, name + ".config"))
                .Replace("$!connectors!", pipeName).Replace("\"9088\"", $"\"{port}\""));
        }

        public (int Code, string Output) Run(params string[] args)
        {
            // Each argument is wrapped in double quotes, so Run("-a", path) gives mono "<exe>"
            // "-a" "<path>"; with no arguments only the exe is passed.
            var start = new ProcessStartInfo("mono", $"\"{exe}\" " + string.Join(" ", args.Select(a => $"\"{a}\"")))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (var process = Process.Start(start))
            {
                // Stderr is drained asynchronously while stdout is read, so a tool that fills one
                // pipe cannot stall waiting for the other to be read.
                var error = process.StandardError.ReadToEndAsync();
                // The output is all of stdout followed by all of stderr, not interleaved; the
                // refusal facts compare this whole text.
                var output = process.StandardOutput.ReadToEnd() + error.Result;
                // The streams have reached their end, but ExitCode may only be read once the
                // process has exited.
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        /// <summary>The providers `-l` lists.</summary>
        public string[] Providers() =>
            Regex.Matches(Run("-l").Output, @"Provider=\[(\w+)\]").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
    }

    public class PipesManagementTests : IClassFixture<PipesManagedServer>
    {
        private readonly PipesManagedServer server;
        private readonly Tool tool;

        public PipesManagementTests(PipesManagedServer server)
        {
            this.server = server;
            tool = server.Tool;
        }

        private string Connectors(string path) => Path.Combine(server.Root, "Connectors", path);

        /// <summary>
        /// A package folder beside the Connectors folder: the plug-in's assembly, text files (name, content, ...) and
        /// package.json holding the descriptor.
        /// </summary>
        private string Package(string plugin, string descriptor, params string[] textFiles)
        {
            // Each call makes a new GUID folder, so packages from different facts never collide.
            var folder = Directory.CreateDirectory(Path.Combine(server.Root, "packages", Guid.NewGuid().ToString("N"))).FullName;
            File.Copy(Path.Combine(Tool.Tests, $"Server.Tests/{plugin}/bin/Debug/net48/{plugin}.dll"), Path.Combine(folder, plugin + ".dll"));
            // textFiles is read as name/content pairs, so an odd count throws at i + 1; nested
            // names such as docs/readme.txt get their subfolders created.
            for (var i = 0; i < textFiles.Length; i += 2)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, textFiles[i])));
                File.WriteAllText(Path.Combine(folder, textFiles[i]), textFiles[i + 1]);
            }
            // The descriptor is written as given, even when it is not valid JSON, as the refusal
            // fact needs.
            File.WriteAllText(Path.Combine(folder, "package.json"), descriptor);
            // The tool's -a and -u take the path of this package.json.
            return Path.Combine(folder, "package.json");
        }

        private static readonly string live = Path.Combine(Tool.Tests, "Server.Tests/LiveConnector/bin/Debug/net48/LiveConnector.dll");

        /// <summary>Copies the TestLive plug-in into Connectors/TestLive as a user would (the folder first, then the dll).</summary>
        private void InstallLive()
        {
            // The half-second pause keeps the folder's creation and the dll's arrival apart in
            // time.
            Directory.CreateDirectory(Connectors("TestLive"));
            Thread.Sleep(500);
            File.Copy(live, Connectors("TestLive/LiveConnector.dll"));
        }

        private static bool Eventually(Func<bool> condition)
        {
            // Polls up to 30 times, 500 ms apart (about 15 s), then evaluates the condition once
            // more and returns that result, so a condition that is true at once is evaluated
            // twice.
            for (var i = 0; i < 30 && !condition(); i++)
            {
                Thread.Sleep(500);
            }
            return condition();
        }

        [Fact]
        public void RemoveThenAdd_DropsTheConnectorWithItsFolder_ThePackageComesBackIntoConnectorsProviderType()
        {
            // Expects TestLive to be installed when the fact starts; removing it deletes its
            // folder, and the list drops it.
            Assert.Equal(0, tool.Run("-r", "TestLive").Code);
            Assert.False(Directory.Exists(Connectors("TestLive")));
            Assert.DoesNotContain("testlive", tool.Providers());

            // ProviderType names the folder under Connectors; each FileList entry is copied from
            // the package folder and keeps its relative path.
            var package = Package("LiveConnector",
                @"{""ProviderType"": ""TestLive"", ""ConnectorAssemblyFileName"": ""LiveConnector.dll"", ""FileList"": [""docs/readme.txt""]}",
                "docs/readme.txt", "hello");
            Assert.Equal(0, tool.Run("-a", package).Code);
            Assert.Equal("hello", File.ReadAllText(Connectors("TestLive/docs/readme.txt")));
            // The list shows providers in lower case, whatever the case of ProviderType.
            Assert.Contains("testlive", tool.Providers());
            // Opening metadata shows that the server itself, not only the tool's list, has the
            // connector loaded.
            using (var client = server.Connect())
            {
                Assert.NotNull(client.OpenMetadata(ServerProcess.Parameters("TestLive")));
            }
        }

        [Fact]
        public void List_ShowsProviderVersionFileAndFolder()
        {
            var (code, output) = tool.Run("-l");

            Assert.Equal(0, code);
            // FileName is the full path of the assembly, while Folder is only the folder's name.
            Assert.Contains($"Provider=[testrows], Version=[1.0.0.0], FileName=[{Connectors("TestRows/TestConnector.dll")}], Folder=[TestRows]", output);
        }

        [Fact]
        public void Refusals_GiveTheReasonAndExitCode1()
        {
            var missing = Package("LiveConnector",
                @"{""ProviderType"": ""Absent"", ""ConnectorAssemblyFileName"": ""LiveConnector.dll"", ""FileList"": [""missing.txt""]}");
            var existing = Package("TestConnector", @"{""ProviderType"": ""TestRows"", ""ConnectorAssemblyFileName"": ""TestConnector.dll""}");
            var bad = Package("TestConnector", @"{""ProviderType"": ");

            // The package is refused before anything is copied, so no Absent folder is left. The
            // message names the file's full path in the package folder and ends with a newline.
            Assert.Equal((1, $"File {Path.Combine(Path.GetDirectoryName(missing), "missing.txt")} was not found.\n"), tool.Run("-a", missing));
            Assert.False(Directory.Exists(Connectors("Absent")));
            Assert.Equal((1, "Connector for testrows already exists.\n"), tool.Run("-a", existing));
            // Only the start is compared; the rest of the message comes from the deserializer.
            Assert.StartsWith($"Adding connector error: could not deserialize {bad}", tool.Run("-a", bad).Output);
            // A package path that does not exist is named as it was given, here as a relative
            // path.
            Assert.Equal((1, "File nosuch.json was not found\n"), tool.Run("-a", "nosuch.json"));
            Assert.Equal(1, tool.Run().Code);
        }

        [Fact]
        public void Update_ReplacesTheConnectorsFiles_RestoresTheBackupWhenTheNewOneFailsToLoad()
        {
            const string descriptor = @"{""ProviderType"": ""TestRows"", ""ConnectorAssemblyFileName"": ""TestConnector.dll"", ""FileList"": [""release.txt"", ""ApiVersion.txt"", ""docs/release.txt""]}";

            // The pairs give release.txt "2", ApiVersion.txt "1.0" and docs/release.txt "2". API
            // version 1.0 is accepted, so the update replaces the files. This leaves TestRows at
            // release 2 for the facts that follow.
            Assert.Equal(0, tool.Run("-u", Package("TestConnector", descriptor, "release.txt", "2", "ApiVersion.txt", "1.0", "docs/release.txt", "2")).Code);
            Assert.Equal("2", File.ReadAllText(Connectors("TestRows/release.txt")));

            // declares an API version the container does not support
            tool.Run("-u", Package("TestConnector", descriptor, "release.txt", "3", "ApiVersion.txt", "9.0", "docs/release.txt", "3"));
            // Both the top-level and the nested file are back at "2" and the provider still loads,
            // so the previous files were restored; the exit code of the refused update is not
            // checked.
            Assert.Equal("2", File.ReadAllText(Connectors("TestRows/release.txt")));
            Assert.Equal("2", File.ReadAllText(Connectors("TestRows/docs/release.txt")));
            Assert.Contains("testrows", tool.Providers());
            using (var client = server.Connect())
            {
                Assert.NotNull(client.OpenMetadata(ServerProcess.Parameters("TestRows")));
            }
        }

        [Fact]
        public void Close_EndsTheDataSession()
        {
            using (var client = server.Connect())
            {
                var session = client.OpenMetadata(ServerProcess.Parameters("TestRows"));
                Assert.Equal(new[] {"main"}, client.GetDatabaseNames(session));

                // The session id is a string, passed to the tool as the argument of -c.
                Assert.Equal(0, tool.Run("-c", session).Code);

                // The client's connection stays usable and only the session is gone, so the next
                // call reports Wrong sessionId.
                Assert.StartsWith("Wrong sessionId", Assert.Throws<InvalidRequestException>(() => client.GetDatabaseNames(session)).Why);
            }
        }

        [Fact]
        public void ManagementCall_BlocksFolderEvents_SyncRescansTheFolders()
        {
            // the blocks of earlier calls lapse (they end five seconds after a call)
            Thread.Sleep(6000);
            // Removing an unknown provider still exits with 0, and as a management call it starts
            // a five-second block.
            Assert.Equal(0, tool.Run("-r", "NoSuchProvider").Code);
            File.Delete(Connectors("TestLive/LiveConnector.dll"));
            // 2.5 s is past the watcher's one-second pass but inside the block, so the deleted dll
            // is still listed.
            Thread.Sleep(2500);
            Assert.Contains("testlive", tool.Providers());

            // Sync rescans the folders despite the block and drops the provider whose dll is gone.
            Assert.Equal(0, tool.Run("-s").Code);
            Assert.DoesNotContain("testlive", tool.Providers());
            // The dll is copied while the block of the previous -s is still running, so only the
            // next -s loads it.
            File.Copy(Path.Combine(Tool.Tests, "Server.Tests/LiveConnector/bin/Debug/net48/LiveConnector.dll"), Connectors("TestLive/LiveConnector.dll"));
            Assert.Equal(0, tool.Run("-s").Code);
            Assert.Contains("testlive", tool.Providers());
        }

        [Fact]
        public void WatchedFolder_LoadsACopiedConnector_UnloadsItWhenItsFolderOrDllGoes()
        {
            Thread.Sleep(6000);
            // Deleting the whole folder unloads the connector, and so does deleting only its dll,
            // further down.
            Directory.Delete(Connectors("TestLive"), true);
            Assert.True(Eventually(() => !tool.Providers().Contains("testlive")));
            InstallLive();
            Assert.True(Eventually(() => tool.Providers().Contains("testlive")));

            File.Delete(Connectors("TestLive/LiveConnector.dll"));
            Assert.True(Eventually(() => !tool.Providers().Contains("testlive")));
            InstallLive();
            Assert.True(Eventually(() => tool.Providers().Contains("testlive")));
        }

        /// <summary>The watcher's one-second pass merges the events of a dll; what is on disk at its end is loaded.</summary>
        [Fact]
        public void WatchedFolder_LoadsADllWrittenBackWithinAPass()
        {
            Thread.Sleep(6000);
            // deleted with its folder (which unloads it at once) and moved back
            var moved = Path.Combine(server.Root, "LiveConnector.dll");
            // The staged copy lives under Root, outside Connectors, so that it can later be moved
            // in.
            File.Copy(live, moved);
            Directory.Delete(Connectors("TestLive"), true);
            // The pauses separate three steps: deleting the folder, creating it again, and the dll
            // arriving by a move rather than a copy.
            Thread.Sleep(200);
            Directory.CreateDirectory(Connectors("TestLive"));
            Thread.Sleep(500);
            File.Move(moved, Connectors("TestLive/LiveConnector.dll"));
            Assert.True(Eventually(() => tool.Providers().Contains("testlive")));

            // written, deleted and written again
            File.Delete(Connectors("TestLive/LiveConnector.dll"));
            Assert.True(Eventually(() => !tool.Providers().Contains("testlive")));
            // InstallLive, the delete and the copy all fall within one watcher pass; the dll on
            // disk at the end of that pass is what gets loaded.
            InstallLive();
            File.Delete(Connectors("TestLive/LiveConnector.dll"));
            File.Copy(live, Connectors("TestLive/LiveConnector.dll"));
            Assert.True(Eventually(() => tool.Providers().Contains("testlive")));
        }
    }

    public class TcpManagementTests : IClassFixture<TcpManagedServer>
    {
        private readonly Tool tool;

        public TcpManagementTests(TcpManagedServer server)
        {
            // Only the tool is kept; it reaches the management service at the port that
            // TcpManagedServer chose.
            tool = server.Tool;
        }

        [Fact]
        public void JvmKeys_ReachTheManagementServiceOnTcp()
        {
            // -j comes before -l, and the listing must still arrive over Tcp.
            var (code, output) = tool.Run("-j", "-l");

            Assert.Equal(0, code);
            Assert.Contains("Provider=[testrows]", output);
        }
    }
}
