using System.Globalization;

namespace EVRARO.Editing;

/// <summary>
/// Identifiers taken from a project in turn: the identifiers in use are read once, rather than again for each one taken.
/// </summary>
/// <remarks>
/// Taking identifiers one at a time through <see cref="ProjectQueries.UsedIds"/> reads every clip of every track over again for each.
/// This remembers what has been taken, and <see cref="Stamp"/> carries the project's counter past it exactly once, on what a command
/// returns.
/// </remarks>
internal sealed class IdPool
{
    private readonly Project _project;
    private readonly int _start;
    private int _next;
    private HashSet<string>? _used;

    public IdPool(Project project)
    {
        _project = project;
        // A counter of 0 or below starts at 1, so numbers begin at 1.
        _start = _next = Math.Max(1, project.NextId);
    }

    /// <summary>One identifier of a prefix, with the lowest number from the counter on that is not in use.</summary>
    public string Take(string prefix)
    {
        // The used set is read on the first take only, and a pool that takes nothing never reads
        // it.
        var used = _used ??= ProjectQueries.UsedIds(_project);
        string id;
        // The counter moves on for every try, so a number already used under any prefix is never
        // tried again; with counter 5 and "c5" taken, "c6" is handed out and the counter stands at
        // 7.
        do id = prefix + _next++.ToString(CultureInfo.InvariantCulture);
        while (!used.Add(id));
        return id;
    }

    /// <summary>What a command returns, with the counter carried past everything the pool took: once, whatever it took.</summary>
    public Project Stamp(Project project) => _next != _start && project.NextId < _next ? project with { NextId = _next } : project;
}
