using System;
using System.Collections.Generic;

namespace Tweaker.Runtime.Games
{
    public enum GameEdition
    {
        /// <summary>
        /// None is the default for games without editions and for folders holding neither GTA
        /// executable.
        /// </summary>
        None,
        Legacy,
        Enhanced,
    }

    // One game, as the optimizer sees it.
    public sealed record GameProfile
    {
        public required string Id   { get; init; }
        public required string Name { get; init; }

        public GameEdition Edition { get; init; } = GameEdition.None;

        public required IReadOnlyList<string> ExecutableNames { get; init; }

        /// <summary>
        /// Null is distinct from false here. GtaEnhanced, FiveMEnhanced and custom profiles leave
        /// it unset.
        /// </summary>
        public bool? NativeReflex { get; init; }

        public bool IsFiveM { get; init; }

        public bool IsCustom { get; init; }

        public string EditionText => Edition switch
        {
            GameEdition.Enhanced => "Enhanced",
            GameEdition.Legacy   => "Legacy",
            _                    => "",
        };

        // The edition is shown only when the name does not carry it already.
        public string EditionLabel => Name.Contains(EditionText, StringComparison.Ordinal)
                                    ? "" : EditionText;
    }

    // A copy of a game found on the machine.
    public sealed record GameInstall(string ProfileId, string ExecutablePath,
                                     string InstallDir, string Source,
                                     string? GtaPath = null);
}
