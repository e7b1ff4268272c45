/*
 * Builds an in-memory graph of a solution's projects and raises their versions so each project is
 * at least as high as what it depends on. SolutionContext runs the dotnet CLI to list projects,
 * and ProjectFileContext parses each .csproj into a ProjectModel cached in FoundProjects,
 * following project references recursively before package references are linked to projects by
 * name or PackageId. Dependency threads are then the root-to-leaf paths through those links;
 * ScanForUpdates walks each from leaf to root setting RequiredVersion, and UpdateAllProjects
 * writes versions back into .csproj and .nuspec files. Each step reads what the previous one
 * filled in, so they run in that order.
 */
using SemanticVersioning;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using NuspecSync.Common;
using Version = SemanticVersioning.Version;

namespace NuspecSync
{
    /// <summary>
    /// Holds the project cache shared by the reading, thread-building and updating methods; one
    /// instance covers one solution.
    /// </summary>
    public class ProjectFileContext
    {
        /// <summary>
        /// Receives scan and solution progress messages, while VerboseOutput messages go straight
        /// to the console.
        /// </summary>
        public Action<string> Logging;

        /// <summary>
        /// Values for $(...) placeholders in ProjectReference paths; SolutionContext sets
        /// SolutionDir.
        /// </summary>
        public virtual Dictionary<string, string> Environment { get; set; }
        public virtual bool VerboseOutput { get; set; }

        /// <summary>
        /// Keyed by the project file path exactly as passed to ReadProjectRecursively.
        /// </summary>
        public readonly Dictionary<string, ProjectModel> FoundProjects = new Dictionary<string, ProjectModel>();

        /// <summary>
        /// One starting project and its dependency paths; each inner list begins with the start and
        /// ends at a project with no linked references.
        /// </summary>
        public class RecursiveScanModel
        {
            public ProjectModel Parent { get; set; }
            public List<List<ProjectModel>> Threads { get; set; }
        }

        /// <summary>
        /// Collects, once per project name, every project the scan gave a RequiredVersion, then
        /// raises any found project whose package reference points at one of them with a higher
        /// version than its own. Projects raised in that pass are also matched by projects visited
        /// later in it. Each distinct name then gets its .csproj rewritten, and each thread member
        /// with a NuspecFile gets its nuspec synchronized, whether raised or not.
        /// </summary>
        public virtual List<ProjectModel> UpdateAllProjects(RecursiveScanModel scan, string releaseNotes)
        {
            var updateProjects = new List<ProjectModel>();

            foreach (var thread in scan.Threads)
            {
                foreach (var project in thread)
                {
                    if (project.RequiredVersion != null)
                    {
                        updateProjects.Add(project);
                    }
                }
            }

            // GroupBy keeps the first project per name, since the same project appears in several
            // threads.
            updateProjects = updateProjects.GroupBy(p => p.Name).Select(p => p.First()).ToList();

            foreach (var project in FoundProjects.Values)
            {
                var packages = project.PackageReferences;
                if (packages != null)
                {
                    foreach (var package in packages)
                    {
                        if (package.Project != null && updateProjects.Contains(package.Project))
                        {
                            var packageVersion = package.Project.RequiredVersion ?? package.Project.Version;
                            if (packageVersion != null)
                            {
                                // E.g. Lib needs 1.3.0 and App is 1.2.0 and references Lib as a
                                // package: App's RequiredVersion becomes 1.3.0 and App is queued
                                // too.
                                if (packageVersion > (project.RequiredVersion ?? project.Version))
                                {
                                    project.RequiredVersion = package.Project.RequiredVersion;
                                    updateProjects.Add(project);
                                }
                            }
                        }
                    }
                }
            }

            // Grouped again because projects raised above can be queued after an entry with the
            // same name already exists.
            foreach (var project in updateProjects.GroupBy(p => p.Name).Select(p => p.First()))
            {
                UpdateProjectFile(project, releaseNotes);
            }

            var synchronizer = new NuspecSynchronizer();

            if (VerboseOutput)
            {
                synchronizer.Logging = (log) => Console.WriteLine(log);
            }

            foreach (var thread in scan.Threads)
            {
                foreach (var project in thread)
                {
                    if (!string.IsNullOrEmpty(project.NuspecFile))
                    {
                        // NuspecFile is relative to the project's own directory.
                        var nuspecFile = Path.Combine(Path.GetDirectoryName(project.ProjectFile), project.NuspecFile);
                        if (!File.Exists(nuspecFile))
                        {
                            Console.WriteLine($"Can't find {nuspecFile}");
                            continue;
                        }

                        if (VerboseOutput)
                            Console.WriteLine($"UpdateNuspecFile {nuspecFile}");
                        // Projects that were not raised pass their current Version; empty release
                        // notes are replaced by a fixed text.
                        synchronizer.UpdateNuspecFile(project, nuspecFile, project.RequiredVersion ?? project.Version, !string.IsNullOrEmpty(releaseNotes) ? releaseNotes : "Release nodes missing", FoundProjects);
                    }
                }
            }

            return updateProjects;
        }

