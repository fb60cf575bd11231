namespace SelveLix.Core.Updates;

/// <summary>
/// Which package format this system installs (from /etc/os-release) and how its package tool is
/// run on a downloaded file.
/// </summary>
public static class SystemPackage
{
    /// <summary>The KEY=value pairs of os-release text, quotes taken off.</summary>
    public static Dictionary<string, string> ParseOsRelease(string text)
    {
        var values = new Dictionary<string, string>();
        foreach (var line in text.Split('\n'))
        {
            int equals = line.IndexOf('=');
            if (equals > 0 && !line.StartsWith('#')) values[line[..equals].Trim()] = line[(equals + 1)..].Trim().Trim('"', '\'');
        }
        return values;
    }

    /// <summary>This system's /etc/os-release (or /usr/lib/os-release); empty when neither can be read.</summary>
    public static Dictionary<string, string> ReadOsRelease()
    {
        foreach (var path in new[] { "/etc/os-release", "/usr/lib/os-release" })
            try { return ParseOsRelease(File.ReadAllText(path)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return [];
    }

    /// <summary>The format named by os-release values: ID first, then each ID_LIKE entry; null when none is known.</summary>
    public static PackageFormat? Detect(IReadOnlyDictionary<string, string> osRelease)
    {
        foreach (var id in (osRelease.GetValueOrDefault("ID") + " " + osRelease.GetValueOrDefault("ID_LIKE")).ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (id is "debian" or "ubuntu") return PackageFormat.Deb;
            if (id is "fedora" or "rhel" or "centos") return PackageFormat.RpmFedora;
            if (id.StartsWith("opensuse", StringComparison.Ordinal) || id is "suse" or "sles") return PackageFormat.RpmOpenSuse;
            if (id is "arch") return PackageFormat.Arch;
        }
        return null;
    }

    /// <summary>This system's format.</summary>
    public static PackageFormat? Current() => Detect(ReadOsRelease());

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
