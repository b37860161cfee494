/*
 * Declares an enum with two style values, Futures and Premium.
 */
namespace lib.span.SpanInfo
{
    public enum OptionStyle
    {
        /// <summary>
        /// Futures is first, so it is the default value.
        /// </summary>
        Futures,
        Premium
    }
}
