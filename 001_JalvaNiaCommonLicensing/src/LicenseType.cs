/*
 * Kinds of license; LicenseTerms.IsValid applies different date limits per kind.
 */
namespace JalvaNia.Common.Licensing
{
    public enum LicenseType
    {
        Perpetual,
        NotForResale,
        Trial,
        Subscription
    }
}
