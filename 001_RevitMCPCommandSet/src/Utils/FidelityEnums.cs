/*
 * The small enumerations the write-fidelity layer and the MEP rules share: which kind of
 * quantity a number is compared as, how a requested/actual pair came out, how a parameter's spec
 * is classed for a write, and what an MEP curve end is joined to. FidelityVerdict is the older
 * name of CompareOutcome, kept as an alias so both spellings name one type.
 */
global using FidelityVerdict = RevitMCPCommandSet.Utils.CompareOutcome;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// The quantity a requested number is compared as; <see cref="WriteFidelity.Tolerance"/> maps
    /// each to its tolerance, and anything else (<see cref="Other"/>) is compared relatively.
    /// </summary>
    public enum FidelityQuantity
    {
        Length,
        Slope,
        HostOffset,
        NodeOffset,
        Other
    }

    /// <summary>
    /// How a requested value compared with the value read back. Match is 0, so callers may test
    /// a result against zero.
    /// </summary>
    public enum CompareOutcome
    {
        Match = 0,
        Snapped,
        Mismatch
    }

    /// <summary>How a parameter's spec is classed when a value is written to it.</summary>
    public enum WriteSpecClass
    {
        NotMeasurable,
        Length,
        OtherMeasurable
    }

    /// <summary>
    /// What one end of an MEP curve is joined to: nothing, a fitting, or any other element.
    /// </summary>
    public enum EndJoinKind
    {
        Free,
        Fitting,
        Other
    }
}
