/*
 * Builds small solutions in fresh temp folders and runs Program.Main or the context classes on
 * them. Each test then checks the rewritten .csproj and .nuspec text on disk, or the objects and
 * exceptions that come back. WriteSolution and Csproj are the shared setup: the first lays out the
 * files and the .slnx, the second produces the project text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NuspecSync;
using NuspecSync.Common;
using Xunit;

namespace NuspecSync.Tests
{
    public class NuspecSyncTests
    {
        /// <summary>
        /// Writes the given files (relative path, text, ...) into a new temp folder, with a
        /// Demo.slnx listing every .csproj among them.
        /// </summary>
        private static string WriteSolution(params string[] pathsAndTexts)
        {
            // The GUID in "N" format gives each call its own folder, so tests never see each
            // other's files.
            var dir = Path.Combine(Path.GetTempPath(), "nuspecsync-" + Guid.NewGuid().ToString("N"));
            var projects = "";
            // Arguments come in pairs, a path at an even index and its text at the next one. An
            // odd count throws: with three arguments, i = 2 reads index 3.
            for (int i = 0; i < pathsAndTexts.Length; i += 2)
            {
                var file = Path.Combine(dir, pathsAndTexts[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, pathsAndTexts[i + 1]);
                // Only .csproj entries are listed in the solution, using the relative path exactly
                // as written with its own separators. Files such as .nuspec are written but not
                // listed.
                if (file.EndsWith(".csproj"))
                    projects += $"<Project Path=\"{pathsAndTexts[i]}\" />";
            }

            File.WriteAllText(Path.Combine(dir, "Demo.slnx"), $"<Solution>{projects}</Solution>");
            return dir;
        }

        /// <summary>
        /// A minimal SDK project with one Version. Items go into a single ItemGroup, and extra
        /// properties follow Version.
        /// </summary>
        private static string Csproj(string version, string items = "", string properties = "")
        {
            return $"<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><Version>{version}</Version>{properties}</PropertyGroup><ItemGroup>{items}</ItemGroup></Project>";
        }

        [Fact]
        public void Main_RaisesAppToLibVersionAndRewritesItsNuspec()
        {
            // App references Lib through a backslash path and names its nuspec. Lib is already at
            // 1.2.0, so App is expected to be raised from 1.0.0 to 1.2.0.
            var dir = WriteSolution(
                "App/App.csproj", Csproj("1.0.0", "<ProjectReference Include=\"..\\Lib\\Lib.csproj\" />", "<NuspecFile>App.nuspec</NuspecFile>"),
                "App/App.nuspec", "<package xmlns=\"http://schemas.microsoft.com/packaging/2013/05/nuspec.xsd\"><metadata><id>App</id><version>1.0.0</version>"
                    + "<dependencies><group targetFramework=\"net10.0\"><dependency id=\"Lib\" version=\"1.0.0\" /><dependency id=\"Newtonsoft.Json\" version=\"13.0.1\" /></group></dependencies></metadata></package>",
                "Lib/Lib.csproj", Csproj("1.2.0"));

            Assert.Equal(0, Program.Main(new[] { Path.Combine(dir, "Demo.slnx"), "--release-notes", "Fixes" }));

            Assert.Contains("<Version>1.2.0</Version>", File.ReadAllText(Path.Combine(dir, "App/App.csproj")));
            var nuspec = File.ReadAllText(Path.Combine(dir, "App/App.nuspec"));
            Assert.Contains("<version>1.2.0</version>", nuspec);
            Assert.Contains("<releaseNotes>Fixes</releaseNotes>", nuspec);
            // A dependency inside a target-framework group is updated. Newtonsoft.Json is not a
            // solution project, so it keeps 13.0.1.
            Assert.Contains("<dependency id=\"Lib\" version=\"1.2.0\" />", nuspec);
            Assert.Contains("<dependency id=\"Newtonsoft.Json\" version=\"13.0.1\" />", nuspec);
        }

        [Fact]
        public void Main_RaisesPackageConsumerAndItsPackageReference()
        {
            // Consumer reaches Lib and Mid only through PackageReference, while Mid reaches Lib
            // through ProjectReference. Consumer starts at 0.9.0 and is expected to end at Lib's
            // 1.2.0.
            var dir = WriteSolution(
                "Consumer/Consumer.csproj", Csproj("0.9.0", "<PackageReference Include=\"Lib\" Version=\"1.0.0\" /><PackageReference Include=\"Mid\" Version=\"1.0.0\" /><PackageReference Include=\"Newtonsoft.Json\" Version=\"13.0.1\" />"),
                "Mid/Mid.csproj", Csproj("1.0.0", "<ProjectReference Include=\"../Lib/Lib.csproj\" />"),
                "Lib/Lib.csproj", Csproj("1.2.0"));

            Assert.Equal(0, Program.Main(new[] { Path.Combine(dir, "Demo.slnx") }));

            var consumer = File.ReadAllText(Path.Combine(dir, "Consumer/Consumer.csproj"));
            Assert.Contains("<Version>1.2.0</Version>", consumer);
            Assert.Contains("<PackageReference Include=\"Lib\" Version=\"1.2.0\" />", consumer);
            // Mid was raised from 1.0.0 in the same run, so the reference follows its new version.
            Assert.Contains("<PackageReference Include=\"Mid\" Version=\"1.2.0\" />", consumer);
            Assert.Contains("<PackageReference Include=\"Newtonsoft.Json\" Version=\"13.0.1\" />", consumer);
        }

        [Fact]
        public void ReadSolution_ResolvesSolutionDirReferenceToTheListedProject()
        {
            // $(SolutionDir) must resolve to the folder of Demo.slnx for the reference to land on
            // Lib.
            var dir = WriteSolution(
                "App/App.csproj", Csproj("1.0.0", "<ProjectReference Include=\"$(SolutionDir)Lib\\Lib.csproj\" />"),
                "Lib/Lib.csproj", Csproj("1.2.0"));

            var context = new SolutionContext().ReadSolution(Path.Combine(dir, "Demo.slnx"));

            // Two entries, not three, show that the resolved reference matched the listed Lib path
            // rather than adding a second copy.
            Assert.Equal(2, context.FoundProjects.Count);
            // Assert.Same requires the very instance stored for Lib, not an equal copy.
            Assert.Same(context.FoundProjects[Path.Combine(dir, "Lib/Lib.csproj")], context.FoundProjects[Path.Combine(dir, "App/App.csproj")].ProjectReferences.Single().Project);
        }

        [Fact]
        public void ReferenceCycle_IsReadOnceAndScanned()
        {
            // A and B reference each other, and A also references C, which is the only project at
            // 2.0.0.
            var dir = WriteSolution(
                "A/A.csproj", Csproj("1.0.0", "<ProjectReference Include=\"../B/B.csproj\" /><ProjectReference Include=\"../C/C.csproj\" />"),
                "B/B.csproj", Csproj("1.0.0", "<ProjectReference Include=\"../A/A.csproj\" />"),
                "C/C.csproj", Csproj("2.0.0"));
            var context = new ProjectFileContext();

            var a = context.ReadProjectRecursively(Path.Combine(dir, "A/A.csproj"));
            var scan = context.CreateDependancyThreadsRecursive(a);
            context.ScanForUpdates(scan);

            // Each project appears once despite the A-B cycle.
            Assert.Equal(new[] { "A", "B", "C" }, context.FoundProjects.Values.Select(p => p.Name).OrderBy(n => n));
            // The single thread holds A and C, and B is absent from it.
            Assert.Equal(new[] { "A", "C" }, scan.Threads.Single().Select(p => p.Name));
            // A takes C's 2.0.0 as its required version.
            Assert.Equal("2.0.0", a.RequiredVersion.ToString());
        }

        [Fact]
        public void ReadVersion_ReturnsTheVersionText()
        {
            var dir = WriteSolution("App/App.csproj", Csproj("1.0.0.7"));

            // A four-part version comes back as the raw text, with no parsing or trimming.
            Assert.Equal("1.0.0.7", new ProjectFileContext().ReadVersion(Path.Combine(dir, "App/App.csproj")));
        }

        [Fact]
        public void PathsAndVariables_FollowTheirRules()
        {
            var context = new ProjectFileContext();
            // "/s/App" plus "..\Lib\Lib.csproj" drops App and is joined with the requested '/'
            // separator.
            Assert.Equal("/s/Lib/Lib.csproj", context.FixPath("/s/App", @"..\Lib\Lib.csproj", '/'));
            Assert.Equal(@"C:\s\Lib\Lib.csproj", context.FixPath(@"C:\s\App", @"..\Lib\Lib.csproj", '\\'));
            // A leading "~" stands for the base folder itself, so the result stays under App.
            Assert.Equal("/s/App/Lib/Lib.csproj", context.FixPath("/s/App", "~/Lib/Lib.csproj", '/'));
            // A rooted path ignores the base, and the doubled separator and "." are collapsed.
            Assert.Equal("/s/Lib/Lib.csproj", context.FixPath("/s/App", "/s//./Lib/Lib.csproj", '/'));

            var resolver = new VariableResolver();
            var variables = new Dictionary<string, string> { { "SolutionDir", "/s/" } };
            // SolutionDir is replaced while $(A) is left as written. In contrast, $(Other) below
            // throws and reports the variable name.
            Assert.Equal("/s/Lib/$(A)", resolver.Replace("$(SolutionDir)Lib/$(A)", variables));
            // With null variables, $(SolutionDir) becomes empty.
            Assert.Equal("Lib", resolver.Replace("$(SolutionDir)Lib", null));
            var unknown = Assert.Throws<VariableResolver.UnknownVariableException>(() => resolver.Replace("$(Other)Lib", variables));
            Assert.Equal("Other", unknown.Variable);
        }

        [Fact]
        public void ErrorPaths_AreReported()
        {
            // Two.csproj has two Version elements, and App references a project that does not
            // exist on disk.
            var dir = WriteSolution(
                "Two/Two.csproj", "<Project><PropertyGroup><Version>1.0.0</Version></PropertyGroup><PropertyGroup><Version>2.0.0</Version></PropertyGroup></Project>",
                "App/App.csproj", Csproj("1.0.0", "<ProjectReference Include=\"../Gone/Gone.csproj\" />"));
            var context = new ProjectFileContext();
            var two = context.ReadProjectRecursively(Path.Combine(dir, "Two/Two.csproj"));
            // A required version is set so the update has something to write.
            two.RequiredVersion = new SemanticVersioning.Version("3.0.0");

            Assert.StartsWith("Multiple version tags found", Assert.Throws<Exception>(() => context.UpdateProjectFileVersion(two, null)).Message);
            Assert.EndsWith("Gone.csproj does not exist", Assert.Throws<Exception>(() => context.ReadProjectRecursively(Path.Combine(dir, "App/App.csproj"))).Message);
            // With no arguments, Main prints its usage line and returns 1.
            Assert.NotEqual(0, Program.Main(new string[0]));
        }
    }
}
