/*
 * Declares an empty CommandRepository class in Commands2.
 */
namespace Commands2
{
    public class CommandRepository
    {
    }
}
