/*
 * Reads the solution named on the command line and, for each scan the context builds, runs
 * ScanForUpdates before UpdateAllProjects with the given release notes. Each project the updates
 * return is printed with its old and new version. The exit code is 1 when no solution file is
 * given or no project is found, otherwise 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NuspecSync
{
    public class Program
    {
        public static int Main(string[] args)
        {
            string solutionFile = null;
            string releaseNotes = null;
            var verbose = false;
            // Any argument that is not a flag sets the solution file, so the last one wins. A
            // trailing --release-notes with nothing after it falls to the else branch and becomes
            // the solution file.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--verbose")
                    verbose = true;
                else if (args[i] == "--release-notes" && i + 1 < args.Length)
                    releaseNotes = args[++i];
                else
                    solutionFile = args[i];
            }

            if (solutionFile == null)
            {
                Console.WriteLine("Usage: NuspecSync <solution file> [--release-notes <text>] [--verbose]");
                return 1;
            }

            var solution = new SolutionContext();
            if (verbose)
            {
                solution.Logging = (log) => Console.WriteLine(log);
            }

            var context = solution.ReadSolution(Path.GetFullPath(solutionFile));
            if (context == null)
            {
                Console.WriteLine($"No project found in {solutionFile}");
                return 1;
            }

            context.VerboseOutput = verbose;
            var updated = new List<ProjectModel>();
            foreach (var scan in context.CreateDependancyThreadsAllProjectsRecursive())
            {
                context.ScanForUpdates(scan);
                updated.AddRange(context.UpdateAllProjects(scan, releaseNotes));
            }

            // A project returned by more than one scan is listed once.
            foreach (var project in updated.Distinct())
            {
                Console.WriteLine($"{project.Name}: {project.Version} -> {project.RequiredVersion}");
            }

            return 0;
        }
    }
}
