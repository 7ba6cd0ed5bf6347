/*
 * Declares an empty request class with no members of its own.
 */
namespace GarsaTix.DrabetiaServer
{
    public class DrabetiaServerRequest
    {
    }
}
