using System.Windows;

namespace EVRARO;

/// <summary>The long jobs under way, so the app does not close in the middle of one.</summary>
public static class AppBusy
{
    static int _count;

    public static bool Busy => Volatile.Read(ref _count) > 0;

    /// <summary>Marks a job as under way until the returned handle is disposed.</summary>
    public static IDisposable Enter(string what)
    {
        ArgumentNullException.ThrowIfNull(what);
        Interlocked.Increment(ref _count);
        return new Lease();
    }

    sealed class Lease : IDisposable
    {
        int _done;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _done, 1) == 0) Interlocked.Decrement(ref _count);
        }
    }
}

public enum AxMessageIcon { Question, Warning }

/// <summary>The app's message boxes.</summary>
public static class AxMessage
{
    public static void Tell(Window owner, string heading, string detail, AxMessageIcon icon, string? more = null)
        => MessageBox.Show(owner, Text(detail, more), heading, MessageBoxButton.OK, Image(icon));

    /// <summary>True when the user takes <paramref name="yes"/>; <paramref name="yesIsDefault"/> picks the button Enter presses.</summary>
    public static bool Confirm(Window owner, string heading, string detail, string yes, string no, AxMessageIcon icon, bool yesIsDefault, string? more = null)
        => MessageBox.Show(owner, Text(detail, more) + $"\n\n[{yes}] / [{no}]", heading, MessageBoxButton.OKCancel, Image(icon),
            yesIsDefault ? MessageBoxResult.OK : MessageBoxResult.Cancel) == MessageBoxResult.OK;

    static string Text(string detail, string? more) => string.IsNullOrEmpty(more) ? detail : detail + "\n\n" + more;

    static MessageBoxImage Image(AxMessageIcon icon) => icon switch
    {
        AxMessageIcon.Warning => MessageBoxImage.Warning,
        _ => MessageBoxImage.Question,
    };
}
