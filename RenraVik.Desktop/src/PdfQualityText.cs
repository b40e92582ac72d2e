/*
 * Maps English interface strings, and a few short identifiers, to their text in six languages, and
 * looks them up for the active desktop language. One dictionary holds every entry as an array
 * ordered English, German, French, Spanish, Italian and Portuguese. The field initializer fills it
 * first, and then the static constructor adds more. Get turns a language code into an index into
 * that array and hands any unknown key to the shared desktop translator. Existing works the other
 * way: it finds the entry that holds an already translated string and reads it again in the
 * current language. The table is only written during type initialization, so after that every call
 * is a read.
 */
using System;
using System.Collections.Generic;
using SharedDesktop;

namespace RenraVik.App;

/// <summary>
/// The class is static, so the table is built once per process, the first time any member is
/// touched, and every caller in the assembly shares it. A duplicate key in either the initializer
/// or the static constructor makes that first touch throw a TypeInitializationException, and every
/// later use of the class throws as well.
/// </summary>
internal static class PdfQualityText
{
    /// <summary>
    /// Most keys are the English wording itself. A few are identifiers such as "Limits" or
    /// "Compression purpose", whose English slot holds longer text than the key. Identifier-style
    /// names such as "FirstPage" have an English slot that repeats the name. The ordinal comparer
    /// makes lookups exact and case-sensitive, so "undo" or "Undo " with a trailing space misses
    /// "Undo". The "…" is a single ellipsis character, so "Open PDF..." written with three dots
    /// also misses. Each array must have six items in the order of the code list in Get; a shorter
    /// array throws IndexOutOfRangeException when a later language is asked for.
    /// </summary>
    private static readonly Dictionary<string, string[]> Values = new(StringComparer.Ordinal)
    {
        ["PDF compression adviser"] = ["PDF compression adviser", "PDF-Komprimierungsassistent", "Assistant de compression PDF", "Asesor de compresión PDF", "Assistente compressione PDF", "Assistente de compressão PDF"],
        ["PDF integrity checker"] = ["PDF integrity checker", "PDF-Strukturprüfung", "Vérificateur de structure PDF", "Verificador de estructura PDF", "Verifica struttura PDF", "Verificador de estrutura PDF"],
        ["Capture current PDF"] = ["Capture current PDF", "Aktuelles PDF übernehmen", "Capturer le PDF actuel", "Capturar PDF actual", "Acquisisci PDF corrente", "Capturar PDF atual"],
        ["Open PDF…"] = ["Open PDF…", "PDF öffnen…", "Ouvrir un PDF…", "Abrir PDF…", "Apri PDF…", "Abrir PDF…"],
        ["Open review project…"] = ["Open review project…", "Prüfprojekt öffnen…", "Ouvrir le projet de contrôle…", "Abrir proyecto de revisión…", "Apri progetto di revisione…", "Abrir projeto de revisão…"],
        ["Save review project…"] = ["Save review project…", "Prüfprojekt speichern…", "Enregistrer le projet de contrôle…", "Guardar proyecto de revisión…", "Salva progetto di revisione…", "Guardar projeto de revisão…"],
        ["Undo"] = ["Undo", "Rückgängig", "Annuler", "Deshacer", "Annulla", "Anular"],
        ["Redo"] = ["Redo", "Wiederholen", "Rétablir", "Rehacer", "Ripristina", "Refazer"],
        ["Inspect PDF"] = ["Inspect PDF", "PDF prüfen", "Inspecter le PDF", "Inspeccionar PDF", "Esamina PDF", "Inspecionar PDF"],
        ["Prepare compressed copy"] = ["Prepare compressed copy", "Komprimierte Kopie vorbereiten", "Préparer une copie compressée", "Preparar copia comprimida", "Prepara copia compressa", "Preparar cópia comprimida"],
        ["Save reviewed PDF…"] = ["Save reviewed PDF…", "Geprüftes PDF speichern…", "Enregistrer le PDF vérifié…", "Guardar PDF revisado…", "Salva PDF verificato…", "Guardar PDF revisto…"],
        ["Export report CSV…"] = ["Export report CSV…", "Bericht als CSV exportieren…", "Exporter le rapport CSV…", "Exportar informe CSV…", "Esporta rapporto CSV…", "Exportar relatório CSV…"],
        ["Export report Excel…"] = ["Export report Excel…", "Bericht nach Excel exportieren…", "Exporter le rapport Excel…", "Exportar informe Excel…", "Esporta rapporto Excel…", "Exportar relatório Excel…"],
        ["Desktop settings…"] = ["Desktop settings…", "Desktop-Einstellungen…", "Paramètres du bureau…", "Configuración de escritorio…", "Impostazioni desktop…", "Definições do ambiente…"],
        ["Help / F1"] = ["Help / F1", "Hilfe / F1", "Aide / F1", "Ayuda / F1", "Guida / F1", "Ajuda / F1"],
        ["If it only did…"] = ["If it only did…", "Wenn es doch nur…", "Si seulement il pouvait…", "Ojalá pudiera…", "Se solo potesse…", "Se ao menos pudesse…"],
        ["Cancel operation"] = ["Cancel operation", "Vorgang abbrechen", "Annuler l’opération", "Cancelar operación", "Annulla operazione", "Cancelar operação"],
        ["Pixel dimensions (%)"] = ["Pixel dimensions (%)", "Pixelabmessungen (%)", "Dimensions en pixels (%)", "Dimensiones en píxeles (%)", "Dimensioni in pixel (%)", "Dimensões em píxeis (%)"],
        ["JPEG quality"] = ["JPEG quality", "JPEG-Qualität", "Qualité JPEG", "Calidad JPEG", "Qualità JPEG", "Qualidade JPEG"],
        ["Allow a larger prepared copy"] = ["Allow a larger prepared copy", "Größere vorbereitete Kopie erlauben", "Autoriser une copie préparée plus volumineuse", "Permitir una copia preparada más grande", "Consenti una copia preparata più grande", "Permitir uma cópia preparada maior"],
        ["Inspection findings"] = ["Inspection findings", "Prüfergebnisse", "Résultats du contrôle", "Resultados de inspección", "Risultati della verifica", "Resultados da inspeção"],
        ["Image analysis"] = ["Image analysis", "Bildanalyse", "Analyse des images", "Análisis de imágenes", "Analisi immagini", "Análise de imagens"],
        ["Before / after"] = ["Before / after", "Vorher / nachher", "Avant / après", "Antes / después", "Prima / dopo", "Antes / depois"],
        ["Page"] = ["Page", "Seite", "Page", "Página", "Pagina", "Página"],
        ["Original"] = ["Original", "Original", "Original", "Original", "Originale", "Original"],
        ["Reviewed copy"] = ["Reviewed copy", "Geprüfte Kopie", "Copie vérifiée", "Copia revisada", "Copia verificata", "Cópia revista"],
        ["Copy selected report row"] = ["Copy selected report row", "Ausgewählte Berichtszeile kopieren", "Copier la ligne sélectionnée", "Copiar fila seleccionada", "Copia riga selezionata", "Copiar linha selecionada"],
        ["How to interpret / Help"] = ["How to interpret / Help", "Erklärung / Hilfe", "Interprétation / Aide", "Interpretación / Ayuda", "Interpretazione / Guida", "Interpretação / Ajuda"],
        ["Select example…"] = ["Select example…", "Beispiel auswählen…", "Choisir un exemple…", "Elegir ejemplo…", "Scegli esempio…", "Escolher exemplo…"],
        ["Six-page illustrated club newsletter"] = ["Six-page illustrated club newsletter", "Illustrierter Vereinsbrief mit sechs Seiten", "Bulletin illustré de six pages", "Boletín ilustrado de seis páginas", "Bollettino illustrato di sei pagine", "Boletim ilustrado de seis páginas"],
        ["Eight-page garden survey scans"] = ["Eight-page garden survey scans", "Gartenerfassung mit acht Scanseiten", "Relevé de jardin numérisé sur huit pages", "Estudio de jardín escaneado de ocho páginas", "Rilievo del giardino scansionato di otto pagine", "Levantamento de jardim digitalizado de oito páginas"],
        ["Damaged twelve-page copy"] = ["Damaged twelve-page copy", "Beschädigte Zwölf-Seiten-Kopie", "Copie endommagée de douze pages", "Copia dañada de doce páginas", "Copia danneggiata di dodici pagine", "Cópia danificada de doze páginas"],
        ["Twelve-page equipment reference pack"] = ["Twelve-page equipment reference pack", "Geräteunterlagen mit zwölf Seiten", "Dossier matériel de douze pages", "Manual de equipo de doce páginas", "Manuale attrezzature di dodici pagine", "Manual de equipamento de doze páginas"],
        ["Help search"] = ["Help search", "Hilfe durchsuchen", "Rechercher dans l’aide", "Buscar en la ayuda", "Cerca nella guida", "Pesquisar na ajuda"],
        ["Help text size"] = ["Help text size", "Hilfe-Textgröße", "Taille du texte d’aide", "Tamaño del texto de ayuda", "Dimensione testo guida", "Tamanho do texto de ajuda"],
        ["Number"] = ["Number", "Nummer", "Numéro", "Número", "Numero", "Número"],
        ["FirstPage"] = ["FirstPage", "Erste Seite", "Première page", "Primera página", "Prima pagina", "Primeira página"],
        ["Width"] = ["Width", "Breite", "Largeur", "Anchura", "Larghezza", "Largura"],
        ["Height"] = ["Height", "Höhe", "Hauteur", "Altura", "Altezza", "Altura"],
        ["EncodedBytes"] = ["EncodedBytes", "Kodierte Bytes", "Octets codés", "Bytes codificados", "Byte codificati", "Bytes codificados"],
        ["Supported"] = ["Supported", "Geeignet", "Admissible", "Compatible", "Supportato", "Compatível"],
        ["Reason"] = ["Reason", "Begründung", "Motif", "Motivo", "Motivo", "Motivo"],
        ["Outcome"] = ["Outcome", "Ergebnis", "Résultat", "Resultado", "Esito", "Resultado"],
        ["Area"] = ["Area", "Bereich", "Domaine", "Área", "Area", "Área"],
        ["Detail"] = ["Detail", "Einzelheiten", "Détails", "Detalles", "Dettagli", "Detalhes"],
        ["NextAction"] = ["NextAction", "Nächster Schritt", "Action suivante", "Siguiente acción", "Azione successiva", "Ação seguinte"],
        ["Unsaved review"] = ["Unsaved review", "Ungespeicherte Prüfung", "Contrôle non enregistré", "Revisión sin guardar", "Revisione non salvata", "Revisão não guardada"],
        ["Recovery"] = ["Recovery", "Wiederherstellung", "Récupération", "Recuperación", "Recupero", "Recuperação"],
        ["Restore saved draft? Yes restores it; No discards it; Cancel leaves it for later."] = ["Restore saved draft? Yes restores it; No discards it; Cancel leaves it for later.", "Gespeicherten Entwurf wiederherstellen? Ja stellt ihn wieder her; Nein verwirft ihn; Abbrechen bewahrt ihn für später.", "Restaurer le brouillon ? Oui le restaure ; Non le supprime ; Annuler le conserve pour plus tard.", "¿Restaurar borrador? Sí lo restaura; No lo descarta; Cancelar lo conserva para después.", "Ripristinare la bozza? Sì la ripristina; No la scarta; Annulla la conserva per dopo.", "Restaurar rascunho? Sim restaura; Não descarta; Cancelar conserva para mais tarde."],
        ["Save before replacing or closing? Yes opens Save; No discards this review; Cancel keeps editing."] = ["Save before replacing or closing? Yes opens Save; No discards this review; Cancel keeps editing.", "Vor Ersetzen oder Schließen speichern? Ja öffnet Speichern; Nein verwirft diese Prüfung; Abbrechen setzt die Bearbeitung fort.", "Enregistrer avant de remplacer ou fermer ? Oui ouvre Enregistrer ; Non abandonne ce contrôle ; Annuler poursuit l’édition.", "¿Guardar antes de reemplazar o cerrar? Sí abre Guardar; No descarta esta revisión; Cancelar continúa la edición.", "Salvare prima di sostituire o chiudere? Sì apre Salva; No scarta la revisione; Annulla continua la modifica.", "Guardar antes de substituir ou fechar? Sim abre Guardar; Não descarta esta revisão; Cancelar continua a edição."],
        ["Choose a PDF first."] = ["Choose a PDF first.", "Zuerst ein PDF auswählen.", "Choisissez d’abord un PDF.", "Elija un PDF primero.", "Scegli prima un PDF.", "Escolha primeiro um PDF."],
        ["Choose a source first."] = ["Choose a source first.", "Zuerst eine Quelle auswählen.", "Choisissez d’abord une source.", "Elija un origen primero.", "Scegli prima una sorgente.", "Escolha primeiro uma origem."],
        ["Enter whole-number pixel scale and JPEG quality."] = ["Enter whole-number pixel scale and JPEG quality.", "Ganzzahlige Pixelskalierung und JPEG-Qualität eingeben.", "Saisissez une échelle et une qualité JPEG entières.", "Introduzca escala y calidad JPEG enteras.", "Inserisci scala e qualità JPEG intere.", "Introduza escala e qualidade JPEG inteiras."],
        ["Use a source of at most 64 MiB."] = ["Use a source of at most 64 MiB.", "Eine Quelle mit höchstens 64 MiB verwenden.", "Utilisez une source de 64 Mio maximum.", "Use un origen de hasta 64 MiB.", "Usa una sorgente di massimo 64 MiB.", "Use uma origem até 64 MiB."],
        ["Source changed; inspect again."] = ["Source changed; inspect again.", "Quelle geändert; erneut prüfen.", "Source modifiée ; relancez le contrôle.", "Origen cambiado; vuelva a inspeccionar.", "Sorgente cambiata; ripeti la verifica.", "Origem alterada; inspecione novamente."],
        ["Source changed; prepare again."] = ["Source changed; prepare again.", "Quelle geändert; erneut vorbereiten.", "Source modifiée ; préparez à nouveau.", "Origen cambiado; vuelva a preparar.", "Sorgente cambiata; prepara di nuovo.", "Origem alterada; prepare novamente."],
        ["Prepare and review the current source first."] = ["Prepare and review the current source first.", "Aktuelle Quelle zuerst vorbereiten und prüfen.", "Préparez et vérifiez d’abord la source actuelle.", "Prepare y revise primero el origen actual.", "Prepara e verifica prima la sorgente attuale.", "Prepare e reveja primeiro a origem atual."],
        ["Inspect the current source first."] = ["Inspect the current source first.", "Aktuelle Quelle zuerst prüfen.", "Inspectez d’abord la source actuelle.", "Inspeccione primero el origen actual.", "Esamina prima la sorgente attuale.", "Inspecione primeiro a origem atual."],
        ["Prepare the current source first."] = ["Prepare the current source first.", "Aktuelle Quelle zuerst vorbereiten.", "Préparez d’abord la source actuelle.", "Prepare primero el origen actual.", "Prepara prima la sorgente attuale.", "Prepare primeiro a origem atual."],
        ["Choose an example, open a PDF or capture the current document."] = ["Choose an example, open a PDF or capture the current document.", "Beispiel auswählen, PDF öffnen oder aktuelles Dokument übernehmen.", "Choisissez un exemple, ouvrez un PDF ou capturez le document actuel.", "Elija un ejemplo, abra un PDF o capture el documento actual.", "Scegli un esempio, apri un PDF o acquisisci il documento corrente.", "Escolha um exemplo, abra um PDF ou capture o documento atual."],
        ["Review changed. Prepare or inspect again before exporting results."] = ["Review changed. Prepare or inspect again before exporting results.", "Prüfung geändert. Vor dem Export erneut vorbereiten oder prüfen.", "Contrôle modifié. Préparez ou inspectez à nouveau avant l’export.", "Revisión cambiada. Prepare o inspeccione de nuevo antes de exportar.", "Revisione modificata. Prepara o esamina di nuovo prima di esportare.", "Revisão alterada. Prepare ou inspecione novamente antes de exportar."],
        ["Review completed. Original files are unchanged; choose the output deliberately."] = ["Review completed. Original files are unchanged; choose the output deliberately.", "Prüfung abgeschlossen. Originaldateien sind unverändert; Ausgabe bewusst auswählen.", "Contrôle terminé. Les originaux sont inchangés ; choisissez la sortie avec soin.", "Revisión terminada. Originales intactos; elija la salida con cuidado.", "Revisione completata. Originali invariati; scegli consapevolmente l’uscita.", "Revisão concluída. Originais intactos; escolha a saída com cuidado."],
        ["Cancelled. Original data and previously saved files are unchanged."] = ["Cancelled. Original data and previously saved files are unchanged.", "Abgebrochen. Originaldaten und gespeicherte Dateien sind unverändert.", "Annulé. Les données originales et fichiers enregistrés restent inchangés.", "Cancelado. Los datos originales y archivos guardados siguen intactos.", "Annullato. Dati originali e file salvati invariati.", "Cancelado. Dados originais e ficheiros guardados inalterados."],
        ["Cancellation requested. Close again when the operation finishes."] = ["Cancellation requested. Close again when the operation finishes.", "Abbruch angefordert. Nach Abschluss erneut schließen.", "Annulation demandée. Fermez à nouveau après la fin de l’opération.", "Cancelación solicitada. Cierre de nuevo al terminar.", "Annullamento richiesto. Chiudi di nuovo al termine.", "Cancelamento solicitado. Feche novamente após terminar."],
        ["Preparing / inspecting in a bounded helper. Exact total is not yet known; Cancel stops partial work."] = ["Preparing / inspecting in a bounded helper. Exact total is not yet known; Cancel stops partial work.", "Vorbereitung / Prüfung im begrenzten Hilfsprozess. Gesamtdauer noch unbekannt; Abbrechen stoppt die Teilarbeit.", "Préparation / contrôle dans un processus limité. Durée totale inconnue ; Annuler arrête le travail partiel.", "Preparación / inspección en un proceso limitado. Duración desconocida; Cancelar detiene el trabajo parcial.", "Preparazione / verifica in un processo limitato. Durata totale ignota; Annulla interrompe il lavoro parziale.", "Preparação / inspeção num processo limitado. Duração desconhecida; Cancelar interrompe o trabalho parcial."],
        ["Needs attention: "] = ["Needs attention: ", "Bitte prüfen: ", "À vérifier : ", "Requiere atención: ", "Richiede attenzione: ", "Requer atenção: "],
        ["Original source paths are protected. Choose a new output filename."] = ["Original source paths are protected. Choose a new output filename.", "Originalpfade sind geschützt. Neuen Ausgabedateinamen wählen.", "Les chemins sources sont protégés. Choisissez un nouveau nom de sortie.", "Las rutas originales están protegidas. Elija un nuevo nombre de salida.", "I percorsi originali sono protetti. Scegli un nuovo nome di uscita.", "Os caminhos originais estão protegidos. Escolha outro nome de saída."],
        ["Machine-assisted translations; native linguistic review pending."] = ["Machine-assisted translations; native linguistic review pending.", "Maschinengestützte Übersetzungen; muttersprachliche Prüfung ausstehend.", "Traductions assistées par machine ; révision linguistique native en attente.", "Traducciones asistidas; revisión lingüística nativa pendiente.", "Traduzioni assistite; revisione linguistica madrelingua in attesa.", "Traduções assistidas; revisão linguística nativa pendente."],
        ["Compression purpose"] = ["For print operators and office staff: review a smaller raster-image PDF copy. Capture a snapshot, choose image scale and JPEG quality, prepare, compare pages, then save a separate copy. Text/vector content is not intentionally rasterised.", "Für Druckpersonal und Büroanwender: eine kleinere PDF-Bildkopie prüfen. Momentaufnahme übernehmen, Pixelskalierung und JPEG-Qualität wählen, vorbereiten, Seiten vergleichen und separat speichern. Text und Vektoren werden nicht absichtlich gerastert.", "Pour les opérateurs et employés : examiner une copie PDF aux images réduites. Capturez un instantané, choisissez échelle et qualité JPEG, préparez, comparez les pages puis enregistrez séparément. Texte et vecteurs ne sont pas volontairement pixellisés.", "Para operadores y personal de oficina: revisar una copia PDF con imágenes reducidas. Capture una instantánea, elija escala y calidad JPEG, prepare, compare páginas y guarde otra copia. No se rasterizan intencionadamente texto ni vectores.", "Per operatori e personale ufficio: verifica una copia PDF con immagini ridotte. Acquisisci una copia, scegli scala e qualità JPEG, prepara, confronta le pagine e salva separatamente. Testo e vettori non vengono rasterizzati intenzionalmente.", "Para operadores e pessoal de escritório: rever uma cópia PDF com imagens reduzidas. Capture uma cópia, escolha escala e qualidade JPEG, prepare, compare páginas e guarde separadamente. Texto e vetores não são rasterizados intencionalmente."],
        ["Integrity purpose"] = ["For document recipients and print operators: inspect a PDF snapshot for parser, content, font and navigation findings. Read every finding and next action. This does not repair the PDF or certify security, PDF/A, PDF/X, accessibility or print suitability.", "Für Dokumentempfänger und Druckpersonal: PDF-Momentaufnahme auf Parser-, Inhalts-, Schrift- und Navigationsbefunde prüfen. Jeden Befund und nächsten Schritt lesen. Keine Reparatur und keine Zertifizierung von Sicherheit, PDF/A, PDF/X, Barrierefreiheit oder Druckeignung.", "Pour les destinataires et opérateurs : inspecter un instantané PDF pour les résultats du parseur, du contenu, des polices et de la navigation. Lisez chaque résultat et action. Aucun correctif ni certification de sécurité, PDF/A, PDF/X, accessibilité ou aptitude à imprimer.", "Para destinatarios y operadores: inspeccionar una instantánea PDF para detectar problemas de análisis, contenido, fuentes y navegación. Lea cada resultado y acción. No repara ni certifica seguridad, PDF/A, PDF/X, accesibilidad o impresión.", "Per destinatari e operatori: esamina una copia PDF per risultati su analisi, contenuto, caratteri e navigazione. Leggi ogni risultato e azione. Non ripara né certifica sicurezza, PDF/A, PDF/X, accessibilità o idoneità di stampa.", "Para destinatários e operadores: inspecionar uma cópia PDF quanto à análise, conteúdo, fontes e navegação. Leia cada resultado e ação. Não repara nem certifica segurança, PDF/A, PDF/X, acessibilidade ou impressão."],
        ["Compression scenarios"] = ["Scenario 1: reduce a club newsletter for email, compare photographs and small text at every page, and retain the original. Scenario 2: prepare a garden survey reference copy; reject blurry scan text or a larger candidate. The examples contain 6, 8 and 12 synthetic pages, independent of your open job.", "Fall 1: Vereinsbrief für E-Mail verkleinern, Fotos und Kleinschrift auf allen Seiten vergleichen und Original behalten. Fall 2: Gartenunterlagen als Referenzkopie vorbereiten; unscharfen Scantext oder größere Kopie verwerfen. Beispiele: 6, 8 und 12 synthetische Seiten, unabhängig vom geöffneten Auftrag.", "Cas 1 : réduire un bulletin pour courriel, comparer photos et petits caractères sur chaque page, conserver l’original. Cas 2 : préparer une copie de relevé de jardin ; refuser le texte flou ou une copie plus volumineuse. Exemples de 6, 8 et 12 pages synthétiques, indépendants du travail ouvert.", "Caso 1: reducir un boletín para correo, comparar fotos y letra pequeña de cada página y conservar el original. Caso 2: preparar un estudio de jardín; rechazar texto borroso o una copia mayor. Ejemplos sintéticos de 6, 8 y 12 páginas independientes del trabajo abierto.", "Caso 1: riduci un bollettino per email, confronta foto e testo piccolo su ogni pagina e conserva l’originale. Caso 2: prepara una copia di rilievo del giardino; rifiuta testo sfocato o copie più grandi. Esempi sintetici di 6, 8 e 12 pagine, indipendenti dal lavoro aperto.", "Caso 1: reduzir um boletim para email, comparar fotos e texto pequeno em cada página e guardar o original. Caso 2: preparar um levantamento de jardim; rejeitar texto desfocado ou cópia maior. Exemplos sintéticos de 6, 8 e 12 páginas independentes do trabalho aberto."],
        ["Integrity scenarios"] = ["Scenario 1: inspect a supplied booklet before deciding whether to request a fresh export. Scenario 2: compare a suspicious download with a fresh authoring copy; the third example deliberately truncates a twelve-page PDF to demonstrate damage. Never treat a clean report as proof that a file is safe.", "Fall 1: geliefertes Heft prüfen und bei Bedarf neuen Export anfordern. Fall 2: verdächtigen Download mit neuem Export vergleichen; Beispiel 3 kürzt absichtlich ein zwölfseitiges PDF, um Schäden zu zeigen. Ein unauffälliger Bericht beweist niemals Dateisicherheit.", "Cas 1 : inspecter un livret reçu avant de demander un nouvel export. Cas 2 : comparer un téléchargement suspect avec une nouvelle copie ; le troisième exemple tronque volontairement un PDF de douze pages. Un rapport sans anomalie ne prouve jamais la sécurité du fichier.", "Caso 1: inspeccionar un folleto recibido antes de solicitar otra exportación. Caso 2: comparar una descarga sospechosa con otra copia; el tercer ejemplo trunca deliberadamente un PDF de doce páginas. Un informe limpio nunca demuestra que el archivo sea seguro.", "Caso 1: esamina un opuscolo ricevuto prima di richiedere una nuova esportazione. Caso 2: confronta un download sospetto con una nuova copia; il terzo esempio tronca volutamente un PDF di dodici pagine. Un rapporto senza problemi non dimostra mai la sicurezza del file.", "Caso 1: inspecionar um folheto recebido antes de pedir nova exportação. Caso 2: comparar um download suspeito com nova cópia; o terceiro exemplo trunca deliberadamente um PDF de doze páginas. Um relatório limpo nunca prova que um ficheiro seja seguro."],
        ["Limits"] = ["Save review project preserves the source snapshot and valid options; periodic local recovery also preserves unfinished option text. Undo/Redo restores review edits. CSV/XLSX export is a findings table, not a PDF backup. Help is searchable, resizable and non-modal. Speech is available for help search; numeric image controls use explicit values. Settings and Language are shared with the host. Opening a tool starts no trial; production exports require an active host entitlement (7 initial days, then a fresh 30 after explicit registration). MCP uses its own workspace. Maximum input 64 MiB. Compression accepts plain print PDFs with supported RGB/gray images and can lose detail; estimates are not guarantees. Original source paths cannot be overwritten. Native translation review and live activation qualification remain pending.", "Prüfprojekt speichert Quellkopie und gültige Optionen; regelmäßige lokale Wiederherstellung sichert auch unfertigen Optionstext. Rückgängig/Wiederholen stellt Änderungen wieder her. CSV/XLSX enthält Befunde, kein PDF-Backup. Hilfe ist durchsuchbar, skalierbar und nicht modal. Spracheingabe für Hilfesuche; Zahlenfelder benötigen Werte. Einstellungen und Sprache werden mit dem Host geteilt. Öffnen startet keinen Test; Produktionsexport benötigt aktive Berechtigung (zunächst 7 Tage, danach neue 30 Tage nach ausdrücklicher Registrierung). MCP hat eigenen Arbeitsbereich. Maximal 64 MiB. Komprimierung unterstützt einfache Druck-PDFs mit RGB/Graubildern und kann Details verlieren; Schätzungen sind keine Garantien. Originalpfade sind geschützt. Muttersprachliche Prüfung und Live-Aktivierung noch nicht qualifiziert.", "Le projet conserve l’instantané et les options valides ; la récupération locale périodique conserve aussi les saisies inachevées. Annuler/Rétablir restaure les modifications. CSV/XLSX contient les résultats, pas une sauvegarde PDF. Aide recherchable, redimensionnable et non modale. Dictée pour la recherche ; valeurs explicites pour les nombres. Paramètres et langue partagés avec l’application. Ouvrir ne démarre aucun essai ; les exports exigent un droit actif (7 jours initiaux, puis 30 nouveaux jours après inscription explicite). MCP a son espace distinct. Entrée maximale 64 Mio. Compression des PDF simples avec images RVB/gris, perte de détail possible ; estimations non garanties. Sources protégées. Révision linguistique native et activation réelle non qualifiées.", "El proyecto conserva la instantánea y opciones válidas; la recuperación local periódica conserva también texto inacabado. Deshacer/Rehacer restaura cambios. CSV/XLSX contiene resultados, no una copia PDF. Ayuda buscable, redimensionable y no modal. Dictado para búsquedas; valores explícitos para controles numéricos. Configuración e idioma compartidos. Abrir no inicia prueba; exportar requiere autorización activa (7 días iniciales y 30 nuevos tras registro explícito). MCP usa su propio espacio. Máximo 64 MiB. Compresión de PDF simples con imágenes RGB/grises, puede perder detalle; estimaciones sin garantía. Rutas originales protegidas. Revisión lingüística nativa y activación real pendientes.", "Il progetto conserva la copia e le opzioni valide; il recupero locale periodico conserva anche testo incompleto. Annulla/Ripristina recupera modifiche. CSV/XLSX contiene risultati, non una copia PDF. Guida ricercabile, ridimensionabile e non modale. Dettatura nella ricerca; valori espliciti nei campi numerici. Impostazioni e lingua condivise. Aprire non avvia prove; esportare richiede diritto attivo (7 giorni iniziali, poi 30 nuovi dopo registrazione esplicita). MCP usa un proprio spazio. Massimo 64 MiB. Compressione di PDF semplici con immagini RGB/grigie, possibile perdita di dettaglio; stime non garantite. Percorsi originali protetti. Revisione madrelingua e attivazione reale da qualificare.", "O projeto conserva a cópia e opções válidas; a recuperação local periódica conserva texto inacabado. Anular/Refazer restaura alterações. CSV/XLSX contém resultados, não uma cópia PDF. Ajuda pesquisável, redimensionável e não modal. Ditado para pesquisa; valores explícitos nos controlos numéricos. Definições e idioma partilhados. Abrir não inicia avaliação; exportar exige direito ativo (7 dias iniciais e 30 novos após registo explícito). MCP usa espaço próprio. Máximo 64 MiB. Compressão de PDF simples com imagens RGB/cinzentas pode perder detalhe; estimativas sem garantia. Caminhos originais protegidos. Revisão linguística nativa e ativação real pendentes."]
    };

