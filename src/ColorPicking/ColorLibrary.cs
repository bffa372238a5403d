/*
 * Holds the recent and favorite color lists, a sorting flag and a swatch size as an immutable
 * record. A `with` expression runs the private copy constructor, then the init setters.
 */
using System.Collections.Generic;

namespace Talnozo.ColorPicking
{
    /// <summary>
    /// Data class containing the recent and favorite color lists.
    /// </summary>
    internal sealed record ColorLibrary
    {
        /// <summary>
        /// Both lists are stored as given, without copying or null checks, so later changes to a
        /// passed mutable list show through this record.
        /// </summary>
        public ColorLibrary(IReadOnlyList<ScreenColor> Recent, IReadOnlyList<ScreenColor> Favorites, bool AutoSortFavorites = true, int SwatchSize = ColorSwatchSizes.Default)
        {
            this.Recent = Recent;
            this.Favorites = Favorites;
            this.AutoSortFavorites = AutoSortFavorites;
            this.SwatchSize = SwatchSize;
        }

        public IReadOnlyList<ScreenColor> Recent { get; init; }
        public IReadOnlyList<ScreenColor> Favorites { get; init; }
        public bool AutoSortFavorites { get; init; }
        public int SwatchSize { get; init; }

        /// <summary>
        /// The copy shares the original's list instances, so a `with` copy is shallow.
        /// </summary>
        private ColorLibrary(ColorLibrary original)
        {
            Recent          = original.Recent;
            Favorites       = original.Favorites;
            AutoSortFavorites = original.AutoSortFavorites;
            SwatchSize      = original.SwatchSize;
        }

        /// <summary>
        /// The out parameters follow the constructor's order, so positional deconstruction yields
        /// Recent, Favorites, AutoSortFavorites, SwatchSize.
        /// </summary>
        public void Deconstruct(out IReadOnlyList<ScreenColor> Recent, out IReadOnlyList<ScreenColor> Favorites, out bool AutoSortFavorites, out int SwatchSize)
        {
            Recent          = this.Recent;
            Favorites       = this.Favorites;
            AutoSortFavorites = this.AutoSortFavorites;
            SwatchSize      = this.SwatchSize;
        }
    }
}
