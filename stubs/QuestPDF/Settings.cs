// Stands in for QuestPDF (no version may be used here): the global settings QuestPdfRenderer sets.
using QuestPDF.Infrastructure;

namespace QuestPDF;

public static class Settings
{
    /// <summary>Kept only to be read back; the stand-in draws the same under any licence type.</summary>
    public static LicenseType? License { get; set; }
}