    /// <summary>
    /// Returns the entry's text for the requested language, or for the desktop language when none
    /// is given. The key is matched exactly as written; the language only picks the array slot.
    /// Keys not in the table go to DesktopLanguage.Translate with only the key, so the language
    /// argument has no effect for them.
    /// </summary>
    internal static string Get(string key, string? language = null)
    {
        // The code is lower-cased with the invariant culture and must equal one of the six
        // two-letter codes exactly, so "DE" gives 1. A regional tag such as "pt-BR" or "de-CH"
        // matches nothing and gives -1. The position in this inline array is the slot used in
        // every value array, so changing this order without changing every entry would show the
        // wrong language.
        var code = Array.IndexOf(new[] { "en", "de", "fr", "es", "it", "pt" }, (language ?? DesktopLanguage.Language).ToLowerInvariant());
        // Math.Max clamps -1 to 0, so an unrecognised language falls back to English instead of
        // throwing. For example, Get("Redo", "it") gives index 4 and "Ripristina", while
        // Get("Redo", "nl") gives -1, which is clamped to 0 and returns "Redo". Get("Zoom") is not
        // a key here and returns whatever the shared translator gives for "Zoom". For an
        // identifier key, English returns the slot text, not the key: Get("Limits", "en") is the
        // long limits paragraph.
        return !Values.TryGetValue(key, out var item)
            ? DesktopLanguage.Translate(key)
            : item[Math.Max(0, code)];
    }

