/*
 * Runs a two-step, full-window ImGui setup page and saves what it collects. Step 0 checks the disc
 * path with GameBuilder.Validate and stores it as CdPath. Step 1 hands the chosen folder to
 * SaveLocation, which tests that it can be written to, names both memory cards after the disc
 * stem, keeps or copies existing cards, saves the config and then writes the marker file. Needed
 * reads the marker and the saved config to decide whether the page is shown at all. Done and
 * Cancelled report how it closed.
 */
using System.Text.Json;
using NativeFileDialogNET;
using RecompOne.Runtime.Config;
using RecompOne.Runtime.Host.Window;
using RecompOne.Runtime.Storage;
using ImGuiNET;
using System.Numerics;

namespace NightmareCreaturesLauncher;

/// <summary>
/// One focused first-run page that supplies both the disc and the user-save location. Prompting for the disc
/// first lets the memory cards be named `{disc_stem}.srm` and `{disc_stem}.srm2`.
/// </summary>
internal sealed class StartupSetup : IFloatingPanel
{
  /// <summary>
  /// A relative path, so it resolves against the process's current directory.
  /// </summary>
  private const string Marker = "launcher-setup.json";
  private bool focus = true;
  /// <summary>
  /// 0 is the disc page and 1 is the save-folder page.
  /// </summary>
  private int step;
  private string disc = ConfigManager.Game.CdPath;
  private string folder = CurrentFolder();
  /// <summary>
  /// An empty string means there is no error to show; Draw checks Length.
  /// </summary>
  private string error = "";

  public string Name => "Nightmare Creatures Setup";
  public bool IsOpen { get; set; } = true;
  public volatile bool Done;
  public volatile bool Cancelled;
  public static string DefaultFolder => Path.Combine(UserData.Dir, "saves");

  /// <summary>First run and any invalid saved configuration both show the setup page.</summary>
  public static bool Needed => !File.Exists(Marker) || GameBuilder.Validate(ConfigManager.Game.CdPath) != null ||
    string.IsNullOrWhiteSpace(ConfigManager.Game.SavePath) || !Directory.Exists(ConfigManager.Game.SavePath);

  /// <summary>
  /// Uses SavePath first, then the folder of a card A path other than the bare "carda.sav", and
  /// falls back to DefaultFolder. For example, a CardAPath of "D:\cards\nc.srm" gives "D:\cards".
  /// </summary>
  private static string CurrentFolder()
  {
    var game = ConfigManager.Game;
    if (!string.IsNullOrWhiteSpace(game.SavePath)) return Path.GetFullPath(game.SavePath);
    if (!string.IsNullOrWhiteSpace(game.CardAPath) && game.CardAPath != "carda.sav")
      return Path.GetDirectoryName(Path.GetFullPath(game.CardAPath))!;
    return DefaultFolder;
  }

  private static void Preserve(string current, string target)
  {
    // An existing target is opened for read/write and closed again without changes, so an unusable
    // card throws here, before any config is changed.
    if (File.Exists(target))
    {
      using (new FileStream(target, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite)) { }
      return;
    }
    // Never overwrites anything. If there is no current card, no file is created.
    if (!string.IsNullOrWhiteSpace(current) && File.Exists(current)) File.Copy(current, target, false);
  }

