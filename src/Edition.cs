/*
 * Holds the settings for this build: Lite is on, debts are off, and one company is allowed.
 * Accepts takes a license with at least one module and, while Lite is set, also needs
 * Core.Modules.HasMyDataLists to pass.
 */
namespace MyDataDocs.App;

internal static class Edition
{
    public const string Name = "MyDataDocs Business";
    public const string DataFolder = "MyDataDocsLite";
    public const string HolderLabel = "Επωνυμία";
    public const int MaxCompanies = 1;

    public static string[] RequestPackages => Lite
        ? Core.LicenseRequest.LitePackages
        : Core.LicenseRequest.Packages;

    public static bool Accepts(Core.LicenseInfo l) =>
        l is { Modules.Count: > 0 } && (!Lite || Core.Modules.HasMyDataLists(l));

    public static readonly bool Lite = true;
    public static readonly bool DebtsEnabled = false;
    public const string NotForThisEdition =
        "Η άδεια δεν περιλαμβάνει το πακέτο myDATA που χρειάζεται το MyDataDocs Business.";
}
