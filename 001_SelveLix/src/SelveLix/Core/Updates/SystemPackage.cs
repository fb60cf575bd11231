namespace SelveLix.Core.Updates;

/// <summary>
/// Which package format this system installs (from /etc/os-release) and how its package tool is
/// run on a downloaded file.
/// </summary>
public static class SystemPackage
{
    /// <summary>The format named by os-release text: ID first, then each ID_LIKE entry; null when none is known.</summary>
    public static PackageFormat? Detect(string osRelease)
    {
        string Value(string key) => osRelease.Split('\n').Select(l => l.Trim())
            .FirstOrDefault(l => l.StartsWith(key + "=", StringComparison.Ordinal))?[(key.Length + 1)..].Trim('"', '\'') ?? "";
        foreach (var id in (Value("ID") + " " + Value("ID_LIKE")).ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (id is "debian" or "ubuntu") return PackageFormat.Deb;
            if (id is "fedora" or "rhel" or "centos") return PackageFormat.RpmFedora;
            if (id.StartsWith("opensuse", StringComparison.Ordinal) || id is "suse" or "sles") return PackageFormat.RpmOpenSuse;
            if (id is "arch") return PackageFormat.Arch;
        }
        return null;
    }

    /// <summary>This system's format, read from /etc/os-release (or /usr/lib/os-release).</summary>
    public static PackageFormat? Current()
    {
        foreach (var path in new[] { "/etc/os-release", "/usr/lib/os-release" })
            if (File.Exists(path)) return Detect(File.ReadAllText(path));
        return null;
    }

    /// <summary>The package tool's command for the file; through pkexec unless already root.</summary>
    public static (string Program, string[] Arguments) InstallCommand(PackageFormat format, string file, bool root)
    {
        file = Path.GetFullPath(file);
        string[] tool = format switch
        {
            PackageFormat.Deb => ["apt-get", "install", "-y", file],
            PackageFormat.RpmFedora => ["dnf", "install", "-y", file],
            PackageFormat.RpmOpenSuse => ["zypper", "--non-interactive", "install", file],
            _ => ["pacman", "-U", "--noconfirm", file],
        };
        return root ? (tool[0], tool[1..]) : ("pkexec", tool);
    }

    /// <summary>Installs the file; a non-zero exit throws with the tool's output.</summary>
    public static void Install(CommandRunner run, PackageFormat format, string file, bool root)
    {
        var (program, arguments) = InstallCommand(format, file, root);
        var (code, output) = run(program, arguments);
        if (code != 0)
            throw new IOException(output.Trim() is { Length: > 0 } text ? text : $"{program} ended with code {code}.");
    }
}