  /// <summary>Create the folder, migrate the previous startup card paths, and persist the disc-derived names.</summary>
  /// <param name="selected">Chosen folder.</param>
  public static void SaveLocation(string selected)
  {
    if (string.IsNullOrWhiteSpace(selected)) throw new IOException("Choose a folder or use the default location.");
    var folder = Path.GetFullPath(selected.Trim());
    Directory.CreateDirectory(folder);
    // Creates a uniquely named one-byte file that is deleted on close. Any failure throws, and
    // Draw shows the message.
    using (var test = new FileStream(Path.Combine(folder, ".nc-write-test-" + Guid.NewGuid().ToString("N")), FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
      test.WriteByte(0);

    var game = ConfigManager.Game;
    // A CdPath of "C:\games\Nightmare.cue" gives Nightmare.srm and Nightmare.srm2. This needs the
    // disc stored by step 0.
    var stem = Path.GetFileNameWithoutExtension(game.CdPath);
    if (string.IsNullOrWhiteSpace(stem)) throw new IOException("Select the game disc first.");
    var cardA = Path.Combine(folder, stem + ".srm");
    var cardB = Path.Combine(folder, stem + ".srm2");
    Preserve(game.CardAPath, cardA);
    Preserve(game.CardBPath, cardB);
    // The config is changed only after both cards have been preserved.
    game.SavePath = folder;
    game.CardAPath = cardA;
    game.CardBPath = cardB;
    ConfigManager.SaveGame();
    // Writing to a .tmp file and moving it over the marker replaces the marker whole.
    File.WriteAllText(Marker + ".tmp", JsonSerializer.Serialize(new { version = 1 }));
    File.Move(Marker + ".tmp", Marker, true);
  }

  /// <summary>Draws page 1, page 2 and an error line in headless frames.</summary>
  public static void Verify()
  {
    // The object initializers set private fields to render each state without clicking through the
    // pages.
    FrontScreen.VerifyFrame("setup page 1", new StartupSetup().Draw);
    FrontScreen.VerifyFrame("setup page 2", new StartupSetup { step = 1 }.Draw);
    FrontScreen.VerifyFrame("setup error", new StartupSetup { error = "Disc is missing PSX2.EXE" }.Draw);
  }

  public void Draw()
  {
    var viewport = ImGui.GetMainViewport();
    ImGui.SetNextWindowPos(viewport.WorkPos);
    ImGui.SetNextWindowSize(viewport.WorkSize);
    // Set at construction and again after moving to step 1, so each page takes focus once.
    if (focus)
    {
      ImGui.SetNextWindowFocus();
      focus = false;
    }
    if (ImGui.Begin("##nightmare-setup", ImGuiWindowFlags.NoDecoration | ImGuiWindowFlags.NoMove | ImGuiWindowFlags.NoSavedSettings | ImGuiWindowFlags.NoDocking))
    {
      if (HostFonts.Ui is { } ui) ImGui.PushFont(ui);
      ImGui.Dummy(new Vector2(0, 30));
      ImGui.TextUnformatted("NIGHTMARE CREATURES - SETUP");
      ImGui.Spacing();
      ImGui.TextUnformatted(step == 0 ? "Step 1 of 2: Game disc / ROM" : "Step 2 of 2: Saves and memory cards");
      ImGui.Separator();
      ImGui.Spacing();

      if (step == 0)
      {
        ImGui.TextWrapped("Select your Nightmare Creatures (USA) disc. Use a CUE with all its tracks, or a CHD. A previously selected disc is already filled in.");
        // Leaves about 140 pixels for the Browse button, but the input is never narrower than 180.
        ImGui.SetNextItemWidth(System.Math.Max(180, ImGui.GetContentRegionAvail().X - 140));
        ImGui.InputText("##setup-disc", ref disc, 4096);
        ImGui.SameLine();
        if (ImGui.Button("Browse...")) Browse(false);
        ImGui.Spacing();
        ImGui.TextWrapped("This recompilation uses the built-in HLE BIOS. No original BIOS file is required.");
        if (ImGui.Button("Continue", new Vector2(180, 42)))
        {
          // Validate returns null for a usable disc. The path is saved at once, so step 1 can
          // build the card names from its stem.
          error = GameBuilder.Validate(disc.Trim()) ?? "";
          if (error.Length == 0)
          {
            ConfigManager.Game.CdPath = Path.GetFullPath(disc.Trim());
            ConfigManager.SaveGame();
            step = 1;
            focus = true;
          }
        }
      }
      else
      {
        ImGui.TextWrapped("Keep the folder below, or choose another location for your saves and memory cards. The folder will be created if needed.");
        ImGui.SetNextItemWidth(System.Math.Max(180, ImGui.GetContentRegionAvail().X - 140));
        ImGui.InputText("##setup-saves", ref folder, 4096);
        ImGui.SameLine();
        if (ImGui.Button("Browse...")) Browse(true);
        if (ImGui.Button("Use default folder"))
        {
          folder = DefaultFolder;
          error = "";
        }
        ImGui.TextWrapped("Default: " + DefaultFolder);
        ImGui.Spacing();
        var stem = Path.GetFileNameWithoutExtension(ConfigManager.Game.CdPath);
        ImGui.TextWrapped($"Memory cards: {stem}.srm and {stem}.srm2");
        ImGui.TextWrapped("Existing cards in this folder are kept. Otherwise, your current cards are copied here; the originals are retained.");
        ImGui.Spacing();
        if (ImGui.Button("Back", new Vector2(110, 42)))
        {
          step = 0;
          error = "";
        }
        ImGui.SameLine();
        if (ImGui.Button("Use this folder", new Vector2(220, 42)))
        {
          try
          {
            // Any exception leaves the page open and shows its message.
            SaveLocation(folder);
            IsOpen = false;
            Done = true;
          }
          catch (Exception ex)
          {
            error = ex.Message;
          }
        }
      }
      if (error.Length > 0)
      {
        ImGui.Spacing();
        ImGui.TextWrapped(error);
      }
      ImGui.Spacing();
      // Sets both flags, so code waiting on Done also sees a cancelled setup as finished.
      if (ImGui.Button("Exit setup"))
      {
        IsOpen = false;
        Cancelled = true;
        Done = true;
      }
      if (HostFonts.Ui is not null) ImGui.PopFont();
    }
    // Called whether or not Begin returned true, as ImGui requires.
    ImGui.End();
  }

  private void Browse(bool saves)
  {
    try
    {
      using var dialog = new NativeFileDialog();
      if (saves) dialog.SelectFolder();
      else dialog.SelectFile().AddFilter("PlayStation disc", "cue,chd");
      var path = saves ? folder : disc;
      // Starts the dialog in the folder itself, or in the parent of an existing file, otherwise
      // with no starting directory.
      var initial = Directory.Exists(path) ? path : File.Exists(path) ? Path.GetDirectoryName(path) : null;
      if (dialog.Open(out var selected, initial) == DialogResult.Okay && !string.IsNullOrWhiteSpace(selected))
      {
        if (saves) folder = selected;
        else disc = selected;
        error = "";
      }
    }
    catch (Exception ex)
    {
      // Dialog failures are shown in the error line instead of escaping from Draw.
      error = ex.Message;
    }
  }
}
