// Stand-in for NativeFileDialogNET: file and folder pickers shown through Debian's zenity. A missing
// zenity throws, so the caller can show the message.
using System.Diagnostics;

namespace NativeFileDialogNET;

public enum DialogResult
{
    Okay,
    Cancelled
}

public sealed class NativeFileDialog : IDisposable
{
    private bool folder;
    private readonly List<string> filters = [];

    public NativeFileDialog SelectFile() { folder = false; return this; }
    public NativeFileDialog SelectFolder() { folder = true; return this; }

    /// <summary>Extensions are comma separated, without dots: "cue,chd".</summary>
    public NativeFileDialog AddFilter(string name, string extensions)
    {
        filters.Add(name + " | " + string.Join(' ', extensions.Split(',').Select(e => "*." + e.Trim())));
        return this;
    }

    public DialogResult Open(out string? selected, string? initial = null)
    {
        selected = null;
        var start = new ProcessStartInfo("zenity") { RedirectStandardOutput = true, UseShellExecute = false };
        start.ArgumentList.Add("--file-selection");
        if (folder) start.ArgumentList.Add("--directory");
        foreach (var filter in filters) start.ArgumentList.Add("--file-filter=" + filter);
        if (!string.IsNullOrEmpty(initial)) start.ArgumentList.Add("--filename=" + initial.TrimEnd('/') + "/");
        Process process;
        try { process = Process.Start(start)!; }
        catch (Exception e) { throw new InvalidOperationException("No file dialog: zenity could not be started (" + e.Message + ")", e); }
        using (process)
        {
            var output = process.StandardOutput.ReadToEnd().TrimEnd('\n');
            process.WaitForExit();
            if (process.ExitCode != 0 || output.Length == 0) return DialogResult.Cancelled;
            selected = output;
            return DialogResult.Okay;
        }
    }

    public void Dispose() { }
}
