/*
 * Each property decodes its embedded PNG again, from the resource named DalvaLia.Resources. plus
 * the name plus .png, and returns a new Bitmap on every read. Each phone picture comes with a
 * matching mask. A name that has no such resource gives a null stream, and the Bitmap constructor
 * then throws.
 */
using System.Drawing;

namespace DalvaLia.Properties
{
    /// <summary>
    /// The phone pictures of the ribbon and the command-bar entries, read from the PNG files
    /// embedded from Resources\.
    /// </summary>
    internal class Resources
    {
        internal static Bitmap BusinessPhone { get { return load("BusinessPhone"); } }
        internal static Bitmap BusinessPhoneMask { get { return load("BusinessPhoneMask"); } }
        internal static Bitmap HomePhone { get { return load("HomePhone"); } }
        internal static Bitmap HomePhoneMask { get { return load("HomePhoneMask"); } }
        internal static Bitmap MobilePhone { get { return load("MobilePhone"); } }
        internal static Bitmap MobilePhoneMask { get { return load("MobilePhoneMask"); } }
        internal static Bitmap OtherPhone { get { return load("OtherPhone"); } }
        internal static Bitmap OtherPhoneMask { get { return load("OtherPhoneMask"); } }

        private static Bitmap load(string name)
        {
            return new Bitmap(typeof(Resources).Assembly.GetManifestResourceStream("DalvaLia.Resources." + name + ".png"));
        }
    }
}
