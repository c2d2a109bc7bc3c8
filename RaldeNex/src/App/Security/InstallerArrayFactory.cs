/*
 * Allocates an Installer array of the given length with every slot null.
 */
using System.Configuration.Install;

namespace App.Security
{
    internal sealed class InstallerArrayFactory
    {
        internal static Installer[] Create(int a)
        {
            return new Installer[a];
        }
    }
}
