/*
 * Registry value kinds, with Unknown as the zero default.
 */
namespace VALRELIO.Services.AccessGate.Common
{
    public enum RegValueKind
    {
        Unknown,
        String,
        ExpandString,
        Binary,
        DWord,
        MultiString,
        QWord
    }
}
