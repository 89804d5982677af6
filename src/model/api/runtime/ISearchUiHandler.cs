/*
 * Declares an in-page search contract: callers check whether a search bar shows and which features
 * exist, start or stop a find, and follow results through two events.
 */
using System;
using System.Collections.Generic;

namespace dramevel.nw.nwbc.model.api.runtime
{
    /// <summary>
    /// A browser that offers an in-page search.
    /// </summary>
    public interface ISearchUiHandler
    {
        bool DisplaySearchBar { get; }

        List<SearchFeatures> SearchFeatures { get; }

        /// <summary>
        /// Find returns nothing, so callers learn of matches through MatchCountChanged and
        /// SelectionChanged.
        /// </summary>
        void Find(string searchText, List<MatchOptions> matchOptions, bool forward);

        void StopFinding();

        event EventHandler<ISearchMatchCountEventArgs> MatchCountChanged;

        event EventHandler<ISearchSelectionChangedEventArgs> SelectionChanged;
    }
}
