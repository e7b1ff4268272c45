using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Version = SemanticVersioning.Version;

namespace NuspecSync
{
    /// <summary>
    /// Rewrites one .nuspec file in place: its version, its release notes and the versions of the
    /// dependencies that are projects of the solution. Works with and without a default namespace.
    /// </summary>
    public class NuspecSynchronizer
    {
        public Action<string> Logging;

        public virtual void UpdateNuspecFile(ProjectModel project, string nuspecFile, Version version, string releaseNotes, Dictionary<string, ProjectModel> foundProjects)
        {
            var doc = new XmlDocument();
            doc.Load(nuspecFile);
            var ns = doc.DocumentElement.NamespaceURI;
            var metadata = doc.DocumentElement["metadata", ns];

            SetValue(metadata["version", ns], version.ToString(), $"{project.Name} version");

            var notes = metadata["releaseNotes", ns] ?? (XmlElement)metadata.AppendChild(doc.CreateElement("releaseNotes", ns));
            SetValue(notes, releaseNotes, $"{project.Name} releaseNotes");

            // Dependencies stand directly under dependencies or inside a group.
            foreach (XmlElement dependency in metadata.GetElementsByTagName("dependency", ns))
            {
                var id = dependency.GetAttribute("id");
                var dependencyProject = foundProjects.Values.FirstOrDefault(p => string.Equals(p.PackageId ?? p.Name, id, StringComparison.OrdinalIgnoreCase));
                var dependencyVersion = dependencyProject?.RequiredVersion ?? dependencyProject?.Version;
                if (dependencyVersion != null)
                {
                    dependency.SetAttribute("version", dependencyVersion.ToString());
                    Logging?.Invoke($"{project.Name} dependency {id} = {dependencyVersion}");
                }
            }

            doc.Save(nuspecFile);
        }

        private void SetValue(XmlElement element, string value, string name)
        {
            element.InnerText = value;
            Logging?.Invoke($"{name} = {value}");
        }
    }
}
