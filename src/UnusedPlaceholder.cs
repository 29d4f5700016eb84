/*
 * Declares an empty public class with no members.
 */
namespace Syrorel.Net.CommControllers
{
    public class UnusedPlaceholder
    {
    }
}
