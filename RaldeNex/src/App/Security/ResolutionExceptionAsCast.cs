/*
 * Uses "as" to get a ResolutionException; any other type gives null.
 */
namespace App.Security
{
    internal sealed class ResolutionExceptionAsCast
    {
        internal static ResolutionException AsResolutionException(object a)
        {
            return a as ResolutionException;
        }
    }
}
