/*
 * Supplies the user-facing text for the OCR search feature. T hands a string to the desktop
 * language translator, and Guide returns the complete help text for the current interface
 * language. Both are static and read the language at call time, so no state is kept between calls.
 * Windows that import OcrSearchText statically, such as OcrWordsWindow, wrap their labels in T.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Pdf;
using RenraVik.WorkspaceClient;
using SharedDesktop;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using DataGrid = System.Windows.Controls.DataGrid;
using DataGridCell = System.Windows.Controls.DataGridCell;
using DataGridColumn = System.Windows.Controls.DataGridColumn;
using DataGridTextColumn = System.Windows.Controls.DataGridTextColumn;
using DataObject = System.Windows.DataObject;
using Orientation = System.Windows.Controls.Orientation;
using RadioButton = System.Windows.Controls.RadioButton;
using ScrollViewer = System.Windows.Controls.ScrollViewer;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;
using Window = System.Windows.Window;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace RenraVik.App;

/// <summary>
/// Stateless holder. Guide is an expression-bodied property, so every read runs the switch again,
/// and a change of interface language shows up on the next access without any refresh step.
/// </summary>
internal static class OcrSearchText
{
    /// <summary>
    /// All the work is done by DesktopLanguage.Translate; this wrapper adds no caching and no
    /// fallback of its own.
    /// </summary>
    public static string T(string text) => SharedDesktop.DesktopLanguage.Translate(text);

    /// <summary>
    /// The switch matches only the exact codes "de", "fr", "es", "it" and "pt". Any other value
    /// falls through to the English text, including null, an empty string or a regional form such
    /// as "de-DE". Each branch is a raw string literal whose closing quotes sit at column zero, so
    /// no indentation is stripped and the text has no trailing newline. The six texts are parallel
    /// translations, so a change to one needs the same change in the others. The exchange field
    /// names Transcript and Reviewed stay in English in every version. The limits quoted in the
    /// text, such as 16 MiB and 1,000 hits, are only stated here and are not enforced by this code.
    /// </summary>
    public static string Guide => SharedDesktop.DesktopLanguage.Language switch
    {
        "de" => """
OCR-Dokumentsuche

Zielgruppe: Archivmitarbeiter und Personen, die ihre eigenen gescannten Dokumente durchsuchen.

Szenario 1 — Einen Archivbegriff finden: Wählen Sie das sechsseitige Archivbeispiel, erkennen Sie es mit einer installierten OCR-Sprache, suchen Sie nach silver lantern und wählen Sie einen Treffer. Prüfen Sie das Seitenbild und die ursprünglichen Wortrahmen. Das Beispiel ersetzt die PDF im Haupteditor nicht.

Szenario 2 — Eine Rechnung korrigieren: Öffnen Sie eine gescannte Rechnungs-PDF, prüfen Sie unklare Namen und Beträge, korrigieren Sie den Text, markieren Sie ihn als geprüft und übernehmen Sie ihn. Speichern und öffnen Sie das OCR-Projekt erneut; exportieren Sie danach die Prüftabelle oder das hervorgehobene HTML.

Alle Seiten beginnen ungeprüft: Windows OCR liefert keinen numerischen Konfidenzwert. Korrekturen bewahren Rohtext und Seitenbilder. Bei abweichendem Text sind Treffer nur im Text verfügbar; ursprüngliche Bildkoordinaten fehlen. Die Suche ignoriert Groß-/Kleinschreibung und vereinheitlicht Leerraum. Keine Wortstammsuche, Bedeutungsanalyse oder seitenübergreifenden Phrasen. Höchstens 1.000 Treffer werden angezeigt. Prüfen Sie wichtige Ergebnisse am Bild.

Wählen Sie die installierte Windows-OCR-Sprache unabhängig von der Oberflächensprache. Die Erkennung erfolgt lokal ohne Cloud-Upload. Grenzen: 16 MiB Quelldatei, 40 PDF-Seiten, 40 MiB eingebettete Bilder, 64 MiB Projekt und 20.000 Textzeichen je Seite. Nur Einzelbilder. Handschrift, Lesereihenfolge und komplexe Layouts sind nicht garantiert.

Speichern Sie .ocrsearch für Bilder, Roh-OCR, Korrekturen, Prüfstatus und Verlauf. CSV/XLSX enthält alle Seiten und acht Spalten. Beim Import dürfen nur Transcript und Reviewed geändert werden; Kennungen, Quellmetadaten und Rohtext müssen unverändert bleiben. Excel ist nicht erforderlich. HTML bettet passende Bilder und ursprüngliche Wortrahmen ein. Es erzeugt weder eine durchsuchbare PDF noch eine sichere Schwärzung. Austausch-Feldnamen bleiben stabil auf Englisch.

Übernehmen ist rückgängig zu machen. Die Hintergrundwiederherstellung bewahrt nicht übernommene Textentwürfe. Speichern/Verwerfen/Abbrechen schützt ungespeicherte Arbeit. Desktop-Einstellungen bieten automatisches Speichern ein/aus, benannte Arbeitsbereiche, Bereichsgrößen, Sprache und Zurücksetzen. Das Sprachmenü übersetzt keine eigenen Dokumente. Spracheingabe öffnet einen prüfbaren Entwurf. Die Hilfe ist durchsuchbar, größenveränderbar und nicht modal; größere Schrift ist wählbar. Funktionswünsche werden lokal geprüft gespeichert; eine ausdrücklich gewählte Übergabe an das E-Mail-Programm sendet nicht automatisch.

Produktionsexporte erfordern die vorhandene signierte Berechtigung: ausdrücklich gestartete 7 Tage, anschließend neue 30 Tage nach vollständiger Registrierung. Das Öffnen startet keinen Test. Bearbeiten und Projektspeichern bleiben lokal. MCP nutzt einen getrennten RenraVik-Steuerungsarbeitsbereich und gespeicherte Artefakte, niemals dieses ungespeicherte Fenster. Maschinengestützte Übersetzungen warten auf muttersprachliche Prüfung.
""",
        "fr" => """
Recherche de documents par OCR

Public : personnel des archives et personnes recherchant leurs propres documents numérisés.

Scénario 1 — Retrouver une expression : choisissez l’exemple d’archives de six pages, lancez la reconnaissance avec une langue OCR installée, recherchez silver lantern et sélectionnez un résultat pour contrôler l’image et les cadres des mots d’origine. L’exemple ne remplace pas le PDF dans l’éditeur principal.

Scénario 2 — Corriger une facture : ouvrez un PDF de facture numérisée, vérifiez les noms et montants incertains, corrigez la transcription, marquez-la vérifiée et appliquez. Enregistrez puis rouvrez le projet OCR ; exportez ensuite le tableau de contrôle ou le HTML surligné.

Toutes les pages commencent non vérifiées : Windows OCR ne fournit aucun indice numérique de confiance. Les corrections conservent le texte brut et les images. Si le texte corrigé diffère, les résultats concernent uniquement le texte ; les coordonnées d’origine ne sont plus disponibles. La recherche ignore la casse et normalise les espaces. Pas de recherche par racine, de sens déduit ni d’expression entre plusieurs pages. Les 1 000 premiers résultats sont affichés. Vérifiez les résultats importants sur l’image.

Choisissez la langue OCR Windows installée indépendamment de la langue d’interface. La reconnaissance est locale, sans transfert vers le cloud. Limites : source de 16 Mio, 40 pages PDF, images intégrées de 40 Mio, projet de 64 Mio et 20 000 caractères par page. Images à une seule trame. L’écriture manuscrite, l’ordre de lecture et les mises en page complexes ne sont pas garantis.

Enregistrez .ocrsearch pour conserver images, OCR brut, corrections, état de vérification et historique. CSV/XLSX contient toutes les pages et huit colonnes. L’import peut modifier uniquement Transcript et Reviewed ; identifiants, métadonnées source et texte brut doivent rester inchangés. Excel n’est pas nécessaire. Le HTML intègre les images correspondantes et les cadres des mots d’origine. Ce n’est ni un PDF interrogeable ni un masquage sécurisé. Les identifiants de champs d’échange restent en anglais.

Appliquer peut être annulé. La récupération en arrière-plan conserve les brouillons non appliqués. Enregistrer/Abandonner/Annuler protège le travail non enregistré. Les réglages comprennent enregistrement automatique activé/désactivé, espaces nommés, dimensions des panneaux, langue et réinitialisation. Le menu Langue ne traduit pas vos documents. La dictée ouvre un brouillon à vérifier. L’aide est recherchable, redimensionnable et non modale ; la taille du texte est réglable. Les suggestions sont vérifiées et conservées localement ; le transfert explicite au logiciel de messagerie n’envoie rien automatiquement.

Les exports de production exigent le droit signé existant : essai de 7 jours lancé explicitement, puis 30 nouveaux jours après inscription complète. Ouvrir la fenêtre ne lance aucun essai. La modification et l’enregistrement du projet restent locaux. MCP utilise un espace de contrôle RenraVik distinct et des artefacts conservés, jamais cette fenêtre non enregistrée. Traductions assistées par machine en attente de révision native.
""",
        "es" => """
Búsqueda de documentos mediante OCR

Público: personal de archivo y personas que buscan en sus propios documentos escaneados.

Escenario 1 — Encontrar una frase: elija el ejemplo de archivo de seis páginas, reconózcalo con un idioma OCR instalado, busque silver lantern y seleccione un resultado para comprobar la imagen y los recuadros de las palabras originales. El ejemplo no sustituye el PDF del editor principal.

Escenario 2 — Corregir una factura: abra un PDF de factura escaneada, revise nombres e importes dudosos, corrija la transcripción, márquela como revisada y aplique. Guarde y vuelva a abrir el proyecto OCR; después exporte la tabla de revisión o el HTML resaltado.

Todas las páginas empiezan sin revisar: Windows OCR no proporciona confianza numérica. Las correcciones conservan el texto bruto y las imágenes. Si el texto corregido difiere, los resultados son solo de texto; no hay coordenadas originales disponibles. La búsqueda ignora mayúsculas y normaliza espacios. No busca raíces, interpreta significados ni une frases entre páginas. Se muestran los primeros 1.000 resultados. Compruebe los importantes con la imagen.

Elija el idioma OCR instalado de Windows por separado del idioma de interfaz. El reconocimiento es local, sin subir nada a la nube. Límites: fuente de 16 MiB, 40 páginas PDF, imágenes integradas de 40 MiB, proyecto de 64 MiB y 20.000 caracteres por página. Solo imágenes de un fotograma. No se garantizan manuscritos, orden de lectura ni diseños complejos.

Guarde .ocrsearch para conservar imágenes, OCR bruto, correcciones, revisión e historial. CSV/XLSX incluye todas las páginas y ocho columnas. La importación solo puede cambiar Transcript y Reviewed; los identificadores, metadatos de origen y texto bruto deben permanecer intactos. No requiere Excel. El HTML integra imágenes coincidentes y recuadros originales. No es un PDF buscable ni una ocultación segura. Los nombres de campos de intercambio permanecen en inglés.

Aplicar se puede deshacer. La recuperación en segundo plano conserva borradores sin aplicar. Guardar/Descartar/Cancelar protege el trabajo pendiente. Los ajustes incluyen guardado automático activado/desactivado, espacios con nombre, tamaños de panel, idioma y restablecimiento. El menú Idioma no traduce sus documentos. La voz abre un borrador para revisar. La ayuda permite buscar, cambiar tamaño de ventana y texto, y no bloquea el editor. Las sugerencias revisadas se guardan localmente; la entrega explícita al cliente de correo no envía automáticamente.

Las exportaciones de producción requieren el derecho firmado existente: 7 días iniciados explícitamente y otros 30 días completos tras el registro completo. Abrir la ventana no inicia la prueba. Editar y guardar el proyecto siguen siendo locales. MCP usa un espacio de control RenraVik separado y artefactos conservados, nunca esta ventana sin guardar. Traducciones asistidas por máquina pendientes de revisión nativa.
""",
        "it" => """
Ricerca documenti OCR

Destinatari: addetti agli archivi e persone che cercano nei propri documenti acquisiti.

Scenario 1 — Trovare una frase: scegli l’esempio di archivio di sei pagine, riconoscilo con una lingua OCR installata, cerca silver lantern e seleziona un risultato per controllare l’immagine e i riquadri delle parole originali. L’esempio non sostituisce il PDF nell’editor principale.

Scenario 2 — Correggere una fattura: apri un PDF di fattura acquisita, verifica nomi e importi incerti, correggi la trascrizione, contrassegnala come verificata e applica. Salva e riapri il progetto OCR, quindi esporta la tabella di revisione o l’HTML evidenziato.

Tutte le pagine iniziano non verificate: Windows OCR non fornisce un valore numerico di affidabilità. Le correzioni mantengono testo grezzo e immagini. Se il testo corretto cambia, i risultati riguardano solo il testo; le coordinate originali non sono disponibili. La ricerca ignora maiuscole e normalizza gli spazi. Non cerca radici, interpreta significati o unisce frasi tra pagine. Mostra i primi 1.000 risultati. Controlla quelli importanti sull’immagine.

Scegli la lingua OCR Windows installata separatamente dalla lingua dell’interfaccia. Il riconoscimento avviene localmente, senza caricamenti nel cloud. Limiti: sorgente di 16 MiB, 40 pagine PDF, immagini incorporate di 40 MiB, progetto di 64 MiB e 20.000 caratteri per pagina. Solo immagini a fotogramma singolo. Grafia, ordine di lettura e impaginazioni complesse non sono garantiti.

Salva .ocrsearch per immagini, OCR grezzo, correzioni, stato di revisione e cronologia. CSV/XLSX include tutte le pagine e otto colonne. L’importazione può cambiare solo Transcript e Reviewed; identificativi, metadati sorgente e testo grezzo devono rimanere invariati. Excel non è necessario. L’HTML incorpora immagini corrispondenti e riquadri originali. Non è un PDF ricercabile né un oscuramento sicuro. I nomi dei campi di scambio restano in inglese.

Applica è annullabile. Il recupero in background conserva bozze non applicate. Salva/Scarta/Annulla protegge il lavoro non salvato. Le impostazioni comprendono salvataggio automatico attivo/disattivo, spazi con nome, dimensioni dei pannelli, lingua e ripristino. Il menu Lingua non traduce i tuoi documenti. La voce apre una bozza da controllare. L’aiuto è ricercabile, ridimensionabile e non modale; si può ingrandire il testo. Le proposte verificate sono salvate localmente; il passaggio esplicito al programma di posta non invia nulla automaticamente.

Le esportazioni di produzione richiedono il diritto firmato esistente: prova di 7 giorni avviata esplicitamente, poi 30 nuovi giorni dopo la registrazione completa. Aprire la finestra non avvia una prova. Modifica e salvataggio restano locali. MCP usa uno spazio di controllo RenraVik separato e artefatti conservati, mai questa finestra non salvata. Traduzioni assistite da macchina in attesa di revisione madrelingua.
""",
        "pt" => """
Pesquisa de documentos por OCR

Público: profissionais de arquivo e pessoas que pesquisam os seus próprios documentos digitalizados.

Cenário 1 — Encontrar uma expressão: escolha o exemplo de arquivo de seis páginas, reconheça-o com um idioma OCR instalado, pesquise silver lantern e selecione um resultado para verificar a imagem e as caixas das palavras originais. O exemplo não substitui o PDF no editor principal.

Cenário 2 — Corrigir uma fatura: abra um PDF de fatura digitalizada, reveja nomes e valores duvidosos, corrija a transcrição, marque-a como revista e aplique. Guarde e reabra o projeto OCR; depois exporte a tabela de revisão ou o HTML realçado.

Todas as páginas começam por rever: o Windows OCR não fornece confiança numérica. As correções preservam texto bruto e imagens. Se o texto corrigido for diferente, os resultados são apenas textuais; as coordenadas originais deixam de estar disponíveis. A pesquisa ignora maiúsculas e normaliza espaços. Não procura raízes, interpreta significados ou junta expressões entre páginas. Mostra os primeiros 1.000 resultados. Confirme os importantes na imagem.

Escolha o idioma OCR instalado do Windows separadamente do idioma da interface. O reconhecimento é local, sem envio para a nuvem. Limites: origem de 16 MiB, 40 páginas PDF, imagens incorporadas de 40 MiB, projeto de 64 MiB e 20.000 caracteres por página. Apenas imagens com um fotograma. Manuscritos, ordem de leitura e paginações complexas não são garantidos.

Guarde .ocrsearch para imagens, OCR bruto, correções, estado de revisão e histórico. CSV/XLSX inclui todas as páginas e oito colunas. A importação só pode alterar Transcript e Reviewed; identificadores, metadados de origem e texto bruto devem ficar intactos. O Excel não é necessário. O HTML incorpora imagens correspondentes e caixas originais. Não é um PDF pesquisável nem uma ocultação segura. Os nomes dos campos de intercâmbio mantêm-se em inglês.

Aplicar pode ser anulado. A recuperação em segundo plano conserva rascunhos não aplicados. Guardar/Descartar/Cancelar protege trabalho não guardado. As definições incluem gravação automática ligada/desligada, espaços com nome, tamanhos dos painéis, idioma e reposição. O menu Idioma não traduz os seus documentos. A voz abre um rascunho para revisão. A ajuda permite pesquisa, redimensionamento e tamanho de texto ajustável, sem bloquear o editor. As sugestões revistas são guardadas localmente; a passagem explícita ao programa de correio não envia automaticamente.

As exportações de produção exigem o direito assinado existente: 7 dias iniciados explicitamente e depois 30 dias novos após registo completo. Abrir a janela não inicia uma avaliação. Editar e guardar projetos continua a ser local. O MCP usa um espaço de controlo RenraVik separado e artefactos retidos, nunca esta janela não guardada. Traduções assistidas por máquina aguardam revisão nativa.
""",
        _ => """
OCR document search

Audience: archive staff and people searching their own scanned documents.

Scenario 1 — Find an archive phrase: choose the six-page archive example, recognize it with an installed OCR language, search silver lantern and select a hit to inspect the page image and original word boxes. The example does not replace the PDF in the main editor.

Scenario 2 — Correct an invoice: open a scanned invoice PDF, review uncertain names and amounts, correct the transcript, mark it reviewed and Apply. Save and reopen the OCR project, then export its review table or highlighted HTML.

Every page begins unreviewed: Windows OCR supplies no numerical confidence. Corrections retain raw text and page images. If corrected text differs, search hits are text-only; original image coordinates are unavailable. Search ignores case and normalizes whitespace. It does not stem words, infer meaning or join phrases across pages. Only the first 1,000 hits are shown. Check important results against the image.

Choose an installed Windows OCR language separately from the interface language. Recognition is local, with no cloud upload. Limits: 16 MiB source; 40 PDF pages; 40 MiB embedded images; 64 MiB project; 20,000 transcript characters per page. Images must have one frame. Handwriting, reading order and complex layouts are not guaranteed.

Save .ocrsearch for retained images, raw OCR, corrections, review status and history. CSV/XLSX includes all pages and eight columns. Import may change only Transcript and Reviewed; IDs, source metadata and raw text must remain unchanged. Excel is not required. Highlighted HTML embeds matching images and original word boxes. It is neither a searchable PDF nor secure redaction. Report field identifiers remain stable English for interchange.

Apply is undoable. Background recovery retains unapplied transcript drafts. Save/Discard/Cancel protects unsaved work. Desktop settings support automatic saving on/off, named workspaces, pane sizes, language and reset. The Language menu changes the interface; it does not translate your documents. Speech opens a draft for review before insertion. Help is searchable, resizable and modeless; choose a larger text size if needed. If it only did… saves reviewed local feedback and offers an explicit mail-client handoff; nothing is sent automatically.

Production exports require the existing signed entitlement: an explicitly started 7-day trial, then a fresh 30 days after full registration. Opening the window starts no trial. Editing and project saving remain local. MCP uses a separate RenraVik control workspace and retained artifacts, never this unsaved window. Machine-assisted translations await native linguistic review.
""",
    };
}
