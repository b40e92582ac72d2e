/*
 * Looks up display text for the page-reordering dialog by an English key and returns the entry for
 * the currently selected desktop language. Each key maps to an array whose slots follow the fixed
 * language-code order, so Get turns the language code into a slot number and reads that slot. The
 * language is read again on every call and nothing is cached, so text fetched after a language
 * change comes out in the new language, while text already shown stays as it was. An unknown key
 * and an unrecognized language both end in English. The key itself is English text, and slot 0
 * holds the English column.
 */
using System;
using System.Collections.Generic;

namespace RenraVik.App;

/// <summary>
/// The class has no instance state. Its two static readonly fields are initialized in textual order
/// by the type initializer before Get first reads them, so Get never sees a null table even though
/// Text is declared below it.
/// </summary>
internal static class AssemblyReorderText
{
    /// <summary>
    /// Sets the column order for every translation array: slot n of each array must hold the
    /// language at slot n here. To add a language, append its code here and put a string at the
    /// same slot in every entry. An entry shorter than this list throws IndexOutOfRangeException
    /// once a later language is selected. English sits at slot 0, which Get relies on as its
    /// fallback.
    /// </summary>
    private static readonly string[] Languages = ["en", "de", "fr", "es", "it", "pt"];

    /// <summary>
    /// Returns the translation for key in the current language, or key unchanged when the table has
    /// no such entry. Matching is exact because the dictionary uses the default ordinal string
    /// comparer. A caller key that differs in case, in punctuation or by a typographic versus
    /// straight apostrophe misses and is returned as-is. A null key makes the dictionary lookup
    /// throw ArgumentNullException.
    /// </summary>
    internal static string Get(string key)
    {
        // The miss path returns before the language is read, so an unknown key is never translated
        // and no slot is computed. Because keys are the English wording, a missing entry still
        // shows readable English rather than an empty string or a placeholder.
        if (!Text.TryGetValue(key, out string[]? translations)) return key;
        // Array.IndexOf compares the current language value with each code by equality and returns
        // -1 when none matches. This includes a null language or any code outside the six, and
        // Math.Max clamps that -1 to 0. Example: "fr" gives 2, which reads the French column. "nl"
        // gives -1, clamped to 0, which reads English. "FR" also gives -1, because string equality
        // here is case-sensitive.
        int index = Math.Max(0, Array.IndexOf(Languages, SharedDesktop.DesktopLanguage.Language));
        // The slot is always in the range 0 to 5 at this point. The read is only in range because
        // every array in Text has exactly six entries in Languages order. Strings are immutable,
        // so handing every caller the same stored instance needs no copy.
        return translations[index];
    }

