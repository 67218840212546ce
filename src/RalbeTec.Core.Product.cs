/*
 * Lists products; Settings.Product holds one of these values.
 */
namespace RalbeTec.Core
{
    public enum Product
    {
        Manage
    }
}