        public virtual void UpdateProjectFile(ProjectModel project, string releaseNotes)
        {
            if (VerboseOutput)
            {
                Console.WriteLine($"Upgrading {project.Name} from {project.Version} to {project.RequiredVersion}");
            }

            UpdateProjectFileVersion(project, releaseNotes);
        }

        /// <summary>
        /// Copies the version parts into a new instance so each RequiredVersion is its own object
        /// rather than the scan's running maximum.
        /// </summary>
        public virtual Version CreateNew(Version version)
        {
            return new Version(version.Major, version.Minor, version.Patch, version.PreRelease, version.Build);
        }

        /// <summary>
        /// For each thread, walks from the deepest project back to the start, carrying the highest
        /// Version or RequiredVersion seen so far, and sets RequiredVersion on any project below
        /// it. highestVersion restarts per thread, but a RequiredVersion set by an earlier thread
        /// feeds back in, so a project shared by threads ends at the highest of them. E.g. thread
        /// [App 1.0.0, Lib 1.2.0] visits Lib first, the maximum becomes 1.2.0, and App gets
        /// RequiredVersion 1.2.0.
        /// </summary>
        public virtual void ScanForUpdates(RecursiveScanModel scan)
        {
            foreach (var thread in scan.Threads)
            {
                Logging?.Invoke("Scan dependencies");
                Version highestVersion = null;

                foreach (var project in thread.AsEnumerable().Reverse())
                {
                    var output = $"Scan {project.Name} [{project.Version}]";
                    // Projects without a Version are skipped and do not change the running
                    // maximum.
                    if (project.Version == null)
                    {
                        output += $"Project {project.Name} has no version indicator";
                        continue;
                    }

                    // The first versioned project visited in the thread seeds the maximum.
                    if (highestVersion == null) highestVersion = CreateNew(project.Version);

                    if (project.RequiredVersion > highestVersion)
                    {
                        // higher version required in another project
                        highestVersion = CreateNew(project.RequiredVersion);
                    }

                    if (project.Version > highestVersion)
                    {
                        highestVersion = CreateNew(project.Version);
                    }

                    if (project.RequiredVersion < highestVersion || project.Version < highestVersion)
                    {
                        project.RequiredVersion = CreateNew(highestVersion);
                    }
                }
            }
        }

        /// <summary>
        /// Builds one scan model per found project, so every project is also the start of its own
        /// threads; package references must be linked beforehand or only project references are
        /// followed.
        /// </summary>
        public virtual List<RecursiveScanModel> CreateDependancyThreadsAllProjectsRecursive()
        {
            var threads = new List<RecursiveScanModel>();
            foreach (var project in FoundProjects.Values)
            {
                RecursiveScanModel projectThreads = new RecursiveScanModel()
                {
                    Parent = project,
                    Threads = new List<List<ProjectModel>>()
                };
                List<ProjectModel> currentList = new List<ProjectModel>();
                FillProjectDependencyListRecursive(projectThreads, currentList, project, 0);
                threads.Add(projectThreads);
            }

            return threads;
        }