    /// <summary>
    /// Translates a string that may already be shown in any of the six languages into the current
    /// desktop language. It searches the value arrays, not the keys, so it recognises displayed
    /// text. Text that matches nothing comes back unchanged, and that includes an identifier key
    /// such as "Compression purpose" itself. Example with French active: Existing("Rückgängig")
    /// finds the "Undo" entry through its German slot and returns "Annuler".
    /// </summary>
    internal static string Existing(string text)
    {
        // The search is linear over every entry and each entry's six slots, so a miss costs about
        // six string comparisons per entry and grows with Count. The first entry whose array
        // contains the text wins. If two entries ever shared a translation, the result would
        // depend on the dictionary's enumeration order.
        foreach (var pair in Values)
        {
            // Array.IndexOf uses string equality, which is ordinal. Case, the typographic
            // apostrophe in French slots and the trailing space in prefixes like "Needs attention:
            // " must all match exactly. Get is called without a language, so the result always
            // follows DesktopLanguage.Language, not the language the text was found in.
            if (Array.IndexOf(pair.Value, text) >= 0) return Get(pair.Key); }
        // Returning the input, not null, lets callers pass any label through without a check; free
        // text, file names and numbers come back untouched.
        return text;
    }

    internal static string Hint(string key) => key;
    /// <summary>
    /// Counts the entries from both the initializer and the static constructor, since the
    /// constructor finishes before any member can be read. Texts served only by the shared desktop
    /// translator are not counted.
    /// </summary>
    internal static int Count => Values.Count;
    /// <summary>
    /// Reads the "Limits" entry for the current desktop language. Because the key is an identifier,
    /// the result is the full paragraph in that language, not the word "Limits".
    /// </summary>
    internal static string Limits(bool integrity) => Get("Limits");

