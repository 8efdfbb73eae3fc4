namespace RiseTemp.Diagnostics;

// Payload del reporte: la categoría, el comentario y el texto del reporte.
public sealed record ReportPayload(string Category, string Comment, string ReportText);
