/*
 * Holds a predicted connection to a duct run: the reason it is refused, if any, and where along
 * the run and how far off its axis the placement lands, kept even when refused.
 */
namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// A predicted connection to a duct run, reported plainly
    /// even when refused.
    /// </summary>
    public sealed class OnDuctPrediction
    {
        /// <summary>Null when predicted to join, else why not.</summary>
        public string Problem { get; set; }
        /// <summary>Where the placement lands along the run, mm.</summary>
        public double AlongMm { get; set; }
        /// <summary>The run's length, mm.</summary>
        public double LengthMm { get; set; }
        /// <summary>How far the placement sits off the run's axis, mm.</summary>
        public double OffAxisMm { get; set; }

        /// <summary>
        /// Derived from Problem, so it cannot disagree with it.
        /// </summary>
        public bool Joined => Problem == null;
    }
}
