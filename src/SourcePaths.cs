using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace EVRARO.Editing
{
    /// <summary>One <see cref="SourcePaths.Locate"/> answer — <b>where</b> the source file is,
    /// <b>how</b> it was found, and whether the file found differs from the recorded one.</summary>
    public sealed record SourceLookup(string Path, SourceFoundBy By, bool FingerprintDiffers);

    /// <summary>The source files a <c>.axe</c> project points at, resolved against the place the
    /// project was last known at. <see cref="Offline"/> carries the <see cref="MediaSource.Id"/>s
    /// that could not be found; <see cref="Changed"/> carries the <see cref="MediaSource.Id"/>s
    /// whose file was found but no longer matches the recorded one.</summary>
    public sealed record SourceResolution(Project Project, ImmutableArray<string> Notices, ImmutableArray<string> Offline, ImmutableArray<string> Changed);

    /// <summary>Source file addressing and restoration — pure and shared by every form that writes
    /// an <c>.axe</c>, so the way a source is addressed is one decision, not two.
    ///
    /// A project references its media by a path relative to the <c>.acp</c> folder, with a full
    /// path as the fallback, so the relative form has to be resolved against the place the
    /// project was last known at before anything else is looked at.
    ///
    /// The repair (<see cref="Resolve"/>) never loses an address: a source the program cannot
    /// find opens with an explicit notice and saves with the stored address.</summary>
    public static class SourcePaths
    {
        /// <summary>How deep a search goes below each searched folder.</summary>
        public const int SearchDepth = 12;

        /// <summary>The most files one search will enumerate before it gives up.</summary>
        public const int SearchFileLimit = 200_000;

        /// <summary>The longest a search is allowed to go on for.</summary>
        public static readonly TimeSpan SearchTimeLimit = TimeSpan.FromSeconds(10);

        /// <summary>How close a timestamp must land to count as the same file — the file system
        /// rounds it differently from a FILETIME.</summary>
        public static readonly TimeSpan ModifiedTolerance = TimeSpan.FromSeconds(2);

        /// <summary>Both forms one path should be written in — the relative form, relative to the
        /// folder the <c>.acp</c> is in, and the full form beside it. The relative form is null
        /// when the path cannot be expressed relative to that folder (another drive, or a folder
        /// that is not a valid path). The relative form always uses '/' as its separator.</summary>
        public static (string Relative, string Absolute) Describe(string file, string acpFolder)
        {
            // The full form is built first so that both returns below carry it, even when no
            // relative form can be made.
            string absolute = Path.GetFullPath(file);
            string relative;
            try
            {
                relative = Path.GetRelativePath(Path.GetFullPath(acpFolder), absolute);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                return (null, absolute);
            }
            // Path.GetRelativePath hands back the target path unchanged when the two paths share
            // no root, such as another drive. A rooted result therefore means that no relative
            // form exists.
            if (Path.IsPathRooted(relative))
            {
                return (null, absolute);
            }
            // Both separator characters are mapped to '/'. A relative form written on one platform
            // then reads the same on another, and Combine turns it back into the local separator.
            return (relative.Replace(Path.DirectorySeparatorChar, '/').Replace(Path.AltDirectorySeparatorChar, '/'), absolute);
        }

        /// <summary>A source as it should be written: the path taken from where the file IS
        /// (<see cref="MediaSource.ResolvedPath"/>) when that is known, else where the project's
        /// last-known place puts it — and a source the editor could not place stays written as
        /// it was.</summary>
        public static MediaSource ForSave(MediaSource source, string acpFolder, string previousFolder)
        {
            // The file is placed by the previous folder but described against the new one. A
            // project saved to a new place therefore gets its relative form rewritten to match.
            string file = source.ResolvedPath ?? Expected(source, previousFolder);
            if (string.IsNullOrEmpty(file))
            {
                return source;
            }
            (string relative, string absolute) = Describe(file, acpFolder);
            // The same instance comes back when nothing changed, so a caller can tell "no change"
            // by reference.
            return source.Path == relative && source.AbsolutePath == absolute ? source : source with { Path = relative, AbsolutePath = absolute };
        }

        /// <summary>Where the program expects a source to be: the relative form tried before the
        /// full path, so <c>.acp</c> + <c>.axe</c> together keep working on another machine.
        /// Null when the stored address is not a path at all.</summary>
        public static string Expected(MediaSource source, string acpFolder)
        {
            // Combine returns null for an address that is not a path, and the checks below then
            // fall through to the full form.
            string relative = source.Path is { Length: > 0 } p && !string.IsNullOrEmpty(acpFolder) ? Combine(acpFolder, p) : null;
            string absolute = string.IsNullOrEmpty(source.AbsolutePath) ? null : Full(source.AbsolutePath);
            if (relative is not null && File.Exists(relative))
            {
                return relative;
            }
            if (absolute is not null && File.Exists(absolute))
            {
                return absolute;
            }
            // When neither file exists, the relative form is still preferred over the full one, so
            // a missing source keeps an address to save.
            return relative ?? absolute;
        }

        /// <summary>The editor's own cheap tries — the relative form against the project's
        /// folder, the full form as it stands. Null when neither is where it must be. Search
        /// comes only after the cheap tries, per source.</summary>
        private static SourceLookup Direct(MediaSource source, string acpFolder)
        {
            if (source.Path is { Length: > 0 } p && !string.IsNullOrEmpty(acpFolder))
            {
                string file = Combine(acpFolder, p);
                if (file is not null && File.Exists(file))
                {
                    return Found(source, file, SourceFoundBy.Relative);
                }
            }
            if (!string.IsNullOrEmpty(source.AbsolutePath) && Full(source.AbsolutePath) is string absolute && File.Exists(absolute))
            {
                return Found(source, absolute, SourceFoundBy.Absolute);
            }
            return null;
        }

        /// <summary>True when the file still matches the size and last-write time recorded for the
        /// source. A recorded size of zero or less, or a default timestamp, is not compared.</summary>
        public static bool SameFingerprint(MediaSource source, string path)
        {
            try
            {
                var file = new FileInfo(path);
                if (!file.Exists)
                {
                    return false;
                }
                if (source.Size > 0 && file.Length != source.Size)
                {
                    return false;
                }
                if (source.Modified != default)
                {
                    // A timestamp of unspecified kind is taken as already UTC and is not converted
                    // from local time.
                    DateTime stored = source.Modified.Kind == DateTimeKind.Local ? source.Modified.ToUniversalTime() : DateTime.SpecifyKind(source.Modified, DateTimeKind.Utc);
                    // The difference is absolute, so the file may be older or newer than the
                    // record. For example, a file written 1.5 s after the stored time still
                    // matches, while one 3 s off does not.
                    return (file.LastWriteTimeUtc - stored).Duration() <= ModifiedTolerance;
                }
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                // A file that cannot be read is reported as differing rather than as matching.
                return false;
            }
        }

        /// <summary>One source's answer: the path, how it was found, and whether the file there is not
        /// the recorded one.</summary>
        private static SourceLookup Found(MediaSource source, string path, SourceFoundBy by)
        {
            return new SourceLookup(path, by, !SameFingerprint(source, path));
        }

        /// <summary>Where a source file is — the editor's own tries first: the address the project
        /// asks for (relative form against the project's folder, then the full form), then the
        /// folders themselves for a file with the same name, up to <see cref="SearchDepth"/> deep —
        /// see <see cref="SearchAll"/>.</summary>
        public static SourceLookup Locate(MediaSource source, string acpFolder, string searchFolder)
        {
            SourceLookup direct = Direct(source, acpFolder);
            if (direct is not null)
            {
                return direct;
            }
            // The stopped flag is dropped here. A single lookup that was cut short looks the same
            // as one that found nothing.
            return SearchAll(new[] { source }, acpFolder, searchFolder, out _).TryGetValue(source, out string path)
                ? Found(source, path, SourceFoundBy.Search)
                : new SourceLookup(null, SourceFoundBy.None, false);
        }

        /// <summary>Restoration for a whole project — for projects that were moved or made on
        /// another machine, without assuming they can be restored. Tolerant, never refuses:
        /// unresolved sources stay as stored so the project still opens and saves with the stored
        /// addresses, each notice naming what the editor did or could not do.</summary>
        public static SourceResolution Resolve(Project project, string acpFolder, string searchFolder)
        {
            var notices = new List<string>();
            var offline = new List<string>();
            var changed = new List<string>();
            SourceLookup[] lookups = new SourceLookup[project.Sources.Length];
            var unresolved = new List<MediaSource>();
            for (int i = 0; i < project.Sources.Length; i++)
            {
                // Every source gets the cheap tries first. Only the sources still missing go into
                // the single shared search.
                lookups[i] = Direct(project.Sources[i], acpFolder);
                if (lookups[i] is null)
                {
                    unresolved.Add(project.Sources[i]);
                }
            }
            if (unresolved.Count > 0)
            {
                Dictionary<MediaSource, string> found = SearchAll(unresolved, acpFolder, searchFolder, out bool stopped);
                if (stopped)
                {
                    // This notice appears once per resolution, however many sources were still
                    // missing when the search stopped.
                    notices.Add("원본 이름 찾기를 중간에 멈췄습니다(폴더에 파일이 너무 많습니다) · 원본을 .axe 곁이나 원래 자리에 두세요");
                }
                for (int i = 0; i < project.Sources.Length; i++)
                {
                    if (lookups[i] is null && found.TryGetValue(project.Sources[i], out string path))
                    {
                        lookups[i] = Found(project.Sources[i], path, SourceFoundBy.Search);
                    }
                }
            }
            ImmutableArray<MediaSource>.Builder repaired = ImmutableArray.CreateBuilder<MediaSource>(project.Sources.Length);
            for (int i = 0; i < project.Sources.Length; i++)
            {
                MediaSource source = project.Sources[i];
                SourceLookup found = lookups[i] ?? new SourceLookup(null, SourceFoundBy.None, false);
                if (found.Path is null)
                {
                    notices.Add("원본을 찾지 못했습니다(오프라인) · " + source.Name);
                    offline.Add(source.Id);
                    // A stale resolved path is cleared so that a source that is now offline is
                    // never saved from an old location.
                    repaired.Add(source.ResolvedPath is null ? source : source with { ResolvedPath = null });
                    continue;
                }
                if (found.By == SourceFoundBy.Search)
                {
                    notices.Add("원본을 다른 자리에서 찾았습니다 · " + source.Name + " → " + found.Path);
                }
                if (found.FingerprintDiffers)
                {
                    notices.Add("원본 파일이 저장할 때와 다릅니다 · " + source.Name);
                    changed.Add(source.Id);
                }
                // The existing instance is kept when the path is unchanged, which lets the
                // equality check below return the original project.
                repaired.Add(source.ResolvedPath == found.Path ? source : source with { ResolvedPath = found.Path });
            }
            ImmutableArray<MediaSource> sources = repaired.MoveToImmutable();
            // The comparison is by record value. An unchanged source list leaves the original
            // Project instance in place.
            Project result = sources.SequenceEqual(project.Sources) ? project : project with { Sources = sources };
            return new SourceResolution(result, notices.ToImmutableArray(), offline.ToImmutableArray(), changed.ToImmutableArray());
        }

        /// <summary>Every unresolved source, in one bounded pass — a single traversal of the
        /// folders for a set of sources rather than one walk per source.</summary>
        private static Dictionary<MediaSource, string> SearchAll(IReadOnlyList<MediaSource> sources, string acpFolder, string searchFolder, out bool stopped)
        {
            stopped = false;
            // Reference equality keeps two sources with equal values as separate keys. Each one
            // gets its own answer, and a lookup by the caller's own instance still succeeds.
            var found = new Dictionary<MediaSource, string>(ReferenceEqualityComparer.Instance);
            // A name with a wildcard or a separator in it is not a file name a search could find.
            var byName = new Dictionary<string, List<MediaSource>>(StringComparer.OrdinalIgnoreCase);
            foreach (MediaSource source in sources)
            {
                // Sources whose name is empty, or holds a wildcard or separator, are never
                // searched for and stay unresolved.
                if (!string.IsNullOrEmpty(source.Name) && source.Name.IndexOfAny(new[] { '*', '?', '/', '\\' }) < 0)
                {
                    if (!byName.TryGetValue(source.Name, out List<MediaSource> group))
                    {
                        byName[source.Name] = group = new List<MediaSource>();
                    }
                    group.Add(source);
                }
            }
            // When no source has a searchable name, the function returns before any folder is
            // touched.
            if (byName.Count == 0)
            {
                return found;
            }
            // The project's own folder first, the chosen search folder second. Existing folders
            // only, each searched once.
            var roots = new List<string>();
            foreach (string folder in new[] { acpFolder, searchFolder })
            {
                // The two folders are compared ignoring case, so the same folder named twice is
                // walked only once. The order of the array decides which folder's match wins.
                if (!string.IsNullOrEmpty(folder) && Full(folder) is string f && Directory.Exists(f) && !roots.Contains(f, StringComparer.OrdinalIgnoreCase))
                {
                    roots.Add(f);
                }
            }
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, MatchType = MatchType.Simple, MaxRecursionDepth = SearchDepth };
            var clock = Stopwatch.StartNew();
            // This counts sources, not names. Several sources may share one name, and the walk can
            // only end early once all of them are matched.
            int remaining = byName.Values.Sum(l => l.Count);
            foreach (string root in roots)
            {
                // The file count restarts for each root, while the clock runs across all of them.
                // Each root may enumerate up to SearchFileLimit files, but together they share one
                // time limit.
                int files = 0;
                try
                {
                    // The size is read once per candidate file, not once per source asking it.
                    foreach (FileInfo file in new DirectoryInfo(root).EnumerateFiles("*", options))
                    {
                        // The clock is read only once every 1024 files, when the low ten bits are
                        // zero, which keeps it cheap. The time limit can therefore be passed by up
                        // to 1023 files.
                        if (++files > SearchFileLimit || (files & 1023) == 0 && clock.Elapsed > SearchTimeLimit)
                        {
                            stopped = true;
                            break;
                        }
                        if (byName.TryGetValue(file.Name, out List<MediaSource> group))
                        {
                            long length;
                            try
                            {
                                length = file.Length;
                            }
                            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                            {
                                // A file whose size cannot be read is skipped, and the walk goes
                                // on.
                                continue;
                            }
                            foreach (MediaSource source in group)
                            {
                                // The first file that matches wins. A recorded size of zero or
                                // less means any file with that name matches, and one file may
                                // satisfy every source in its group.
                                if (!found.ContainsKey(source) && (source.Size <= 0 || length == source.Size))
                                {
                                    found[source] = file.FullName;
                                    // Once every searchable source has an answer, the walk ends
                                    // without visiting the remaining files or roots.
                                    if (--remaining == 0)
                                    {
                                        return found;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or System.Security.SecurityException)
                {
                    // A folder gone mid-walk keeps the answers already found.
                }
                // Once a limit is hit, the later roots are not searched at all.
                if (stopped)
                {
                    break;
                }
            }
            return found;
        }

        /// <summary>The full path of a stored relative address — null when the folder or the
        /// relative form is not a path at all.</summary>
        private static string Combine(string folder, string relative)
        {
            try
            {
                // The stored '/' separators are turned back into the local separator before the
                // path is combined.
                return Path.GetFullPath(Path.Combine(folder, relative.Replace('/', Path.DirectorySeparatorChar)));
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                return null;
            }
        }

        private static string Full(string path)
        {
            try
            {
                return Path.GetFullPath(path);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                return null;
            }
        }
    }
}

namespace EVRARO.Editing
{
    /// <summary>How <see cref="SourcePaths.Locate"/> found a source file.</summary>
    public enum SourceFoundBy { None, Relative, Absolute, Search }
}
