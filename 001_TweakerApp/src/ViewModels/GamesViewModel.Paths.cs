/*
 * Lets the user point the selected game at its install location, or remove a custom game, and then
 * saves the result and refreshes. Both path commands run ChoosePathAsync. For custom profiles it
 * takes the chosen .exe as it is and saves the entry directly. Known profiles go through
 * GameService.Validate first. Every successful change saves on a worker thread, reloads the
 * runtime's game list and then reloads this page, in that order.
 */
using System.IO;
using System.Windows.Input;
using Microsoft.Win32;
using Tweaker.App.Infrastructure;
using Tweaker.Runtime.Games;

namespace Tweaker.App.ViewModels;

public sealed partial class GamesViewModel
{
    /// <summary>
    /// Backing fields for the commands below; each command is created by ??= on first read and
    /// reused after that.
    /// </summary>
    ICommand? _selectExecutableCommand, _selectFolderCommand, _removeCustomCommand;

    public ICommand SelectExecutableCommand => _selectExecutableCommand ??= new AsyncCommand(() => ChoosePathAsync(false));
    public ICommand SelectFolderCommand => _selectFolderCommand ??= new AsyncCommand(() => ChoosePathAsync(true));

    /// <summary>Lets the user tell MITAREL where the game is installed.</summary>
    async Task ChoosePathAsync(bool folder)
    {
        // Nothing happens unless a game is open in the detail view.
        if (_selected is not { } status) return;
        var path = folder ? PickFolder() : PickExecutable($"Locate {status.Profile.Name}");
        if (path is null) return;
        if (status.Profile.IsCustom)
        {
            // A custom game needs its executable, so picking a folder always ends in the prompt
            // below.
            var exe = folder ? null : path;
            if (exe is null || !File.Exists(exe))
            {
                await Shell.InfoAsync("Select the game", "Select the game's .exe file.");
                return;
            }
            // Entries are records, so with builds an updated copy whose install folder is the
            // executable's parent directory.
            var entry = status.Entry with
            {
                ExecutablePath = Path.GetFullPath(exe),
                InstallDir = Path.GetDirectoryName(Path.GetFullPath(exe))!,
                LastValidatedUtc = DateTimeOffset.UtcNow
            };
            await Task.Run(() => _service.Store.Save(entry));
            _main.Runtime.ReloadGames();
            await ReloadAsync();
            return;
        }
        // Known profiles are checked against the chosen path; an error stops here, and a warning
        // needs the user's consent.
        var validated = await Task.Run(() => GameService.Validate(status.Profile, path));
        if (!validated.Ok)
        {
            await Shell.InfoAsync("Select the game", validated.Error!);
            return;
        }
        if (validated.Warning is not null &&
            !await Shell.ConfirmAsync("This may not be the right game", validated.Warning, "Use anyway", danger: false))
            return;
        await Task.Run(() => _service.SaveManual(status.Profile, validated));
        App.Host.Log.Info($"games: {status.Profile.Id} path set to {validated.ExecutablePath}");
        _main.Runtime.ReloadGames();
        await ReloadAsync();
    }

    public ICommand RemoveCustomCommand => _removeCustomCommand ??= new AsyncCommand(RemoveCustomAsync);

    async Task RemoveCustomAsync()
    {
        // The pattern admits only custom profiles, so built-in games can never be removed through
        // this command.
        if (_selected is not { Profile.IsCustom: true } status) return;
        if (!await Shell.ConfirmAsync($"Remove {status.Profile.Name}", "MITAREL Tweaker forgets this game and its settings. The game itself is not touched.",
            "Remove", danger: false)) return;
        await Task.Run(() => _service.Store.Remove(status.Profile.Id));
        _main.Runtime.ReloadGames();
        // Deselecting before the reload sends the page back to the list instead of reselecting the
        // removed game.
        Select(null);
        await ReloadAsync();
    }

    static string? PickExecutable(string title)
    {
        var dialog = new OpenFileDialog { Title = title, Filter = "Programs (*.exe)|*.exe", CheckFileExists = true };
        // Cancelling or closing the dialog yields null, which every caller treats as no change.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    static string? PickFolder()
    {
        var dialog = new OpenFolderDialog { Title = "Select the installation folder" };
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }
}