    /// <summary>
    /// Keys are the exact English strings the dialog passes to Get, and each array's first entry
    /// repeats its key. That way the English path and the missing-key path show the same text. An
    /// exception is "Drag instructions", whose key is a short label and whose entries are long
    /// texts with \n\n paragraph breaks embedded in the strings. The indexer-style initializer
    /// assigns through the dictionary setter, so a repeated key silently replaces the earlier entry
    /// instead of throwing. Two languages may share an identical string, as Spanish and Portuguese
    /// do for "Subir página"; that is still a filled slot, not a missing one.
    /// </summary>
    private static readonly Dictionary<string, string[]> Text = new()
    {
        ["Search these instructions"] = ["Search these instructions", "Anleitung durchsuchen", "Rechercher dans ces instructions", "Buscar en estas instrucciones", "Cerca nelle istruzioni", "Pesquisar nestas instruções"],
        ["Help text size"] = ["Help text size", "Hilfetextgröße", "Taille du texte d’aide", "Tamaño del texto de ayuda", "Dimensione testo guida", "Tamanho do texto da ajuda"],
        ["Undo page order"] = ["Undo page order", "Seitenreihenfolge rückgängig", "Annuler l’ordre des pages", "Deshacer orden de páginas", "Annulla ordine pagine", "Anular ordem das páginas"],
        ["Redo page order"] = ["Redo page order", "Seitenreihenfolge wiederholen", "Rétablir l’ordre des pages", "Rehacer orden de páginas", "Ripristina ordine pagine", "Refazer ordem das páginas"],
        ["Drag help"] = ["Drag help", "Hilfe zum Ziehen", "Aide au déplacement", "Ayuda para arrastrar", "Guida al trascinamento", "Ajuda para arrastar"],
        ["Move page up"] = ["Move page up", "Seite nach oben", "Monter la page", "Subir página", "Sposta pagina su", "Subir página"],
        ["Move page down"] = ["Move page down", "Seite nach unten", "Descendre la page", "Bajar página", "Sposta pagina giù", "Descer página"],
        ["Drag a numbered row handle above or below another row. Preview again before Assemble. Alt+Up/Down provides the same move."] = ["Drag a numbered row handle above or below another row. Preview again before Assemble. Alt+Up/Down provides the same move.", "Ziehen Sie den nummerierten Zeilengriff über oder unter eine andere Zeile. Vor Zusammenstellen erneut prüfen. Alt+Auf/Ab verschiebt ebenso.", "Glissez la poignée numérotée au-dessus ou au-dessous d’une ligne. Prévisualisez avant l’assemblage. Alt+Haut/Bas effectue le même déplacement.", "Arrastre el asa numerada encima o debajo de otra fila. Revise antes de ensamblar. Alt+Arriba/Abajo realiza el mismo movimiento.", "Trascina la maniglia numerata sopra o sotto un’altra riga. Verifica prima di assemblare. Alt+Su/Giù esegue lo stesso spostamento.", "Arraste a pega numerada acima ou abaixo de outra linha. Reveja antes de montar. Alt+Cima/Baixo faz o mesmo movimento."],
        ["Restore the previous page order in this dialog. The open documents are unchanged."] = ["Restore the previous page order in this dialog. The open documents are unchanged.", "Vorherige Seitenreihenfolge in diesem Dialog wiederherstellen. Offene Dokumente bleiben unverändert.", "Rétablissez l’ordre précédent dans ce dialogue. Les documents ouverts restent inchangés.", "Restaure el orden anterior en este diálogo. Los documentos abiertos no cambian.", "Ripristina l’ordine precedente nella finestra. I documenti aperti restano invariati.", "Restaure a ordem anterior neste diálogo. Os documentos abertos ficam inalterados."],
        ["Restore the undone page order. Preview and review are required again."] = ["Restore the undone page order. Preview and review are required again.", "Rückgängig gemachte Reihenfolge wiederherstellen. Erneute Vorschau und Prüfung erforderlich.", "Rétablissez l’ordre annulé. Une nouvelle prévisualisation et vérification sont nécessaires.", "Restaure el orden deshecho. Debe previsualizar y revisar de nuevo.", "Ripristina l’ordine annullato. Sono necessarie nuova anteprima e verifica.", "Restaure a ordem anulada. É necessário pré-visualizar e rever novamente."],
        ["Open instructions for page dragging, keyboard moves and Undo."] = ["Open instructions for page dragging, keyboard moves and Undo.", "Anleitung zum Seitenziehen, Tastaturverschieben und Rückgängigmachen öffnen.", "Ouvrez les instructions de déplacement à la souris, au clavier et d’annulation.", "Abra instrucciones de arrastre, movimiento por teclado y deshacer.", "Apri le istruzioni per trascinamento, tastiera e annullamento.", "Abra instruções de arrasto, movimento pelo teclado e anulação."],
        ["Correct invalid source pages before reordering."] = ["Correct invalid source pages before reordering.", "Ungültige Quellseiten vor dem Umordnen korrigieren.", "Corrigez les pages sources invalides avant de réordonner.", "Corrija las páginas de origen inválidas antes de reordenar.", "Correggi le pagine di origine non valide prima di riordinare.", "Corrija as páginas de origem inválidas antes de reordenar."],
        ["Page moved. Preview and review the new order before Assemble. Undo page order restores this dialog only."] = ["Page moved. Preview and review the new order before Assemble. Undo page order restores this dialog only.", "Seite verschoben. Neue Reihenfolge vor Zusammenstellen prüfen. Reihenfolge rückgängig betrifft nur diesen Dialog.", "Page déplacée. Prévisualisez et vérifiez avant l’assemblage. Annuler l’ordre ne concerne que ce dialogue.", "Página movida. Previsualice y revise antes de ensamblar. Deshacer orden solo afecta a este diálogo.", "Pagina spostata. Previsualizza e verifica prima di assemblare. Annulla ordine riguarda solo questa finestra.", "Página movida. Pré-visualize e reveja antes de montar. Anular ordem afeta apenas este diálogo."],
        ["The map changed. Build and review it again before reordering."] = ["The map changed. Build and review it again before reordering.", "Zuordnung geändert. Vor Umordnen neu erstellen und prüfen.", "La correspondance a changé. Reconstruisez et vérifiez avant de réordonner.", "El mapa cambió. Genérelo y revíselo antes de reordenar.", "La mappa è cambiata. Ricreala e verificala prima di riordinare.", "O mapa mudou. Gere e reveja novamente antes de reordenar."],
        ["Page order restored. Preview and review again before Assemble."] = ["Page order restored. Preview and review again before Assemble.", "Seitenreihenfolge wiederhergestellt. Vor Zusammenstellen erneut prüfen.", "Ordre rétabli. Prévisualisez et vérifiez avant l’assemblage.", "Orden restaurado. Previsualice y revise antes de ensamblar.", "Ordine ripristinato. Previsualizza e verifica prima di assemblare.", "Ordem restaurada. Pré-visualize e reveja antes de montar."],
        ["Drag instructions"] =
        [
            "For assembling pages from open PDFs. Build the page map, then drag a numbered row handle. A blue line shows whether the page will move before or after the target. Dropping on itself, outside the map or into another assembly window does nothing. Source pages and duplicate references are retained. Alt+Up/Down and the context menu offer keyboard alternatives.\n\nExample: move the last appendix page before the first main page; the moved page stays selected. Undo page order restores the prior arrangement. Example: move a cover below the next page, preview, then undo if the reading order is wrong.\n\nEvery change clears the old preview and review checkbox. Preview the new order and review the destination before Assemble. Dialog Undo changes only this map; after Assemble, the host's document Undo restores the previous destination. Editing source/page fields or rebuilding the map clears local order history. Original files remain unchanged. These translations await native review.",
            "Zum Zusammenstellen geöffneter PDFs. Seitenzuordnung erstellen und nummerierten Zeilengriff ziehen. Eine blaue Linie zeigt die Position vor oder nach dem Ziel. Auf sich selbst, außerhalb oder in einem anderen Dialog ablegen ändert nichts. Quellseiten und doppelte Verweise bleiben erhalten. Alt+Auf/Ab und Kontextmenü bieten Tastaturwege.\n\nBeispiel: letzte Anhangseite vor die erste Hauptseite ziehen; die Seite bleibt ausgewählt. Reihenfolge rückgängig stellt den vorherigen Stand her. Zweites Beispiel: Titelseite unter die nächste Seite ziehen, prüfen und bei falscher Lesefolge rückgängig machen.\n\nJede Änderung löscht alte Vorschau und Prüfhäkchen. Neue Reihenfolge und Ziel vor Zusammenstellen prüfen. Dialog-Rückgängig betrifft nur die Zuordnung; nach Zusammenstellen stellt Dokument-Rückgängig das vorige Ziel wieder her. Änderungen an Quellfeldern oder Neuaufbau löschen die lokale Reihenfolgehistorie. Originaldateien bleiben unverändert. Muttersprachliche Prüfung ausstehend.",
            "Pour assembler des pages de PDF ouverts. Construisez la correspondance, puis glissez une poignée numérotée. Une ligne bleue indique avant ou après la cible. Déposer sur soi-même, hors du tableau ou dans une autre fenêtre ne change rien. Pages sources et références répétées sont conservées. Alt+Haut/Bas et le menu contextuel permettent le clavier.\n\nExemple : placez la dernière annexe avant la première page principale ; la page reste sélectionnée. Annuler l’ordre rétablit la disposition précédente. Autre exemple : placez une couverture après la page suivante, prévisualisez et annulez si l’ordre est incorrect.\n\nToute modification efface aperçu et validation. Prévisualisez et vérifiez la destination avant l’assemblage. L’annulation du dialogue ne touche que ce tableau ; après assemblage, Annuler du document restaure la destination précédente. Modifier les champs sources ou reconstruire efface cet historique local. Originaux inchangés. Révision native en attente.",
            "Para ensamblar páginas de PDF abiertos. Genere el mapa y arrastre un asa numerada. Una línea azul indica antes o después del destino. Soltar sobre sí misma, fuera del mapa o en otra ventana no cambia nada. Se conservan páginas y referencias duplicadas. Alt+Arriba/Abajo y el menú contextual permiten usar teclado.\n\nEjemplo: mueva la última página del anexo antes de la primera principal; sigue seleccionada. Deshacer orden restaura la disposición anterior. Otro ejemplo: mueva una portada debajo de la siguiente página, previsualice y deshaga si el orden es incorrecto.\n\nCada cambio borra vista y confirmación anteriores. Revise orden y destino antes de ensamblar. Deshacer del diálogo solo cambia el mapa; tras ensamblar, Deshacer del documento restaura el destino anterior. Editar campos de origen o regenerar borra el historial local. Originales sin cambios. Revisión nativa pendiente.",
            "Per assemblare pagine di PDF aperti. Crea la mappa e trascina una maniglia numerata. Una linea blu indica prima o dopo la destinazione. Rilasciare su sé stessa, fuori dalla mappa o in un’altra finestra non cambia nulla. Pagine e riferimenti duplicati sono conservati. Alt+Su/Giù e menu contestuale offrono alternative da tastiera.\n\nEsempio: sposta l’ultima appendice prima della prima pagina principale; resta selezionata. Annulla ordine ripristina la disposizione precedente. Altro esempio: sposta una copertina sotto la pagina successiva, verifica e annulla se l’ordine è errato.\n\nOgni modifica cancella anteprima e conferma. Verifica ordine e destinazione prima di assemblare. Annulla nella finestra cambia solo la mappa; dopo l’assemblaggio, Annulla documento ripristina la destinazione precedente. Modificare i campi origine o ricreare cancella la cronologia locale. Originali invariati. Revisione madrelingua in attesa.",
            "Para montar páginas de PDF abertos. Gere o mapa e arraste uma pega numerada. Uma linha azul indica antes ou depois do destino. Largar sobre si própria, fora do mapa ou noutra janela não altera nada. Páginas e referências duplicadas são preservadas. Alt+Cima/Baixo e menu contextual permitem usar teclado.\n\nExemplo: mova a última página do anexo antes da primeira principal; fica selecionada. Anular ordem restaura a disposição anterior. Outro exemplo: mova uma capa abaixo da página seguinte, pré-visualize e anule se a ordem estiver errada.\n\nCada alteração limpa a pré-visualização e confirmação. Reveja ordem e destino antes de montar. Anular no diálogo só muda o mapa; após montar, Anular documento restaura o destino anterior. Editar campos de origem ou gerar novamente limpa o histórico local. Originais inalterados. Revisão nativa pendente."
        ]
    };
}
