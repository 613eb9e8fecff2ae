/*
 * Constants naming the product and its current and legacy data folders.
 */
namespace Murmur.Abstractions;

public static class AppIdentity
{
    public const string ProductName = "DORVEREN Dictate";
    public const string DataFolderName = "DORVERENDictate";
    public const string LegacyDataFolderName = "Murmur";
}
