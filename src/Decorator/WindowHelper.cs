/*
 * Declares an empty class with no members, fields or behavior.
 */
namespace Esigner.Decorator
{
    public class WindowHelper
    {
    }
}
