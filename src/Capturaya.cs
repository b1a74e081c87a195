/*
 * Translates the app's Spanish interface text into the user's language and runs one screen-capture
 * session across every monitor. The language is chosen once, when L10n is first used. Each lookup
 * then passes through a chain of fallbacks, so every call returns some text, even when no
 * translation exists. A capture session first takes a still image of every screen, then opens one
 * overlay per screen on top of that image. It keeps a selection on only one screen at a time, and
 * when it finishes it closes all overlays and raises an event. BarButton is a plain record of the
 * state and layout of one toolbar entry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;

namespace Capturaya
{
    /// <summary>
    /// Static and stateless apart from Lang, which is fixed for the whole process, so a language
    /// change only takes effect after a restart.
    /// </summary>
    internal static class L10n
    {
        /// <summary>
        /// Detect runs once, during type initialisation, so every T call and every URL below uses
        /// the same language code. The code is always one of the six supported codes.
        /// </summary>
        public static readonly string Lang = Detect();
        /// <summary>
        /// Unlike Web, this address has no language folder, so it stays the same whatever Lang is.
        /// </summary>
        public const string Cafe = "https://screenshots.example/cafe";

        /// <summary>
        /// The environment variable is checked first and takes priority over the Windows UI
        /// culture. If neither gives a supported code, the result is "en", not "es". For example, a
        /// Catalan UI gives "ca", which is not in the list, so Lang becomes "en".
        /// </summary>
        private static string Detect()
        {
            // "es" is the source language of every key below, so it needs no table. It is listed
            // only so that it can be selected.
            string[] soportados = { "es", "en", "it", "fr", "de", "pt" };
            string env = Environment.GetEnvironmentVariable("CAPTURAYA_IDIOMA");
            // The variable must match a code exactly, because Array.IndexOf on strings compares
            // them case-sensitively. "EN" or "en-GB" are ignored, and detection falls through to
            // the culture. An unset variable (null) falls through in the same way.
            if (env != null && Array.IndexOf(soportados, env) >= 0) return env;
            // Only the two-letter language is used, so regional variants collapse. For example,
            // pt-BR and pt-PT both give "pt", and de-AT gives "de". The value is lowercased before
            // the lookup, unlike the environment value.
            string iso = System.Globalization.CultureInfo.CurrentUICulture
                              .TwoLetterISOLanguageName.ToLowerInvariant();
            return Array.IndexOf(soportados, iso) >= 0 ? iso : "en";
        }

        // La web mete cada idioma en su carpeta; el español se queda en la raíz.
        public static string Web
        {
            // Spanish maps to the site root and every other language to a subfolder with a
            // trailing slash. For example, with Lang "fr" the result is the base address plus
            // "fr/".
            get { return "https://screenshots.example/" + (Lang == "es" ? "" : Lang + "/"); }
        }
        /// <summary>
        /// Built on Web, so the legal page follows the same language folder. For example, with Lang
        /// "it" it is the base address plus "it/aviso-legal".
        /// </summary>
        public static string Legal { get { return Web + "aviso-legal"; } }
        /// <summary>
        /// A fragment on the localised home page rather than a separate page. For Spanish it is the
        /// root plus "#opinion".
        /// </summary>
        public static string Opinion { get { return Web + "#opinion"; } }

        // Lo que falta en un idioma cae a inglés y, aún así, a la cadena original.
        private static readonly Dictionary<string, Dictionary<string, string>> Table =
            new Dictionary<string, Dictionary<string, string>>
        {
            ["en"] = new Dictionary<string, string>
            {
                ["Lápiz"] = "Pencil", ["Línea"] = "Line", ["Flecha"] = "Arrow",
                ["Rectángulo"] = "Rectangle", ["Elipse"] = "Ellipse",
                ["Marcador"] = "Highlighter", ["Texto"] = "Text", ["Pixelar"] = "Pixelate",
                ["Capturar"] = "Capture",
                ["Ajustes…"] = "Settings…", ["Acerca de Capturaya…"] = "About Capturaya…",
                ["Web de Capturaya"] = "Capturaya website",
                ["Buscar actualizaciones…"] = "Check for updates…",
                ["Salir de Capturaya"] = "Quit Capturaya",
                ["Capturaya está lista"] = "Capturaya is ready",
                ["Pulsa {0} para capturar. Está aquí, en la bandeja."]
                    = "Press {0} to capture. It lives here, in the system tray.",
                ["El atajo {0} lo usa otra app: cámbialo en Ajustes."]
                    = "Another app uses {0}: change it in Settings.",
                ["Ajustes de Capturaya"] = "Capturaya Settings",
                ["Atajo para capturar"] = "Capture shortcut", ["Pulsa el atajo…"] = "Press the shortcut…",
                ["Haz clic y pulsa la combinación. Por defecto {0}."]
                    = "Click and press the keys. Default is {0}.",
                ["Abrir Capturaya al iniciar Windows"] = "Open Capturaya when Windows starts",
                ["Cerrar"] = "Close",
                ["Guardado: {0}"] = "Saved: {0}",
                ["Ese atajo lo usa otra app. Prueba otro."] = "Another app uses that shortcut. Try another one.",
                ["Acerca de Capturaya"] = "About Capturaya",
                ["versión {0}"] = "version {0}",
                ["Capturas de pantalla rápidas.\nTus capturas no salen de tu ordenador."]
                    = "Quick screenshots.\nYour captures never leave your computer.",
                ["Aviso legal"] = "Legal notice",
                ["Color · I: cuentagotas · rueda: grosor"] = "Colour · I: eyedropper · wheel: thickness",
                ["Deshacer"] = "Undo", ["Guardar"] = "Save", ["Imprimir"] = "Print", ["Copiar"] = "Copy",
                ["Intro"] = "Enter",
                ["Copiado ✓"] = "Copied ✓",
                ["Cuentagotas"] = "Eyedropper",
                ["Arrastra para seleccionar · Intro copia · Esc sale"]
                    = "Drag to select · Enter copies · Esc exits",
                ["No se ha podido guardar"] = "Couldn't save",
                ["Imagen PNG"] = "PNG image",
                ["Captura"] = "Screenshot",
                ["Mayús"] = "Shift", ["Impr Pant"] = "PrtSc",
                ["Hay una versión nueva de Capturaya ({0})"] = "A new version of Capturaya is available ({0})",
                ["Tienes la {0}. Se instala sola en unos segundos y se vuelve a abrir.\n\n¿Actualizar ahora?"]
                    = "You have {0}. It installs itself in a few seconds and opens again.\n\nUpdate now?",
                ["Tienes la última versión"] = "You're up to date",
                ["Capturaya {0} es la más reciente."] = "Capturaya {0} is the latest version.",
                ["No se pudo comprobar"] = "Couldn't check",
                ["No hay conexión con la web de Capturaya. Prueba más tarde."]
                    = "Can't reach the Capturaya website. Try again later.",
                ["La respuesta de la web no venía firmada por GARDADEX, así que no se ha instalado nada."]
                    = "The website's answer wasn't signed by GARDADEX, so nothing was installed.",
                ["No se pudo actualizar"] = "Couldn't update",
                ["{0}\n\nPuedes descargarla a mano desde la web."]
                    = "{0}\n\nYou can download it yourself from the website.",
                ["La descarga no coincide con la versión firmada."]
                    = "The download doesn't match the signed version.",
                ["Descargando Capturaya {0}…"] = "Downloading Capturaya {0}…",
            },
            ["it"] = new Dictionary<string, string>
            {
                ["Lápiz"] = "Matita", ["Línea"] = "Linea", ["Flecha"] = "Freccia",
                ["Rectángulo"] = "Rettangolo", ["Elipse"] = "Ellisse",
                ["Marcador"] = "Evidenziatore", ["Texto"] = "Testo", ["Pixelar"] = "Pixel",
                ["Capturar"] = "Cattura",
                ["Ajustes…"] = "Impostazioni…", ["Acerca de Capturaya…"] = "Informazioni su Capturaya…",
                ["Web de Capturaya"] = "Sito di Capturaya",
                ["Buscar actualizaciones…"] = "Cerca aggiornamenti…",
                ["Salir de Capturaya"] = "Esci da Capturaya",
                ["Capturaya está lista"] = "Capturaya è pronta",
                ["Pulsa {0} para capturar. Está aquí, en la bandeja."]
                    = "Premi {0} per catturare. È qui, nell'area di notifica.",
                ["El atajo {0} lo usa otra app: cámbialo en Ajustes."]
                    = "{0} è già usata da un'altra app: cambiala nelle Impostazioni.",
                ["Ajustes de Capturaya"] = "Impostazioni di Capturaya",
                ["Atajo para capturar"] = "Scorciatoia per catturare",
                ["Pulsa el atajo…"] = "Premi la scorciatoia…",
                ["Haz clic y pulsa la combinación. Por defecto {0}."]
                    = "Clicca e premi la combinazione. Predefinita: {0}.",
                ["Abrir Capturaya al iniciar Windows"] = "Apri Capturaya all'avvio di Windows",
                ["Cerrar"] = "Chiudi",
                ["Guardado: {0}"] = "Salvata: {0}",
                ["Ese atajo lo usa otra app. Prueba otro."]
                    = "Quella scorciatoia è già usata da un'altra app. Provane un'altra.",
                ["Acerca de Capturaya"] = "Informazioni su Capturaya",
                ["versión {0}"] = "versione {0}",
                ["Capturas de pantalla rápidas.\nTus capturas no salen de tu ordenador."]
                    = "Screenshot veloci.\nLe tue catture non escono dal tuo computer.",
                ["Aviso legal"] = "Note legali",
                ["Color · I: cuentagotas · rueda: grosor"] = "Colore · I: contagocce · rotellina: spessore",
                ["Deshacer"] = "Annulla", ["Guardar"] = "Salva", ["Imprimir"] = "Stampa", ["Copiar"] = "Copia",
                ["Intro"] = "Invio",
                ["Copiado ✓"] = "Copiato ✓",
                ["Cuentagotas"] = "Contagocce",
                ["Arrastra para seleccionar · Intro copia · Esc sale"]
                    = "Trascina per selezionare · Invio copia · Esc esce",
                ["No se ha podido guardar"] = "Impossibile salvare",
                ["Imagen PNG"] = "Immagine PNG",
                ["Captura"] = "Cattura",
                ["Mayús"] = "Maiusc", ["Impr Pant"] = "Stamp",
                ["Hay una versión nueva de Capturaya ({0})"] = "È disponibile una nuova versione di Capturaya ({0})",
                ["Tienes la {0}. Se instala sola en unos segundos y se vuelve a abrir.\n\n¿Actualizar ahora?"]
                    = "Hai la {0}. Si installa da sola in pochi secondi e si riapre.\n\nAggiornare adesso?",
                ["Tienes la última versión"] = "Hai l'ultima versione",
                ["Capturaya {0} es la más reciente."] = "Capturaya {0} è la più recente.",
                ["No se pudo comprobar"] = "Impossibile verificare",
                ["No hay conexión con la web de Capturaya. Prueba más tarde."]
                    = "Non riesco a raggiungere il sito di Capturaya. Riprova più tardi.",
                ["La respuesta de la web no venía firmada por GARDADEX, así que no se ha instalado nada."]
                    = "La risposta del sito non era firmata da GARDADEX, quindi non è stato installato nulla.",
                ["No se pudo actualizar"] = "Impossibile aggiornare",
                ["{0}\n\nPuedes descargarla a mano desde la web."]
                    = "{0}\n\nPuoi scaricarla a mano dal sito.",
                ["La descarga no coincide con la versión firmada."]
                    = "Il download non corrisponde alla versione firmata.",
                ["Descargando Capturaya {0}…"] = "Download di Capturaya {0}…",
            },
            ["fr"] = new Dictionary<string, string>
            {
                ["Lápiz"] = "Crayon", ["Línea"] = "Ligne", ["Flecha"] = "Flèche",
                ["Rectángulo"] = "Rectangle", ["Elipse"] = "Ellipse",
                ["Marcador"] = "Surligneur", ["Texto"] = "Texte", ["Pixelar"] = "Pixelliser",
                ["Capturar"] = "Capturer",
                ["Ajustes…"] = "Paramètres…", ["Acerca de Capturaya…"] = "À propos de Capturaya…",
                ["Web de Capturaya"] = "Site de Capturaya",
                ["Buscar actualizaciones…"] = "Rechercher des mises à jour…",
                ["Salir de Capturaya"] = "Quitter Capturaya",
                ["Capturaya está lista"] = "Capturaya est prête",
                ["Pulsa {0} para capturar. Está aquí, en la bandeja."]
                    = "Appuie sur {0} pour capturer. Elle est ici, dans la zone de notification.",
                ["El atajo {0} lo usa otra app: cámbialo en Ajustes."]
                    = "Une autre app utilise {0} : change-le dans les paramètres.",
                ["Ajustes de Capturaya"] = "Paramètres de Capturaya",
                ["Atajo para capturar"] = "Raccourci de capture",
                ["Pulsa el atajo…"] = "Appuie sur le raccourci…",
                ["Haz clic y pulsa la combinación. Por defecto {0}."]
                    = "Clique puis appuie sur la combinaison. Par défaut : {0}.",
                ["Abrir Capturaya al iniciar Windows"] = "Ouvrir Capturaya au démarrage de Windows",
                ["Cerrar"] = "Fermer",
                ["Guardado: {0}"] = "Enregistré : {0}",
                ["Ese atajo lo usa otra app. Prueba otro."]
                    = "Une autre app utilise déjà ce raccourci. Essaie-en un autre.",
                ["Acerca de Capturaya"] = "À propos de Capturaya",
                ["versión {0}"] = "version {0}",
                ["Capturas de pantalla rápidas.\nTus capturas no salen de tu ordenador."]
                    = "Des captures d'écran rapides.\nTes captures ne quittent jamais ton ordinateur.",
                ["Aviso legal"] = "Mentions légales",
                ["Color · I: cuentagotas · rueda: grosor"] = "Couleur · I : pipette · molette : épaisseur",
                ["Deshacer"] = "Annuler", ["Guardar"] = "Enregistrer", ["Imprimir"] = "Imprimer",
                ["Copiar"] = "Copier",
                ["Intro"] = "Entrée",
                ["Copiado ✓"] = "Copié ✓",
                ["Cuentagotas"] = "Pipette",
                ["Arrastra para seleccionar · Intro copia · Esc sale"]
                    = "Fais glisser pour sélectionner · Entrée copie · Échap quitte",
                ["No se ha podido guardar"] = "Impossible d'enregistrer",
                ["Imagen PNG"] = "Image PNG",
                ["Captura"] = "Capture",
                ["Mayús"] = "Maj", ["Impr Pant"] = "Impr écran",
                ["Hay una versión nueva de Capturaya ({0})"] = "Une nouvelle version de Capturaya est disponible ({0})",
                ["Tienes la {0}. Se instala sola en unos segundos y se vuelve a abrir.\n\n¿Actualizar ahora?"]
                    = "Tu as la {0}. Elle s'installe toute seule en quelques secondes et se rouvre.\n\nMettre à jour maintenant ?",
                ["Tienes la última versión"] = "Tu as la dernière version",
                ["Capturaya {0} es la más reciente."] = "Capturaya {0} est la plus récente.",
                ["No se pudo comprobar"] = "Impossible de vérifier",
                ["No hay conexión con la web de Capturaya. Prueba más tarde."]
                    = "Impossible de joindre le site de Capturaya. Réessaie plus tard.",
                ["La respuesta de la web no venía firmada por GARDADEX, así que no se ha instalado nada."]
                    = "La réponse du site n'était pas signée par GARDADEX : rien n'a été installé.",
                ["No se pudo actualizar"] = "Impossible de mettre à jour",
                ["{0}\n\nPuedes descargarla a mano desde la web."]
                    = "{0}\n\nTu peux la télécharger toi-même depuis le site.",
                ["La descarga no coincide con la versión firmada."]
                    = "Le téléchargement ne correspond pas à la version signée.",
                ["Descargando Capturaya {0}…"] = "Téléchargement de Capturaya {0}…",
            },
            ["de"] = new Dictionary<string, string>
            {
                ["Lápiz"] = "Stift", ["Línea"] = "Linie", ["Flecha"] = "Pfeil",
                ["Rectángulo"] = "Rechteck", ["Elipse"] = "Ellipse", ["Marcador"] = "Textmarker",
                ["Texto"] = "Text", ["Pixelar"] = "Verpixeln",
                ["Capturar"] = "Aufnehmen",
                ["Ajustes…"] = "Einstellungen…", ["Acerca de Capturaya…"] = "Über Capturaya…",
                ["Web de Capturaya"] = "Capturaya-Website",
                ["Buscar actualizaciones…"] = "Nach Updates suchen…",
                ["Salir de Capturaya"] = "Capturaya beenden",
                ["Capturaya está lista"] = "Capturaya ist bereit",
                ["Pulsa {0} para capturar. Está aquí, en la bandeja."]
                    = "Drück {0} zum Aufnehmen. Capturaya wartet hier im Infobereich.",
                ["El atajo {0} lo usa otra app: cámbialo en Ajustes."]
                    = "{0} nutzt schon eine andere App: Ändere es in den Einstellungen.",
                ["Ajustes de Capturaya"] = "Capturaya-Einstellungen",
                ["Atajo para capturar"] = "Kürzel zum Aufnehmen",
                ["Pulsa el atajo…"] = "Tastenkürzel drücken…",
                ["Haz clic y pulsa la combinación. Por defecto {0}."]
                    = "Klicken und Tasten drücken. Standard: {0}.",
                ["Abrir Capturaya al iniciar Windows"] = "Capturaya mit Windows starten",
                ["Cerrar"] = "Schließen",
                ["Guardado: {0}"] = "Gespeichert: {0}",
                ["Ese atajo lo usa otra app. Prueba otro."]
                    = "Dieses Kürzel nutzt schon eine andere App. Probier ein anderes.",
                ["Acerca de Capturaya"] = "Über Capturaya",
                ["versión {0}"] = "Version {0}",
                ["Capturas de pantalla rápidas.\nTus capturas no salen de tu ordenador."]
                    = "Schnelle Screenshots.\nDeine Aufnahmen verlassen nie deinen Computer.",
                ["Aviso legal"] = "Rechtliches",
                ["Color · I: cuentagotas · rueda: grosor"] = "Farbe · I: Pipette · Mausrad: Stärke",
                ["Deshacer"] = "Rückgängig", ["Guardar"] = "Speichern", ["Imprimir"] = "Drucken",
                ["Copiar"] = "Kopieren",
                ["Intro"] = "Eingabe",
                ["Copiado ✓"] = "Kopiert ✓",
                ["Cuentagotas"] = "Pipette",
                ["Arrastra para seleccionar · Intro copia · Esc sale"]
                    = "Ziehen zum Auswählen · Eingabe kopiert · Esc beendet",
                ["No se ha podido guardar"] = "Sichern nicht möglich",
                ["Imagen PNG"] = "PNG-Bild",
                ["Captura"] = "Screenshot",
                ["Mayús"] = "Umschalt", ["Impr Pant"] = "Druck",
                ["Hay una versión nueva de Capturaya ({0})"] = "Eine neue Version von Capturaya ist da ({0})",
                ["Tienes la {0}. Se instala sola en unos segundos y se vuelve a abrir.\n\n¿Actualizar ahora?"]
                    = "Du hast {0}. Sie installiert sich in wenigen Sekunden selbst und öffnet sich wieder.\n\nJetzt aktualisieren?",
                ["Tienes la última versión"] = "Du hast die neueste Version",
                ["Capturaya {0} es la más reciente."] = "Capturaya {0} ist die neueste Version.",
                ["No se pudo comprobar"] = "Prüfung nicht möglich",
                ["No hay conexión con la web de Capturaya. Prueba más tarde."]
                    = "Die Capturaya-Website ist nicht erreichbar. Versuch es später noch einmal.",
                ["La respuesta de la web no venía firmada por GARDADEX, así que no se ha instalado nada."]
                    = "Die Antwort der Website war nicht von GARDADEX signiert, daher wurde nichts installiert.",
                ["No se pudo actualizar"] = "Aktualisierung fehlgeschlagen",
                ["{0}\n\nPuedes descargarla a mano desde la web."]
                    = "{0}\n\nDu kannst sie selbst von der Website laden.",
                ["La descarga no coincide con la versión firmada."]
                    = "Der Download passt nicht zur signierten Version.",
                ["Descargando Capturaya {0}…"] = "Capturaya {0} wird geladen…",
            },
            ["pt"] = new Dictionary<string, string>
            {
                ["Lápiz"] = "Lápis", ["Línea"] = "Linha", ["Flecha"] = "Seta",
                ["Rectángulo"] = "Retângulo", ["Elipse"] = "Elipse", ["Marcador"] = "Marca-texto",
                ["Texto"] = "Texto", ["Pixelar"] = "Pixelizar",
                ["Capturar"] = "Capturar",
                ["Ajustes…"] = "Configurações…", ["Acerca de Capturaya…"] = "Sobre o Capturaya…",
                ["Web de Capturaya"] = "Site do Capturaya",
                ["Buscar actualizaciones…"] = "Procurar atualizações…",
                ["Salir de Capturaya"] = "Sair do Capturaya",
                ["Capturaya está lista"] = "O Capturaya está pronto",
                ["Pulsa {0} para capturar. Está aquí, en la bandeja."]
                    = "Pressione {0} para capturar. Ele fica aqui, na bandeja do sistema.",
                ["El atajo {0} lo usa otra app: cámbialo en Ajustes."]
                    = "Outro app já usa {0}: troque nas Configurações.",
                ["Ajustes de Capturaya"] = "Configurações do Capturaya",
                ["Atajo para capturar"] = "Atalho para capturar",
                ["Pulsa el atajo…"] = "Pressione o atalho…",
                ["Haz clic y pulsa la combinación. Por defecto {0}."]
                    = "Clique e pressione a combinação. Padrão: {0}.",
                ["Abrir Capturaya al iniciar Windows"] = "Abrir o Capturaya ao iniciar o Windows",
                ["Cerrar"] = "Fechar",
                ["Guardado: {0}"] = "Salvo: {0}",
                ["Ese atajo lo usa otra app. Prueba otro."]
                    = "Outro app já usa esse atalho. Tente outro.",
                ["Acerca de Capturaya"] = "Sobre o Capturaya",
                ["versión {0}"] = "versão {0}",
                ["Capturas de pantalla rápidas.\nTus capturas no salen de tu ordenador."]
                    = "Capturas de tela rápidas.\nSuas capturas não saem do seu computador.",
                ["Aviso legal"] = "Aviso legal",
                ["Color · I: cuentagotas · rueda: grosor"] = "Cor · I: conta-gotas · rodinha: espessura",
                ["Deshacer"] = "Desfazer", ["Guardar"] = "Salvar", ["Imprimir"] = "Imprimir",
                ["Copiar"] = "Copiar",
                ["Intro"] = "Enter",
                ["Copiado ✓"] = "Copiado ✓",
                ["Cuentagotas"] = "Conta-gotas",
                ["Arrastra para seleccionar · Intro copia · Esc sale"]
                    = "Arraste para selecionar · Enter copia · Esc sai",
                ["No se ha podido guardar"] = "Não foi possível salvar",
                ["Imagen PNG"] = "Imagem PNG",
                ["Captura"] = "Captura",
                ["Mayús"] = "Shift", ["Impr Pant"] = "PrtSc",
                ["Hay una versión nueva de Capturaya ({0})"] = "Há uma nova versão do Capturaya ({0})",
                ["Tienes la {0}. Se instala sola en unos segundos y se vuelve a abrir.\n\n¿Actualizar ahora?"]
                    = "Você tem a {0}. Ela se instala sozinha em alguns segundos e abre de novo.\n\nAtualizar agora?",
                ["Tienes la última versión"] = "Você tem a versão mais recente",
                ["Capturaya {0} es la más reciente."] = "O Capturaya {0} é o mais recente.",
                ["No se pudo comprobar"] = "Não foi possível verificar",
                ["No hay conexión con la web de Capturaya. Prueba más tarde."]
                    = "Sem conexão com o site do Capturaya. Tente mais tarde.",
                ["La respuesta de la web no venía firmada por GARDADEX, así que no se ha instalado nada."]
                    = "A resposta do site não veio assinada pela GARDADEX, então nada foi instalado.",
                ["No se pudo actualizar"] = "Não foi possível atualizar",
                ["{0}\n\nPuedes descargarla a mano desde la web."]
                    = "{0}\n\nVocê pode baixar manualmente pelo site.",
                ["La descarga no coincide con la versión firmada."]
                    = "O download não corresponde à versão assinada.",
                ["Descargando Capturaya {0}…"] = "Baixando o Capturaya {0}…",
            },
        };

        // Lo que es de Capturaya y no de la web, en cualquier idioma.
        private static readonly Dictionary<string, Dictionary<string, string>> Extra =
            new Dictionary<string, Dictionary<string, string>>
        {
            ["en"] = new Dictionary<string, string>
            {
                ["Truco: deja el ratón quieto medio segundo y se hace figura perfecta"]
                    = "Tip: keep the mouse still for half a second for a perfect shape",
                ["¿Te gusta Capturaya? Danos tu opinión…"] = "Like Capturaya? Tell us what you think…",
                ["☕ Invítame a un café"] = "☕ Buy me a coffee",
            },
            ["it"] = new Dictionary<string, string>
            {
                ["Truco: deja el ratón quieto medio segundo y se hace figura perfecta"]
                    = "Trucco: tieni fermo il mouse mezzo secondo e diventa una forma perfetta",
                ["¿Te gusta Capturaya? Danos tu opinión…"] = "Ti piace Capturaya? Dicci cosa ne pensi…",
                ["☕ Invítame a un café"] = "☕ Offrimi un caffè",
            },
            ["fr"] = new Dictionary<string, string>
            {
                ["Truco: deja el ratón quieto medio segundo y se hace figura perfecta"]
                    = "Astuce : garde la souris immobile une demi-seconde pour une forme parfaite",
                ["¿Te gusta Capturaya? Danos tu opinión…"] = "Tu aimes Capturaya ? Donne-nous ton avis…",
                ["☕ Invítame a un café"] = "☕ Offre-moi un café",
            },
            ["de"] = new Dictionary<string, string>
            {
                ["Truco: deja el ratón quieto medio segundo y se hace figura perfecta"]
                    = "Tipp: Halte die Maus eine halbe Sekunde still – für eine perfekte Form",
                ["¿Te gusta Capturaya? Danos tu opinión…"] = "Gefällt dir Capturaya? Sag uns deine Meinung …",
                ["☕ Invítame a un café"] = "☕ Spendier mir einen Kaffee",
            },
            ["pt"] = new Dictionary<string, string>
            {
                ["Truco: deja el ratón quieto medio segundo y se hace figura perfecta"]
                    = "Dica: deixe o mouse parado meio segundo e vira uma forma perfeita",
                ["¿Te gusta Capturaya? Danos tu opinión…"] = "Gosta do Capturaya? Dê sua opinião…",
                ["☕ Invítame a un café"] = "☕ Me pague um café",
            },
        };

        /// <summary>
        /// Keys are the exact Spanish source strings, compared ordinally. A key that differs by one
        /// accent, the "…" character or a "\n" finds no match and falls back. The lookup order is:
        /// Extra for Lang, Table for Lang, Extra in English, Table in English, and finally the
        /// Spanish input itself. For example, with Lang "de", "Capturar" gives "Aufnehmen". A
        /// string that is in no table comes back unchanged, in Spanish.
        /// </summary>
        public static string T(string es)
        {
            // Spanish returns the input at once, so Extra and Table need no "es" entry.
            if (Lang == "es") return es;
            // Both out variables are declared here, so each TryGetValue below can reuse them.
            Dictionary<string, string> extra, tabla;
            // Extra is checked before Table, so if the same key ever appears in both, the Extra
            // wording wins for that language.
            if (Extra.TryGetValue(Lang, out extra) && extra.TryGetValue(es, out string hecho)) return hecho;
            // The outer TryGetValue guards against a language with no inner dictionary. That case
            // goes on to the English fallback instead of throwing.
            if (Table.TryGetValue(Lang, out tabla) && tabla.TryGetValue(es, out string t)) return t;
            // This uses the indexer, not TryGetValue, so it relies on "en" being present in Extra.
            // Removing the English entry would make every untranslated non-Spanish lookup throw
            // KeyNotFoundException.
            if (Extra["en"].TryGetValue(es, out string i)) return i;
            // Reached when the current language lacks the key. The English text is then shown
            // rather than Spanish, matching the English default in Detect.
            if (Table["en"].TryGetValue(es, out string en)) return en;
            // Last resort: the Spanish source text is returned unchanged, so a caller never
            // receives null from a missing translation.
            return es;
        }

        // Las que llevan hueco ({0}) las rellena cada idioma a su manera.
        public static string T(string es, params object[] args)
        {
            // The string is translated first and formatted afterwards, so each language can place
            // {0} wherever its grammar needs. For example, T("Guardado: {0}", "a.png") with Lang
            // "fr" gives "Enregistré : a.png". A call with a single string argument and no args
            // binds to the non-params overload above, so braces in such a string are never treated
            // as format items.
            return string.Format(T(es), args);
        }
    }
    /// <summary>
    /// Owns the overlay windows of one capture. Start builds them and Finish tears them down.
    /// SelectionStarted is how one overlay tells the others to drop their selection.
    /// </summary>
    internal sealed class CaptureSession
    {
        /// <summary>
        /// Filled by Start and emptied by Finish. Calling Start again without Finish would add a
        /// second set of overlays to the same list.
        /// </summary>
        private readonly List<OverlayForm> forms = new List<OverlayForm>();

        /// <summary>
        /// Raised by Finish only after every overlay has been closed and disposed, so handlers see
        /// a session with no open windows.
        /// </summary>
        public event Action Finished;

        /// <summary>Captura todas las pantallas y crea una ventana transparente sobre cada una.</summary>
        public void Start()
        {
            // Every screen is captured in this loop before any overlay is shown in the next one.
            // Merging the loops would let the overlays already shown appear in the captures of
            // later screens.
            foreach (var screen in Screen.AllScreens)
            {
                var bounds = screen.Bounds;
                // The bitmap matches the screen's pixel size and uses premultiplied ARGB. The
                // session keeps no reference to it after passing it to the overlay.
                var image = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppPArgb);
                using (var graphics = Graphics.FromImage(image))
                {
                    // Bounds are in virtual-desktop coordinates, which can be negative. For
                    // example, a 1920×1080 screen to the left of the primary has its location at
                    // (-1920, 0). That region is copied to the bitmap's (0, 0), so each image
                    // starts at its own origin.
                    graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size, CopyPixelOperation.SourceCopy);
                }

                forms.Add(new OverlayForm(this, screen, image));
            }

            // The overlays are shown only once every image is ready, so all screens switch to
            // capture mode together.
            foreach (var form in forms)
            {
                form.Show();
            }

            // The cursor position is read after the overlays are shown, in the same
            // virtual-desktop coordinates as the form bounds.
            var mouse = Cursor.Position;
            // The overlay whose bounds contain the cursor is chosen, so keyboard input goes to the
            // screen the user is looking at. If no bounds contain the cursor, the first overlay
            // created is used.
            var activeForm = forms.FirstOrDefault(f => f.Bounds.Contains(mouse)) ?? forms[0];
            // Only one overlay is activated. The others stay visible but unfocused until the user
            // clicks on them.
            activeForm.Activate();
        }

        /// <summary>Limpia el resto de pantallas cuando una selección empieza a crearse.</summary>
        public void SelectionStarted(OverlayForm owner)
        {
            foreach (var form in forms)
            {
                if (form != owner)
                {
                    form.ClearSelection();
                }
            }
        }

        /// <summary>Cierra el overlay y libera recursos.</summary>
        public void Finish()
        {
            // The loop runs over a copy of the list, so the iteration is not disturbed if the list
            // changes while the windows are closing.
            foreach (var form in forms.ToArray())
            {
                form.Close();
                // Close is followed by Dispose so each form's window resources are released now,
                // not left to the garbage collector.
                form.Dispose();
            }

            // Leaves the session empty, so a later Start builds fresh overlays instead of touching
            // disposed ones.
            forms.Clear();
            // The null-conditional call makes Finish work even when nothing has subscribed to
            // Finished.
            Finished?.Invoke();
        }
    }
    /// <summary>
    /// A plain mutable record for one toolbar entry. It has no behaviour of its own, and whatever
    /// draws and hit-tests the bar reads and sets its fields.
    /// </summary>
    internal sealed class BarButton
    {
        /// <summary>
        /// Kept separate from Label, so an entry can show an icon alone or an icon with visible
        /// text.
        /// </summary>
        public string Icon;
        /// <summary>
        /// Holds tooltip text. Callers would typically pass it through L10n.T first.
        /// </summary>
        public string Tip;
        /// <summary>
        /// The action to run when the entry is clicked. A separator entry has no use for it.
        /// </summary>
        public Action Click;
        /// <summary>
        /// Uses float coordinates, so layout can place entries at fractional positions and
        /// hit-tests must use the same units.
        /// </summary>
        public RectangleF Rect;
        /// <summary>
        /// Marks the entry as selected, for example the current drawing tool, independently of
        /// Primary.
        /// </summary>
        public bool Active;
        public bool Primary;       // Guardar/Copiar pintados como CTA
        public bool Separator;     // no es un botón, es solo un hueco
        public Color? Swatch;      // muestra de color (el botón de color)
        public string Label;       // etiqueta visible al lado del icono
        public string KeyHint;     // tecla rápida (I, T…)
    }

}
