/*
 * Holds one mutable static Uri, null until some code assigns it.
 */
using System;

namespace App.Security
{
    internal sealed class DefaultUri
    {
        internal static Uri UriHolder;
    }
}
