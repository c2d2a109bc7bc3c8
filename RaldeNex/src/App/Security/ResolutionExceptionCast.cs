/*
 * Direct cast to ResolutionException; a wrong type throws InvalidCastException instead of giving
 * null.
 */
namespace App.Security
{
    internal sealed class ResolutionExceptionCast
    {
        internal static ResolutionException ToResolutionException(object a)
        {
            return (ResolutionException)a;
        }
    }
}