        /// <summary>
        /// Same walk for a single start project; Parent stays null here.
        /// </summary>
        public virtual RecursiveScanModel CreateDependancyThreadsRecursive(ProjectModel project)
        {
            RecursiveScanModel projectThreads = new RecursiveScanModel()
            {
                Threads = new List<List<ProjectModel>>()
            };
            List<ProjectModel> currentList = new List<ProjectModel>();
            FillProjectDependencyListRecursive(projectThreads, currentList, project, 0);
            return projectThreads;
        }

        /// <summary>
        /// Two spaces per depth level, used to indent verbose trace lines.
        /// </summary>
        public virtual string Spaces(int depth)
        {
            string s = string.Empty;
            for (int i = 0; i < depth; i++)
                s += "  ";
            return s;
        }

        /// <summary>
        /// Depth-first walk that adds a copy of the current path to the threads whenever a project
        /// has no linked project or package references. Each child gets its own copy of the path,
        /// so siblings never see each other, and a project already on the path ends that branch
        /// without adding a thread. E.g. A referencing B and C, with C referencing B, gives [A,B]
        /// and [A,C,B].
        /// </summary>
        public virtual void FillProjectDependencyListRecursive(RecursiveScanModel projectThreads, List<ProjectModel> currentList, ProjectModel project, int depth)
        {
            if (VerboseOutput)
            {
                Console.WriteLine(Spaces(depth) + $" FindHigherVersionRecursive {project.Name}");
            }

            if (project == null) return;
            if (currentList.Contains(project))
            {
                if (VerboseOutput)
                {
                    Console.WriteLine(Spaces(depth) + $"{project.Name} already in list");
                }
                return;
            }

            currentList.Add(project);
            var next = new List<ProjectModel>();
            // Both reference lists must be non-null, as ReadProjectPackagesAndProjectReferences
            // creates them.
            next.AddRange(project.ProjectReferences.Where(p => p.Project != null).Select(p => p.Project));
            next.AddRange(project.PackageReferences.Where(r => r.Project != null).Select(r => r.Project));
            if (!next.Any())
            {
                projectThreads.Threads.Add(new List<ProjectModel>(currentList));
                return;
            }

            foreach (var p in next)
            {
                FillProjectDependencyListRecursive(projectThreads, new List<ProjectModel>(currentList), p, depth + 1);
            }
        }

        /// <summary>
        /// Deserializes the file through the Project class and returns the PropertyGroup's Version
        /// text, or null when either element is missing.
        /// </summary>
        public virtual string ReadVersion(string projectFile)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(Project));
            using FileStream fileStream = new FileStream(projectFile, FileMode.Open);
            var project = serializer.Deserialize(fileStream) as Project;

