namespace WELSATRO.Analysis.Common.PetriNet {
    /// <summary>
    /// An inhibitor arc disables its target transition instead of consuming tokens.
    /// </summary>
    public interface IPtArc : IArc {
        /// <returns><code>true</code> if this arc is inhibitor; otherwise, <code>false</code>.</returns>
        bool IsInhibitor { get; }

        IPlace Source { get; }

        ITransition Target { get; }
    }
}
