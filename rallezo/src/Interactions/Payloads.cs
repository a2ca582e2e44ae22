using System.Collections.Generic;

namespace rallezo.Interactions;

/// <summary>
/// Wird an den MessageBus gesendet, wenn in eine PDF-Datei Seiten eingefügt wurden.
/// </summary>
/// <param name="FullFileName">Vollqualifizierter Dateiname der betroffenen PDF-Datei</param>
/// <param name="InsertionIndex">Index des Punktes im Zielfile nach der die Seiten eingefügt wurden (0-basierter Index)</param>
/// <param name="NumPagesToInsert">Anzahl der eingefügten Seiten</param>
public record PagesInsertedPayload(string FullFileName, int InsertionIndex, int NumPagesToInsert);

/// <summary>
/// Wird an den MessageBus gesendet, wenn Seiten eines PDF-Files umsortiert wurden.
/// </summary>
/// <param name="FullFileName">Vollqualifizierter Dateiname der betroffenen PDF-Datei</param>
/// <param name="NewPageIndices">Neue Reihenfolge der Seiten (0-Basiert)</param>
public record PagesMovedPayload(string FullFileName, int[] NewPageIndices);
    
/// <summary>
/// Wird an den MessageBus gesendet, wenn Seiten dupliziert wurden
/// </summary>
public record PageDuplicatedPayload(string FullFileName, int PageToDuplicateIndex, int CurrentPageNumber, int NumPages);

/// <summary>
/// Wird von IProjectService auf dem MessageBus gepostet wenn der Inhalt eines bereits
/// geöffneten PDF-Files ersetzt wurde (z.B. nach MoveAsync oder CopyAsync).
/// DocumentView-Instanzen können darauf reagieren und ihren PdfDocument-Cache invalidieren.
/// </summary>
public record FileContentReplacedPayload(string FullFileName);

/// <summary>
/// Wird vom Undo/Redo-System gesendet, wenn ein Replay-Vorgang abgeschlossen ist und
/// annotations aus dem PdfiumViewer autoritativ gesichert werden sollen
/// (via <c>annotation.Save()</c> → PdfAnnotationDto → LoadAnnotations).
/// </summary>
public record ObjectsSavedIntoFilePayload(string FullFileName, IReadOnlyCollection<System.Guid> HiddenBefore);

/// <summary>
/// Wird an den MessageBus gesendet, wenn eine neue Datei
/// in das Projekt aufgenommen wird
/// </summary>
/// <param name="FullFileNames">Vollqualifizierte Dateinamen</param>
public record FilesAddedPayload(IReadOnlyList<string> FullFileNames);

/// <summary>
/// Wird vom BackendGuardDecorator gesendet, wenn eine ungültige Backend-Session erkannt wird
/// und ein Benutzer-Logout erzwungen werden soll.
/// </summary>
/// <param name="Reason">Grund des erzwungenen Logouts (z.B. abgelaufene Session, entferntes Backend)</param>
public sealed record SignOutRequestedPayload(SignOutReason Reason, string? MessageKey = null);
