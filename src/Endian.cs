/*
 * Names the two byte orders, Little and Big.
 */
namespace Velrano.CommonUtilities
{
    public enum Endian
    {
        Little,
        Big
    }
}
