namespace RaldaRix.Core.Knowledge;

/// <summary>
/// Lo que se sacó de un PDF: el documento armado, cuántas páginas tenía, cuántas no
/// traían texto, cuántas se leyeron por OCR y cuántas quedaron fuera del tope de OCR.
/// </summary>
public sealed record PdfRead(KnowledgeDocument Document, int Pages, int PagesWithoutText,
    int PagesReadByOcr = 0, int PagesOverOcrLimit = 0);
