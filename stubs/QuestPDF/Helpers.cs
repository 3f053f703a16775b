// Stands in for QuestPDF (no version may be used here): the page sizes QuestPdfRenderer uses.
using QuestPDF.Infrastructure;

namespace QuestPDF.Helpers;

public static class PageSizes
{
    /// <summary>US Letter, 8.5 x 11 in, portrait.</summary>
    public static PageSize Letter { get; } = new(612f, 792f);
}
