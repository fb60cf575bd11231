/*
 * Runs a named program with an argument list and returns an int paired with a string.
 */
namespace SelveLix.Core;

public delegate (int, string) CommandRunner(string program, IReadOnlyList<string> arguments);