            return project?.PropertyGroup?.Version;
        }

        /// <summary>
        /// Returns the cached model for a path already seen; otherwise reads, caches and resolves
        /// its project references recursively. A null or empty path gives null.
        /// </summary>
        public virtual ProjectModel ReadProjectRecursively(string projectFileFullPath)
        {
            if (string.IsNullOrEmpty(projectFileFullPath))
            {
                return null;
            }

            var project = FoundProjects.ContainsKey(projectFileFullPath) ? FoundProjects[projectFileFullPath] : ReadProjectPackagesAndProjectReferences(projectFileFullPath);

            if (project != null && !FoundProjects.ContainsKey(projectFileFullPath))
            {
                // Added before recursing so a reference cycle back to this path finds the cached
                // entry instead of reading it again.
                FoundProjects.Add(projectFileFullPath, project);

                if (project.ProjectReferences.Any())
                {
                    foreach (var projectReference in project.ProjectReferences)
                    {
                        if (projectReference.Project == null)
                            projectReference.Project = ReadProjectRecursively(projectReference.Path);
                    }
                }
            }

            return project;
        }

        /// <summary>
        /// Expands $(...) placeholders with vars; an unknown name throws when vars is non-empty.
        /// </summary>
        public virtual string ResolveTemplate(string path, Dictionary<string, string> vars)
        {
            return new VariableResolver().Replace(path, vars);
        }

        public virtual string FixPath(string basePath, string path)
        {
            return FixPath(basePath, path, Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Paths starting with . or ~ are resolved against basePath; others are normalized on their
        /// own.
        /// </summary>
        public virtual string FixPath(string basePath, string path, char directorySeparatorChar)
        {
            path = NormalizeDirectorySeparators(path, directorySeparatorChar);
            if (path.StartsWith(".") || path.StartsWith("~"))
            {
                return PathHelpers.Normalize(basePath, path);
            }

            return PathHelpers.Normalize(path);
        }

        /// <summary>
        /// Converts the other separator into the given one; only / and \ are accepted. E.g. with
        /// '/', ..\Lib\Lib.csproj becomes ../Lib/Lib.csproj.
        /// </summary>
        public virtual string NormalizeDirectorySeparators(string path, char directorySeparatorChar)
        {
            switch (directorySeparatorChar)
            {
                case '/':
                    path = path.Replace('\\', directorySeparatorChar);
                    break;
                case '\\':
                    path = path.Replace('/', directorySeparatorChar);
                    break;
                default:
                    throw new Exception($"DirectorySeparatorChar is unexpected: '{directorySeparatorChar}'");
            }
            
            return path;
        }

        /// <summary>
        /// Rewrites the project file: its single Version element gets RequiredVersion, and package
        /// references to known projects get their versions. Throws when the file is missing or has
        /// more than one Version element; with none, only package references are changed. The file
        /// is saved only when something was set, and the return value says whether it was.
        /// </summary>
        public bool UpdateProjectFileVersion(ProjectModel project, string releaseNotes)
        {
            if (!File.Exists(project.ProjectFile))
            {
                throw new Exception($"{project.ProjectFile} does not exist");
            }

            var doc = new XmlDocument();
            doc.Load(project.ProjectFile);
            XmlElement root = doc.DocumentElement;

            // The XPath uses no namespace prefix, so it matches only elements without an XML
            // namespace.
            var versions = root.SelectNodes("//Project/PropertyGroup/Version").Cast<XmlNode>();
            var counted = 0;
            if (versions.Count() > 1)
            {
                throw new Exception($"Multiple version tags found in {project.ProjectFile}");
            }

            if (versions.Count() == 1)
            {
                versions.First().InnerText = project.RequiredVersion.ToString();
                counted++;
            }
            else
            {
                Console.WriteLine($"Appending version to {project.ProjectFile} not yet implemented");
            }

            if (VerboseOutput)
            {
                Console.WriteLine($"Attempt to update projectreference for {project.ProjectFile}");
            }

            // Each package reference whose name matches a known project gets that project's
            // RequiredVersion, or its current Version when it was not raised.
            foreach (var packageReferenceName in project.PackageReferences.Select(r => r.Name))
            {
                if (VerboseOutput)
                {
                    Console.WriteLine($"  found {packageReferenceName}");
                }

                // Looked up by project Name only, case-insensitively; PackageId is not used here,
                // unlike the link in ReadResponseAsProjects.
                var projectListElement = FoundProjects.Where(f => string.Equals(f.Value.Name, packageReferenceName, StringComparison.OrdinalIgnoreCase)).Select(f => f.Value).FirstOrDefault();
                if (projectListElement == null) continue;
                if (projectListElement.Version == null) continue;

                XmlNode packageRefereceNode = null;
                // The first PackageReference whose Include equals the name wins; Update attributes
                // are not matched here.
                foreach (XmlNode node in root.SelectNodes("//Project/ItemGroup/PackageReference"))
                {
                    if (VerboseOutput)
                    {
                        Console.WriteLine($"  available node {node.Attributes["Include"]?.Value}");
                    }

                    if (string.Equals(node.Attributes["Include"]?.Value ?? "", packageReferenceName, StringComparison.OrdinalIgnoreCase))
                    {
                        packageRefereceNode = node;
                        break;
                    }
                }

                if (packageRefereceNode == null)
                {
                    if (VerboseOutput)
                    {
                        Console.WriteLine("  not found");
                    }

                    continue;
                }

                if (VerboseOutput)
                {
                    Console.WriteLine($"attempt to update packagereference {packageReferenceName} to version {projectListElement.RequiredVersion ?? projectListElement.Version} in {project.ProjectFile}");
                }

                packageRefereceNode.Attributes["Version"].Value = (projectListElement.RequiredVersion ?? projectListElement.Version).ToString();
                counted++;
            }

            if (counted > 0)
            {
                // FileMode.Create truncates the file so the saved XML fully replaces the old
                // content.
                using (var stream = new FileStream(project.ProjectFile, FileMode.Create))
                {
                    doc.Save(stream);
                }
            }

            return counted > 0;
        }

        private Regex matchDefaultVersion = new Regex(@"^([0-9]{1,}\.[0-9]{1,}\.[0-9]{1,})\.([0-9]{1,})$", RegexOptions.Compiled);

        public Version GetVersion(string version)
        {
            if (matchDefaultVersion.IsMatch(version))
            {
                var match = matchDefaultVersion.Match(version);
                return new Version($"{match.Groups[1]}-{match.Groups[2]}");
            }

            return new Version(version);
        }

        /// <summary>
        /// Parses one .csproj into a ProjectModel without following references. A missing Version
        /// defaults to 0.0.0 and a missing IsPackable to false. ProjectReference paths are expanded
        /// from Environment and resolved against the project's directory; PackageReference items
        /// take their name from Include, or from Update when Include is empty, and keep the raw
        /// Version string. The Project links in both lists are left null for the callers to fill.
        /// </summary>
        public virtual ProjectModel ReadProjectPackagesAndProjectReferences(string projectFileFullPath)
        {
            var projFileFullPath = Path.GetFullPath(projectFileFullPath);

            var projectDirectory = Path.GetDirectoryName(projFileFullPath);
            if (!File.Exists(projFileFullPath))
            {
                throw new Exception($"{projFileFullPath} does not exist");
            }

            if (VerboseOutput)
            {
                Console.WriteLine($"Read projectfile {projectFileFullPath}");
            }

            var doc = new XmlDocument();
            doc.Load(projectFileFullPath);
            XmlElement root = doc.DocumentElement;
            var project = new ProjectModel
            {
                Name = Path.GetFileNameWithoutExtension(projectFileFullPath),
                ProjectFile = projectFileFullPath,
                Version = GetVersion(root.SelectNodes("//Project/PropertyGroup/Version").Cast<XmlNode>().FirstOrDefault()?.InnerText ?? "0.0.0"),
                PackageId = root.SelectNodes("//Project/PropertyGroup/PackageId").Cast<XmlNode>().FirstOrDefault()?.InnerText,
                IsPackable = Convert.ToBoolean(root.SelectSingleNode("//Project/PropertyGroup/IsPackable")?.InnerText ?? "false"),
                PackageReferences = new List<PackageReferenceModel>(),
                ProjectReferences = new List<ProjectReferenceModel>(),
                NuspecFile = root.SelectSingleNode("//Project/PropertyGroup/NuspecFile")?.InnerText
            };

            // read project references
            foreach (XmlNode node in root.SelectNodes("//Project/ItemGroup/ProjectReference"))
            {
                var path = node.Attributes["Include"]?.Value;
                if (string.IsNullOrEmpty(path))
                {
                    continue;
                }

                path = ResolveTemplate(path, Environment);
                path = FixPath(projectDirectory, path);

                project.ProjectReferences.Add(new ProjectReferenceModel()
                {
                    Name = Path.GetFileNameWithoutExtension(path),
                    Path = path
                });
            }

            // Relative to the root element, so only ItemGroups directly under it are read.
            foreach (XmlNode node in root.SelectNodes("ItemGroup/PackageReference"))
            {
                var name = node.Attributes["Include"]?.Value;
                if (string.IsNullOrEmpty(name))
                {
                    name = node.Attributes["Update"]?.Value;
                    if (string.IsNullOrEmpty(name))
                    {
                        continue;
                    }
                }

                project.PackageReferences.Add(new PackageReferenceModel()
                {
                    Name = name,
                    Version = node.Attributes["Version"]?.Value
                });
            }

            return project;
        }
    }

    public class SolutionContext
    {
        public Action<string> Logging;

        /// <summary>
        /// Lists the solution's projects with the dotnet CLI and reads each one; project paths in
        /// the output are relative to the solution's directory.
        /// </summary>
        public virtual ProjectFileContext ReadSolution(string solutionFile)
        {
            Logging?.Invoke("Solutionfile " + solutionFile);

            var path = Path.GetDirectoryName(solutionFile);

            using var proc = new Process()
            {
                StartInfo = new ProcessStartInfo()
                {
                    FileName = "dotnet",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                }
            };
            proc.StartInfo.ArgumentList.Add("sln");
            proc.StartInfo.ArgumentList.Add(solutionFile);
            proc.StartInfo.ArgumentList.Add("list");
            Logging?.Invoke($"Execute {proc.StartInfo.FileName} {string.Join(" ", proc.StartInfo.ArgumentList)}");
            proc.Start();
            return ReadResponseAsProjects(proc, ref path);
        }

        /// <summary>
        /// Reads the CLI output line by line, treating each line ending in .csproj as a project
        /// path and logging the rest. The context is created on the first project file that exists,
        /// so null is returned when none is found. SolutionDir carries a trailing separator so
        /// $(SolutionDir)src/A.csproj joins without a missing separator.
        /// </summary>
        protected virtual ProjectFileContext ReadResponseAsProjects(Process proc, ref string basePath)
        {
            ProjectFileContext context = null;
            while (!proc.StandardOutput.EndOfStream)
            {
                string line = proc.StandardOutput.ReadLine();
                if (line.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase))
                {
                    var projFile = Path.Combine(basePath, line);
                    Logging?.Invoke($"Found project {projFile}");
                    if (File.Exists(projFile))
                    {
                        if (context is null)
                        {
                            context = new ProjectFileContext()
                            {
                                Logging = this.Logging,
                                Environment = new Dictionary<string, string>() { { "SolutionDir", basePath + Path.DirectorySeparatorChar } }
                            };
                        }

                        context.ReadProjectRecursively(projFile);
                    }
                }
                else
                {
                    Logging?.Invoke($"Skip line {line}");
                }
            }

            // Only now are all projects known, so package references are linked to them here.
            foreach (var package in context?.FoundProjects.Values.SelectMany(p => p.PackageReferences) ?? Enumerable.Empty<PackageReferenceModel>())
            {
                package.Project = context.FoundProjects.Values.FirstOrDefault(p => string.Equals(p.Name, package.Name, StringComparison.OrdinalIgnoreCase) || string.Equals(p.PackageId, package.Name, StringComparison.OrdinalIgnoreCase));
            }

            return context;
        }
    }

    /// <summary>
    /// One project read from its .csproj; RequiredVersion is set by the scan when a dependency is
    /// higher.
    /// </summary>
    public class ProjectModel
    {
        public string Name { get; set; }
        public string ProjectFile { get; set; }
        public string PackageId { get; set; }
        public string NuspecFile { get; set; }
        public bool IsPackable { get; set; }
        public Version Version { get; set; }
        /// <summary>
        /// UpdateAllProjects can also raise it; the file writers use RequiredVersion ?? Version.
        /// </summary>
        public Version RequiredVersion { get; set; }
        public List<PackageReferenceModel> PackageReferences { get; set; }
        public List<ProjectReferenceModel> ProjectReferences { get; set; }
    }

    public class PackageReferenceModel
    {
        public string Name { get; set; }
        /// <summary>
        /// Raw attribute text as read from the file, not parsed.
        /// </summary>
        public string Version { get; set; }
        /// <summary>
        /// Set by ReadResponseAsProjects when the name matches a project in the solution.
        /// </summary>
        public ProjectModel Project { get; set; }
    }

    public class ProjectReferenceModel
    {
        public string Name { get; set; }
        /// <summary>
        /// Already expanded and normalized by FixPath.
        /// </summary>
        public string Path { get; set; }
        /// <summary>
        /// Filled by ReadProjectRecursively.
        /// </summary>
        public ProjectModel Project { get; set; }
    }

    /// <summary>
    /// The part of a .csproj that ReadVersion deserializes.
    /// </summary>
    public class Project
    {
        public ProjectPropertyGroup PropertyGroup { get; set; }

        public class ProjectPropertyGroup
        {
            public string Version { get; set; }
        }
    }
}
