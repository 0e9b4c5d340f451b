// Vista previa del PDF (PdfPreview): visor del navegador en un marco, con el PDF como blob.

/** Si el navegador muestra PDF dentro de la página. */
export function canInline() {
  if (navigator.pdfViewerEnabled !== undefined) return navigator.pdfViewerEnabled;
  return !/Android|iPhone|iPad|Mobile/i.test(navigator.userAgent);
}

/** Carga el PDF en el marco y devuelve la dirección del blob (para liberarla después). */
export async function load(frame, url, viewParams) {
  const r = await fetch(url);
  if (!r.ok) throw new Error("No se pudo cargar el PDF (" + r.status + ").");
  const blob = new Blob([await r.arrayBuffer()], { type: "application/pdf" });
  const blobUrl = URL.createObjectURL(blob);
  frame.src = blobUrl + (viewParams || "");
  return blobUrl;
}

/** Imprime lo que muestra el marco. */
export function print(frame) {
  frame.contentWindow.focus();
  frame.contentWindow.print();
}

/** Libera la dirección del blob. */
export function release(blobUrl) {
  URL.revokeObjectURL(blobUrl);
}
