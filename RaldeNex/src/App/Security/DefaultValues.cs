/*
 * Holds one mutable static string, null until some code assigns it.
 */
namespace App.Security
{
    internal sealed class DefaultValues
    {
        internal static string ValueHolder;
    }
}
