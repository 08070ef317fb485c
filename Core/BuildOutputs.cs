namespace DiskCleaner.Core;

/// <summary>Finds project build output: folders a project's next build recreates, recognised by
/// the project file beside them.</summary>
public static class BuildOutputs
{
    /// <summary>The build output folders of the projects under root (full paths, no trailing
    /// separator), outermost only; folders it can't read are passed over.</summary>
    public static List<string> Find(string root, CancellationToken token)
    {
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Tree.Walk(root, token, (_, entries) =>
        {
            var outputs = OutputsOf(entries.OfType<FileInfo>().Select(f => f.Name));
            foreach (var dir in entries.OfType<DirectoryInfo>())
                if (outputs.Contains(dir.Name) && !Tree.IsLink(dir))
                    found.Add(dir.FullName);
        },
        // Never into build output (so nothing found lies inside another), nor into version
        // control and package folders, which hold no project's own output and can be huge.
        dir => !found.Contains(dir.FullName) && !dir.Name.StartsWith('.') &&
               !dir.Name.Equals("node_modules", StringComparison.OrdinalIgnoreCase));
        return found.ToList();
    }

    /// <summary>The names of the build output folders that the project files among these file
    /// names make: Cargo's and Maven's target, Gradle's build, and .NET's bin and obj.</summary>
    internal static HashSet<string> OutputsOf(IEnumerable<string> fileNames)
    {
        var outputs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in fileNames)
        {
            switch (name.ToLowerInvariant())
            {
                case "cargo.toml" or "pom.xml": outputs.Add("target"); break;
                case "build.gradle" or "build.gradle.kts": outputs.Add("build"); break;
                case var n when n.EndsWith(".csproj") || n.EndsWith(".fsproj") || n.EndsWith(".vbproj"):
                    outputs.Add("bin");
                    outputs.Add("obj");
                    break;
            }
        }
        return outputs;
    }
}