    /// <summary>
    /// Runs once, after the field initializer above has built Values, so these calls extend the
    /// same table. Unlike the indexer, Add throws on a key that is already present, so each key
    /// here must differ from every initializer key and from each other; one duplicate aborts type
    /// initialization. These entries are longer hint sentences, status prefixes and composite
    /// format strings, and they keep the same six-slot order.
    /// </summary>
    static PdfQualityText()
    {
        // Key and English slot are the whole sentence, so callers must pass it verbatim, including
        // the final full stop. A shortened or reworded key falls through to the shared translator.
        Values.Add("Choose a substantial synthetic example. Replacing an unsaved review asks first; opening never starts a trial.", ["Choose a substantial synthetic example. Replacing an unsaved review asks first; opening never starts a trial.", "Umfangreiches synthetisches Beispiel wählen. Ungespeicherte Prüfung wird erst nach Rückfrage ersetzt; Öffnen startet keinen Test.", "Choisissez un exemple synthétique complet. Confirmation avant remplacement d’un contrôle non enregistré ; ouvrir ne démarre aucun essai.", "Elija un ejemplo sintético amplio. Se confirma antes de reemplazar la revisión sin guardar; abrir no inicia pruebas.", "Scegli un esempio sintetico completo. Conferma prima di sostituire una revisione non salvata; aprire non avvia prove.", "Escolha um exemplo sintético completo. Confirmação antes de substituir revisão não guardada; abrir não inicia avaliação."]);
        // The en dash in "10–100" is part of the key. The range exists only as text here; nothing
        // in this class checks a percentage.
        Values.Add("10–100 percent of original image width and height. This reduces raster detail; physical page and image placement sizes stay unchanged.", ["10–100 percent of original image width and height. This reduces raster detail; physical page and image placement sizes stay unchanged.", "10–100 Prozent der ursprünglichen Bildbreite und -höhe. Verringert Bilddetails; physische Seiten- und Platzierungsgrößen bleiben unverändert.", "10–100 % de la largeur et hauteur originales. Réduit le détail matriciel ; dimensions physiques et placement inchangés.", "10–100 % del ancho y alto originales. Reduce detalle; tamaño físico de página y ubicación sin cambios.", "10–100% di larghezza e altezza originali. Riduce i dettagli; dimensioni fisiche e posizione invariate.", "10–100% da largura e altura originais. Reduz detalhe; dimensões físicas e posição inalteradas."]);
        // The range 40–95 appears in all six slots. Changing the wording means editing the key and
        // every slot together, or the old key stops matching.
        Values.Add("JPEG quality 40–95; recompression is lossy even at the same dimensions. Review fine detail before publishing.", ["JPEG quality 40–95; recompression is lossy even at the same dimensions. Review fine detail before publishing.", "JPEG-Qualität 40–95; erneute Komprimierung ist auch bei gleicher Größe verlustbehaftet. Feine Details vor Veröffentlichung prüfen.", "Qualité JPEG 40–95 ; recompression avec perte même à dimensions égales. Vérifiez les détails avant publication.", "Calidad JPEG 40–95; recomprimir pierde calidad incluso con iguales dimensiones. Revise detalles antes de publicar.", "Qualità JPEG 40–95; ricompressione con perdita anche a pari dimensioni. Verifica i dettagli prima di pubblicare.", "Qualidade JPEG 40–95; recompressão com perdas mesmo com dimensões iguais. Reveja detalhes antes de publicar."]);
        // Get never mixes languages. An outdated translation in one slot is shown as it is, and
        // English is not substituted.
        Values.Add("Normally the original is retained if the whole prepared PDF is not smaller. Enable only to review a deliberate larger copy.", ["Normally the original is retained if the whole prepared PDF is not smaller. Enable only to review a deliberate larger copy.", "Normalerweise bleibt das Original erhalten, wenn das gesamte PDF nicht kleiner ist. Nur für die bewusste Prüfung einer größeren Kopie aktivieren.", "L’original est normalement conservé si le PDF préparé n’est pas plus petit. Activez seulement pour examiner une copie plus volumineuse.", "Se conserva normalmente el original si el PDF no es menor. Active solo para revisar una copia mayor deliberadamente.", "Di norma si conserva l’originale se il PDF non è più piccolo. Attiva solo per verificare una copia più grande.", "Normalmente conserva-se o original se o PDF não for menor. Ative apenas para rever deliberadamente uma cópia maior."]);
        Values.Add("Stop the current helper and discard partial results. Original files stay unchanged.", ["Stop the current helper and discard partial results. Original files stay unchanged.", "Aktuellen Hilfsprozess stoppen und Teilergebnisse verwerfen. Originaldateien bleiben unverändert.", "Arrêter le processus et abandonner les résultats partiels. Originaux inchangés.", "Detener el proceso y descartar resultados parciales. Originales intactos.", "Interrompi il processo e scarta risultati parziali. Originali invariati.", "Parar o processo e descartar resultados parciais. Originais intactos."]);
        Values.Add("Read each finding and next action; right-click to copy the selected row. Reports do not certify malware, PDF/A, PDF/X or a physical printer.", ["Read each finding and next action; right-click to copy the selected row. Reports do not certify malware, PDF/A, PDF/X or a physical printer.", "Jeden Befund und nächsten Schritt lesen; Rechtsklick kopiert die Auswahl. Keine Zertifizierung für Schadsoftware, PDF/A, PDF/X oder physische Drucker.", "Lisez chaque résultat et action ; clic droit pour copier la ligne. Aucune certification antivirus, PDF/A, PDF/X ou d’imprimante physique.", "Lea cada resultado y acción; clic derecho para copiar la fila. No certifica ausencia de malware, PDF/A, PDF/X ni impresoras.", "Leggi ogni risultato e azione; clic destro per copiare la riga. Nessuna certificazione antimalware, PDF/A, PDF/X o stampante.", "Leia cada resultado e ação; botão direito para copiar a linha. Não certifica ausência de malware, PDF/A, PDF/X ou impressoras."]);
        // A composite format string with three placeholders. {1:N0} prints the byte count with
        // digit grouping and no decimals, using the culture the formatting call supplies. Every
        // translation keeps all three indexes, even where the surrounding word order changes; an
        // index beyond the supplied arguments would make the format call throw FormatException.
        // Example: the arguments "report.pdf", 1234567 and 3 under an English culture give
        // "report.pdf · 1,234,567 bytes · originals retained · review revision 3".
        Values.Add("{0} · {1:N0} bytes · originals retained · review revision {2}", ["{0} · {1:N0} bytes · originals retained · review revision {2}", "{0} · {1:N0} Bytes · Originale erhalten · Prüfrevision {2}", "{0} · {1:N0} octets · originaux conservés · révision {2}", "{0} · {1:N0} bytes · originales conservados · revisión {2}", "{0} · {1:N0} byte · originali conservati · revisione {2}", "{0} · {1:N0} bytes · originais conservados · revisão {2}"]);
        // Entries ending in ": " are prefixes. The trailing colon and space are part of both the
        // key and each slot, so appended text follows the colon directly. The French slots also
        // put a space before the colon.
        Values.Add("Saved reviewed copy: ", ["Saved reviewed copy: ", "Geprüfte Kopie gespeichert: ", "Copie vérifiée enregistrée : ", "Copia revisada guardada: ", "Copia verificata salvata: ", "Cópia revista guardada: "]);
        Values.Add("Editable review saved, including the original snapshot: ", ["Editable review saved, including the original snapshot: ", "Bearbeitbare Prüfung mit Originalkopie gespeichert: ", "Contrôle modifiable enregistré avec l’instantané original : ", "Revisión editable guardada con instantánea original: ", "Revisione modificabile salvata con copia originale: ", "Revisão editável guardada com cópia original: "]);
        // Existing only recognises a prefix like this one on its own. Once a path is appended, the
        // combined string matches no slot and is returned unchanged.
        Values.Add("Report exported. This is not an editable PDF backup: ", ["Report exported. This is not an editable PDF backup: ", "Bericht exportiert. Kein bearbeitbares PDF-Backup: ", "Rapport exporté. Ce n’est pas une sauvegarde PDF modifiable : ", "Informe exportado. No es copia editable del PDF: ", "Rapporto esportato. Non è una copia PDF modificabile: ", "Relatório exportado. Não é cópia PDF editável: "]);
        // This message and the next are separate keys with distinct texts in every slot, so
        // Existing can map either one back from any language.
        Values.Add("Recovery draft exceeds its size limit.", ["Recovery draft exceeds its size limit.", "Wiederherstellungsentwurf überschreitet Größenlimit.", "Le brouillon dépasse la taille limite.", "El borrador excede el límite de tamaño.", "La bozza supera il limite di dimensioni.", "O rascunho excede o limite de tamanho."]);
        Values.Add("Invalid recovery draft.", ["Invalid recovery draft.", "Ungültiger Wiederherstellungsentwurf.", "Brouillon de récupération invalide.", "Borrador de recuperación no válido.", "Bozza di recupero non valida.", "Rascunho de recuperação inválido."]);
        // This prefix and the leading-space sentence below are separate keys. Joining them takes
        // two Get calls, each returning its own language slot.
        Values.Add("PDF prepared, but preview unavailable: ", ["PDF prepared, but preview unavailable: ", "PDF vorbereitet, Vorschau nicht verfügbar: ", "PDF préparé, aperçu indisponible : ", "PDF preparado, vista previa no disponible: ", "PDF preparato, anteprima non disponibile: ", "PDF preparado, pré-visualização indisponível: "]);
        // The leading space is part of both the key and every slot, so this sentence can be
        // appended straight after another message without a separator. Lookups must include that
        // space.
        Values.Add(" Save a reviewed copy and inspect it in your PDF viewer.", [" Save a reviewed copy and inspect it in your PDF viewer.", " Geprüfte Kopie speichern und im PDF-Programm prüfen.", " Enregistrez une copie et vérifiez-la dans votre lecteur PDF.", " Guarde una copia y revísela en su lector PDF.", " Salva una copia e verificala nel lettore PDF.", " Guarde uma cópia e reveja no leitor PDF."]);
        // Two N0 placeholders for byte counts. The index order is the same in every language, so
        // {0} is always the source size and {1} the planning estimate, as the English text labels
        // them.
        Values.Add("Source {0:N0} bytes; planning estimate {1:N0} bytes.", ["Source {0:N0} bytes; planning estimate {1:N0} bytes.", "Quelle {0:N0} Bytes; Planungsschätzung {1:N0} Bytes.", "Source {0:N0} octets ; estimation indicative {1:N0} octets.", "Origen {0:N0} bytes; estimación orientativa {1:N0} bytes.", "Sorgente {0:N0} byte; stima indicativa {1:N0} byte.", "Origem {0:N0} bytes; estimativa indicativa {1:N0} bytes."]);
        // Here {0} is the measured candidate and {1} the retained result; every translation keeps
        // that index order.
        Values.Add("Measured candidate {0:N0} bytes; retained result {1:N0} bytes.", ["Measured candidate {0:N0} bytes; retained result {1:N0} bytes.", "Gemessene Kandidatengröße {0:N0} Bytes; erhaltenes Ergebnis {1:N0} Bytes.", "Copie mesurée {0:N0} octets ; résultat conservé {1:N0} octets.", "Copia medida {0:N0} bytes; resultado conservado {1:N0} bytes.", "Copia misurata {0:N0} byte; risultato conservato {1:N0} byte.", "Cópia medida {0:N0} bytes; resultado conservado {1:N0} bytes."]);
        // Three plain placeholders without a format, so the counts print in the culture's default
        // integer form with no grouping: 1500 shows as "1500", not "1,500". Example: the arguments
        // 2, 5 and 0 give "2 errors; 5 warnings; 0 not checked." followed by the rest of the
        // sentence. The wording stays plural for a count of 1.
        Values.Add("{0} errors; {1} warnings; {2} not checked. This is a bounded structural inspection, not PDF certification or an antivirus scan.", ["{0} errors; {1} warnings; {2} not checked. This is a bounded structural inspection, not PDF certification or an antivirus scan.", "{0} Fehler; {1} Warnungen; {2} nicht geprüft. Begrenzte Strukturprüfung, keine PDF-Zertifizierung oder Virenprüfung.", "{0} erreurs ; {1} avertissements ; {2} non vérifiés. Contrôle structurel limité, sans certification PDF ni analyse antivirus.", "{0} errores; {1} advertencias; {2} sin comprobar. Inspección estructural limitada, no certificación PDF ni antivirus.", "{0} errori; {1} avvisi; {2} non verificati. Verifica strutturale limitata, non certificazione PDF né scansione antivirus.", "{0} erros; {1} avisos; {2} não verificados. Inspeção estrutural limitada, não certificação PDF nem análise antivírus."]);
    }
}
