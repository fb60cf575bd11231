/*
 * Four package formats: Deb, RPM for Fedora or openSUSE, and Arch.
 */
namespace SelveLix.Core;

public enum PackageFormat
{
    Deb,
    RpmFedora,
    RpmOpenSuse,
    Arch,
}
