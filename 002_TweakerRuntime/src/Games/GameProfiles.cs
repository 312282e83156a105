/*
 * Builds the fixed catalogue of supported games and finds installed copies of them on the machine.
 * Discover reads each source (Steam, Epic, Rockstar launcher folders, uninstall entries, FiveM's
 * settings, Riot folders) through Safe, so a failing source yields nothing rather than stopping
 * the rest. GTA folders are collected first and only probed for executables at the end, while CS2,
 * Valorant and FiveM are recorded as they are met. Every install passes through Add, which
 * requires the executable to exist and drops repeats.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Tweaker.Runtime.Games
{
    public static class GameProfiles
    {
        public static readonly GameProfile GtaLegacy = new()
        {
            Id = "gta5-legacy",
            Name = "GTA V Legacy",
            Edition = GameEdition.Legacy,
            ExecutableNames = ["GTA5.exe"],
            NativeReflex = false,
        };

        public static readonly GameProfile GtaEnhanced = new()
        {
            Id = "gta5-enhanced",
            Name = "GTA V Enhanced",
            Edition = GameEdition.Enhanced,
            ExecutableNames = ["GTA5_Enhanced.exe"],
        };

        public static readonly GameProfile FiveMLegacy = new()
        {
            Id = "fivem-legacy",
            Name = "FiveM",
            Edition = GameEdition.Legacy,
            ExecutableNames = ["FiveM.exe"],
            NativeReflex = false,
            IsFiveM = true,
        };

        public static readonly GameProfile FiveMEnhanced = new()
        {
            Id = "fivem-enhanced",
            Name = "FiveM",
            Edition = GameEdition.Enhanced,
            ExecutableNames = ["FiveM.exe"],
            IsFiveM = true,
        };

        public static readonly GameProfile Valorant = new()
        {
            Id = "valorant",
            Name = "Valorant",
            ExecutableNames = ["VALORANT.exe", "VALORANT-Win64-Shipping.exe"],
            NativeReflex = true,
        };

        public static readonly GameProfile Cs2 = new()
        {
            Id = "cs2",
            Name = "Counter-Strike 2",
            ExecutableNames = ["cs2.exe"],
            NativeReflex = true,
        };

        /// <summary>
        /// Ids are unique, so Find returns at most one profile, matched exactly and
        /// case-sensitively; an unknown id gives null. The two FiveM entries share FiveM.exe and
        /// differ only by edition.
        /// </summary>
        public static readonly IReadOnlyList<GameProfile> Known =
        [
            FiveMLegacy, FiveMEnhanced, GtaLegacy, GtaEnhanced, Valorant, Cs2,
        ];

        public static GameProfile? Find(string id)
            => Known.FirstOrDefault(p => p.Id == id);

        /// <summary>
        /// Only the file name of the path is kept, so "C:\Games\x.exe" becomes "x.exe"; the edition
        /// stays None and NativeReflex stays null.
        /// </summary>
        public static GameProfile Custom(string id, string name, string exe)
            => new()
            {
                Id = id,
                Name = name,
                ExecutableNames = [Path.GetFileName(exe)],
                IsCustom = true,
            };

        // Steam app ids.
        internal const int SteamGtaLegacy = 271590;
        internal const int SteamGtaEnhanced = 3240220;
        internal const int SteamCs2 = 730;

        public static IReadOnlyList<GameInstall> Discover(GameDiscoverySources? sources = null)
        {
            sources ??= GameDiscoverySources.System;

            var found = new List<GameInstall>();
            // Candidate GTA folders with the label of the source that named them; a folder is not
            // checked here because it may hold either edition.
            var dirs  = new List<(string dir, string source)>();

            foreach (var g in Safe(sources.Steam))
            {
                // A Steam entry whose id is not a number is skipped.
                if (!int.TryParse(g.Id, out var id)) continue;
                if (id is SteamGtaLegacy or SteamGtaEnhanced)
                    dirs.Add((g.InstallDir, "Steam"));
                if (id is SteamCs2)
                    Add(found, Cs2,
                        Path.Combine(g.InstallDir, "game", "bin", "win64", "cs2.exe"),
                        g.InstallDir, "Steam");
            }

            foreach (var g in Safe(sources.Epic))
            {
                if (g.Name.StartsWith("Grand Theft Auto V", StringComparison.OrdinalIgnoreCase))
                    dirs.Add((g.InstallDir, "Epic Games"));
            }

            foreach (var d in Safe(sources.RockstarGtaFolders))
                dirs.Add((d, "Rockstar Games Launcher"));

            foreach (var (name, dir) in Safe(sources.UninstallEntries))
            {
                if (name.StartsWith("Grand Theft Auto V", StringComparison.OrdinalIgnoreCase))
                    dirs.Add((dir, "Installed apps"));
                if (name.Equals("VALORANT", StringComparison.OrdinalIgnoreCase))
                    Add(found, Valorant, Path.Combine(dir, "VALORANT.exe"), dir, "Installed apps");
            }

            // The game folder is the one named in FiveM's settings.
            var fivem = sources.FiveMFolder();
            // FiveM counts as installed only when its folder really holds FiveM.exe.
            if (fivem is not null
                && File.Exists(Path.Combine(fivem, "FiveM.exe")))
            {
                var ini = FiveMInstall.ReadIni(fivem);
                if (ini.GtaPath is { } gta)
                    dirs.Add((gta, "FiveM"));

                // No game path, or a folder with neither executable, gives None and so the Legacy
                // FiveM profile. A folder holding both executables reads as Legacy, since
                // EditionOf tests GTA5.exe first.
                var edition = ini.GtaPath is null ? GameEdition.None : EditionOf(ini.GtaPath);
                var profile = edition == GameEdition.Enhanced ? FiveMEnhanced : FiveMLegacy;
                Add(found, profile, Path.Combine(fivem, "FiveM.exe"), fivem, "FiveM", ini.GtaPath);
            }

            // Because later entries for the same executable are dropped, the first source to name
            // a folder keeps its label: a folder named by both Steam and FiveM is recorded as
            // "Steam".
            foreach (var (dir, source) in dirs)
            {
                Add(found, GtaLegacy,   Path.Combine(dir, "GTA5.exe"),          dir, source);
                Add(found, GtaEnhanced, Path.Combine(dir, "GTA5_Enhanced.exe"), dir, source);
            }

            // A Valorant copy already found through the uninstall entries keeps the "Installed
            // apps" label.
            foreach (var dir in Safe(sources.ValorantFolders))
                Add(found, Valorant, Path.Combine(dir, "VALORANT.exe"), dir, "Riot Client");

            return found;
        }

        // The executable decides the edition.
        public static GameEdition EditionOf(string gtaDir)
        {
            if (File.Exists(Path.Combine(gtaDir, "GTA5.exe")))         return GameEdition.Legacy;
            if (File.Exists(Path.Combine(gtaDir, "GTA5_Enhanced.exe"))) return GameEdition.Enhanced;
            return GameEdition.None;
        }

        // A folder can surface under more than one road (the FiveM game,
        // or an enumeration that happens twice), and must read as one copy.
        private static void Add(List<GameInstall> found, GameProfile profile,
                                string exe, string dir, string source, string? gta = null)
        {
            if (!File.Exists(exe)) return;

            // Paths are normalised and compared ignoring case, so "D:\Games\GTA\.\GTA5.exe" and
            // "d:\games\gta\GTA5.exe" count as one install of the same profile.
            var full = Path.GetFullPath(exe);
            if (found.Any(f => f.ProfileId == profile.Id
                && f.ExecutablePath.Equals(full, StringComparison.OrdinalIgnoreCase)))
                return;

            found.Add(new(profile.Id, full, Path.GetFullPath(dir), source, gta));
        }

        // Named sources must not be able to hide the roads after them.
        private static IEnumerable<T> Safe<T>(Func<IEnumerable<T>> source)
        {
            // ToList forces the whole enumeration inside the try, so errors raised lazily while
            // iterating are caught too; only the listed exception types are swallowed, any other
            // still propagates.
            try { return source().ToList(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                       or System.Text.Json.JsonException or FormatException
                                       or System.Security.SecurityException)
            { return []; }
        }
    }
}
