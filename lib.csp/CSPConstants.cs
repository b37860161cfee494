/*
 * Declares an empty public class with no members in namespace lib.csp.
 */
namespace lib.csp
{
    public class CSPConstants
    {
    }
}
