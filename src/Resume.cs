/*
 * Holds a version, an optional size, and lists of strings grouped by key.
 */
using System.Collections.Generic;

internal sealed class Resume
{
    public string Version;
    public long? Taille;
    public Dictionary<string, List<string>> Nouveautes;
}
