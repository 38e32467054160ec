/*
 * Supplies the user-visible strings of the setup and tray program in one of four languages, picked
 * once from the Windows UI culture when the class is first used. Each property passes French,
 * English, Spanish and Portuguese variants to Of, which returns the one matching Lang, so the
 * language stays fixed for the life of the process. Some strings are filled in here with Suite.
 * Others are returned with {0}-style placeholders that callers fill with string.Format. Two
 * helpers turn a file name into one usable on disk and a byte count into a megabyte label, and
 * AppState names the three states an app can be in.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Linq;

namespace CalteVan.WebSetup
{
    /// <summary>Les textes visibles, dans la langue d'interface de Windows (fr, en, es, pt).</summary>
    internal static class Texts
    {
        /// <summary>
        /// Any UI language other than French, Spanish or Portuguese falls back to English, so a
        /// German UI ("de") gives "en". Only the two-letter code is compared, so fr-CA and fr-FR
        /// both give "fr". Being static readonly, it is read once; a later culture change is not
        /// seen. The value also forms part of SitePage's path and decides the unit in Size.
        /// </summary>
        private static readonly string Lang =
            CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "fr" ? "fr"
            : CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "es" ? "es"
            : CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "pt" ? "pt" : "en";

        // Nom de la suite et de son fichier, lus dans les métadonnées de l'assembly.
        public static readonly string Suite =
            typeof(Texts).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "SuiteName")?.Value ?? "CalteVan";

        /// <summary>
        /// Read the same way as Suite, from the AssemblyMetadata entry keyed "SuiteFile". When that
        /// entry is absent it gets the same fallback as Suite, so the two names can only differ
        /// through metadata. SelfId lowercases it with the invariant culture, so the id does not
        /// change with the user's culture.
        /// </summary>
        public static readonly string SuiteFile =
            typeof(Texts).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "SuiteFile")?.Value ?? "CalteVan";

        /// <summary>
        /// The argument order is fixed as French, English, Spanish, Portuguese. Swapping two
        /// arguments at a call site would show the wrong language with no error. English is the
        /// final else branch, which by Lang's construction only "en" reaches.
        /// </summary>
        private static string Of(string fr, string en, string es, string pt) =>
            Lang == "fr" ? fr : Lang == "es" ? es : Lang == "pt" ? pt : en;

        /// <summary>Nom de fichier de la suite, en minuscules.</summary>
        public static string SelfId => SuiteFile.ToLowerInvariant();

        /// <summary>La page d'installation du site, dans la langue de l'interface.</summary>
        public static string SitePage =>
            "https://caltevan.app/" + Lang + "/install-windows.html";

        /// <summary>
        /// The window title is just the suite name, so it follows the assembly metadata and is the
        /// same in every language.
        /// </summary>
        public static string Title => Suite;

        /// <summary>
        /// Formatted here with Suite, unlike strings such as Downloading that keep their
        /// placeholders for the caller. As an expression-bodied property, it runs the Of choice and
        /// string.Format again on each read.
        /// </summary>
        public static string Intro => string.Format(Of(
            "Les applis CalteVan de ce PC : installez celles qui vous manquent, {0} garde les autres à jour. Il reste dans la zone de notification, près de l'horloge.",
            "The CalteVan apps of this PC: install the ones you are missing, {0} keeps the others up to date. It stays in the notification area, near the clock.",
            "Las aplicaciones CalteVan de este PC: instala las que te faltan, {0} mantiene las demás al día. Se queda en el área de notificación, junto al reloj.",
            "As aplicações CalteVan deste PC: instale as que lhe faltam, o {0} mantém as outras atualizadas. Fica na área de notificação, junto ao relógio."), Suite);
        public static string Looking =>
            Of("Recherche des applis…", "Looking for the apps…", "Buscando las aplicaciones…", "A procurar as aplicações…");

        /// <summary>
        /// Only the two lowercase product keys shown get a description. Any other key, including
        /// the same key in different casing, yields an empty string rather than null, so the result
        /// can be shown without a null check.
        /// </summary>
        public static string About(string product) => product switch
        {
            "caltevan" => Of("Vos proches, vos groupes et votre famille, réunis dans une appli.",
                "Your loved ones, your groups and your family, together in one app.",
                "Tus allegados, tus grupos y tu familia, juntos en una aplicación.",
                "Os seus próximos, os seus grupos e a sua família, juntos numa aplicação."),
            "heydevice" => Of("Vos propres appareils : retrouver, faire sonner, piloter votre PC et votre téléphone.",
                "Your own devices: find, ring and control your PC and your phone.",
                "Tus propios dispositivos: encontrar, hacer sonar y controlar tu PC y tu teléfono.",
                "Os seus próprios dispositivos: encontrar, fazer tocar e controlar o seu PC e o seu telemóvel."),
            _ => "",
        };

        public static string NotInstalled =>
            Of("Pas encore installée sur ce PC", "Not installed on this PC yet", "Aún no instalada en este PC", "Ainda não instalada neste PC");
        /// <summary>
        /// The version part is dropped for null or empty input. In English, Installed("2.1") gives
        /// "Installed · version 2.1, up to date", and Installed("") gives "Installed · up to date".
        /// </summary>
        public static string Installed(string version) => !string.IsNullOrEmpty(version)
            ? string.Format(Of("Installée · version {0}, à jour", "Installed · version {0}, up to date", "Instalada · versión {0}, al día", "Instalada · versão {0}, atualizada"), version)
            : Of("Installée · à jour", "Installed · up to date", "Instalada · al día", "Instalada · atualizada");
        /// <summary>
        /// Uses the shorter wording when the installed version is unknown. In English, ("1.0",
        /// "1.2") gives "Version 1.0 · update 1.2 available", and ("", "1.2") gives "Update 1.2
        /// available". A null offered value shows as an empty slot, since string.Format prints null
        /// arguments as empty.
        /// </summary>
        public static string UpdateAvailable(string installed, string offered) => !string.IsNullOrEmpty(installed)
            ? string.Format(Of("Version {0} · mise à jour {1} disponible", "Version {0} · update {1} available", "Versión {0} · actualización {1} disponible", "Versão {0} · atualização {1} disponível"), installed, offered)
            : string.Format(Of("Mise à jour {0} disponible", "Update {0} available", "Actualización {0} disponible", "Atualização {0} disponível"), offered);
        /// <summary>
        /// Begins with a space and is wrapped in parentheses, so it is meant to be appended to
        /// another label, not shown alone.
        /// </summary>
        public static string UpdatesItself =>
            Of(" (ouverte : elle se met à jour toute seule)", " (open: it updates itself)", " (abierta: se actualiza sola)", " (aberta: atualiza-se sozinha)");

        public static string Install => Of("Installer", "Install", "Instalar", "Instalar");
        public static string Update => Of("Mettre à jour", "Update", "Actualizar", "Atualizar");
        public static string Open => Of("Ouvrir", "Open", "Abrir", "Abrir");
        public static string Waiting => Of("En attente…", "Waiting…", "En espera…", "Em espera…");
        public static string UpdateAll => Of("Tout mettre à jour", "Update all", "Actualizar todo", "Atualizar tudo");
        public static string CheckNow => Of("Rechercher les mises à jour", "Check for updates", "Buscar actualizaciones", "Procurar atualizações");
        public static string Close => Of("Fermer", "Close", "Cerrar", "Fechar");

        /// <summary>
        /// Only the "parental" option has a label. Any other value returns null, unlike About,
        /// which returns an empty string, so callers must handle null here.
        /// </summary>
        public static string Option(string option) => option == "parental"
            ? Of("Avec le contrôle parental (PC d'un enfant, droits administrateur)",
                "With parental control (a child's PC, administrator rights)",
                "Con control parental (PC de un niño, derechos de administrador)",
                "Com controlo parental (PC de uma criança, direitos de administrador)")
            : null;

        public static string Desktop =>
            Of("Raccourcis sur le bureau pour les applis installées", "Desktop shortcuts for the apps installed", "Accesos directos en el escritorio para las aplicaciones instaladas", "Atalhos no ambiente de trabalho para as aplicações instaladas");
        public static string AutoUpdate =>
            Of("Mettre à jour les applis automatiquement", "Update the apps automatically", "Actualizar las aplicaciones automáticamente", "Atualizar as aplicações automaticamente");
        /// <summary>
        /// Filled in with Suite here, like Intro and the tray strings, so no caller formatting is
        /// needed.
        /// </summary>
        public static string StartWithWindows => string.Format(Of(
            "Lancer {0} avec Windows (dans la zone de notification)",
            "Start {0} with Windows (in the notification area)",
            "Iniciar {0} con Windows (en el área de notificación)",
            "Iniciar o {0} com o Windows (na área de notificação)"), Suite);

        /// <summary>
        /// Returned unformatted; the caller supplies the time for {0}.
        /// </summary>
        public static string CheckedAt => Of("Vérifié à {0}", "Checked at {0}", "Comprobado a las {0}", "Verificado às {0}");
        public static string AllUpToDate =>
            Of("Toutes vos applis sont à jour.", "All your apps are up to date.", "Todas tus aplicaciones están al día.", "Todas as suas aplicações estão atualizadas.");
        /// <summary>
        /// Leaves five slots for the caller. {2} of {3} shows progress, and {4} follows {3}
        /// directly with no separator. Whatever fills {4} must therefore bring its own leading
        /// text, as Left does with its " · " prefix.
        /// </summary>
        public static string Downloading => Of("Téléchargement de {0} {1} : {2} sur {3}{4}",
                "Downloading {0} {1}: {2} of {3}{4}",
                "Descargando {0} {1}: {2} de {3}{4}",
                "A transferir {0} {1}: {2} de {3}{4}");
        /// <summary>
        /// {0} is a minute count filled in by the caller; the leading " · " lets it be appended to
        /// Downloading's last slot.
        /// </summary>
        public static string Left => Of(" · encore {0} min", " · {0} min left", " · faltan {0} min", " · faltam {0} min");
        public static string Verifying =>
            Of("Vérification de l'installateur…", "Checking the installer…", "Comprobando el instalador…", "A verificar o instalador…");
        /// <summary>
        /// Two slots, filled in by the caller in the same order as the first two slots of
        /// Downloading.
        /// </summary>
        public static string Installing =>
            Of("Installation de {0} {1}…", "Installing {0} {1}…", "Instalando {0} {1}…", "A instalar {0} {1}…");
        /// <summary>
        /// Done uses plural wording ("them") for a list in {0}, while DoneOne uses the singular, so
        /// the caller chooses by how many apps were installed.
        /// </summary>
        public static string Done => Of("Installé : {0}. Vous les trouverez dans le menu Démarrer.", "Installed: {0}. You will find them in the Start menu.", "Instalado: {0}. Los encontrarás en el menú Inicio.", "Instalado: {0}. Encontra-os no menu Iniciar.");
        public static string DoneOne => Of("{0} est installé. Vous le trouverez dans le menu Démarrer.", "{0} is installed. You will find it in the Start menu.", "{0} está instalado. Lo encontrarás en el menú Inicio.", "{0} está instalado. Encontra-o no menu Iniciar.");
        public static string Updated => Of("{0} est à jour (version {1}).", "{0} is up to date (version {1}).", "{0} está al día (versión {1}).", "O {0} está atualizado (versão {1}).");
        public static string ParentalRefused => Of(
            "Le contrôle parental n'a pas été installé (droits administrateur refusés).",
            "Parental control was not installed (administrator rights refused).",
            "El control parental no se ha instalado (derechos de administrador denegados).",
            "O controlo parental não foi instalado (direitos de administrador recusados).");
        public static string DryRun => Of("Essai : rien n'a été installé.", "Test run: nothing was installed.", "Prueba: no se ha instalado nada.", "Teste: nada foi instalado.");
        public static string Offline => Of(
            "Impossible de joindre caltevan.app. Vérifiez la connexion à Internet : une nouvelle tentative aura lieu toute seule.",
            "caltevan.app cannot be reached. Check the Internet connection: it will be tried again by itself.",
            "No se puede contactar con caltevan.app. Comprueba la conexión a Internet: se volverá a intentar sola.",
            "Não é possível contactar caltevan.app. Verifique a ligação à Internet: será tentado de novo automaticamente.");
        /// <summary>
        /// NotSigned and Corrupt are separate messages for two different rejections of a received
        /// file. One says it is not the file published. The other says it does not match what the
        /// release names.
        /// </summary>
        public static string NotSigned => Of(
            "Le fichier reçu n'est pas celui publié par CalteVan : il n'a pas été installé.",
            "The file received is not the one published by CalteVan: it was not installed.",
            "El archivo recibido no es el publicado por CalteVan: no se ha instalado.",
            "O ficheiro recebido não é o publicado pelo CalteVan: não foi instalado.");
        public static string DownloadFailed => Of(
            "Le téléchargement s'est interrompu plusieurs fois. Réessayez : il reprendra où il s'est arrêté.",
            "The download stopped several times. Try again: it will continue where it stopped.",
            "La descarga se ha interrumpido varias veces. Vuelve a intentarlo: continuará donde se detuvo.",
            "A transferência parou várias vezes. Tente de novo: continua onde parou.");
        public static string InstallFailed => Of(
            "L'installation n'a pas pu se terminer. Réessayez, ou utilisez les installateurs complets du site.",
            "The installation could not finish. Try again, or use the full installers from the site.",
            "La instalación no ha podido terminar. Vuelve a intentarlo o usa los instaladores completos del sitio.",
            "A instalação não pôde terminar. Tente de novo ou use os instaladores completos do site.");
        public static string Corrupt => Of(
            "Le fichier reçu ne correspond pas à celui que nomme la publication : il a été écarté.",
            "The file received does not match the one the release names: it was discarded.",
            "El archivo recibido no coincide con el que indica la publicación: se ha descartado.",
            "O ficheiro recebido não corresponde ao indicado pela publicação: foi descartado.");
        public static string NeedsTls => Of(
            "Le téléchargement n'a pas pu commencer : une connexion sécurisée (TLS) est nécessaire.",
            "The download could not start: a secure connection (TLS) is needed.",
            "La descarga no ha podido empezar: se necesita una conexión segura (TLS).",
            "A transferência não pôde começar: é necessária uma ligação segura (TLS).");
        public static string FullInstaller =>
            Of("Installateurs complets (hors ligne)", "Full installers (offline)", "Instaladores completos (sin conexión)", "Instaladores completos (offline)");
        public static string Old =>
            Of("Cette appli demande Windows 10 ou plus récent.", "This app needs Windows 10 or later.", "Esta aplicación requiere Windows 10 o posterior.", "Esta aplicação requer o Windows 10 ou mais recente.");
        /// <summary>
        /// The tray menu labels embed Suite, so they follow the assembly metadata as well as the
        /// language.
        /// </summary>
        public static string TrayOpen =>
            string.Format(Of("Ouvrir {0}", "Open {0}", "Abrir {0}", "Abrir o {0}"), Suite);
        public static string TrayQuit =>
            string.Format(Of("Quitter {0}", "Quit {0}", "Salir de {0}", "Sair do {0}"), Suite);
        public static string StaysTitle =>
            string.Format(Of("{0} reste actif", "{0} stays on", "{0} sigue activo", "O {0} continua ativo"), Suite);
        public static string StaysText => Of(
            "Il vérifie les mises à jour de vos applis depuis la zone de notification, près de l'horloge.",
            "It checks your apps' updates from the notification area, near the clock.",
            "Comprueba las actualizaciones de tus aplicaciones desde el área de notificación, junto al reloj.",
            "Verifica as atualizações das suas aplicações a partir da área de notificação, junto ao relógio.");
        /// <summary>
        /// {0} is left for the caller, as in UpdatedQuietly below, to receive the names of the apps
        /// concerned.
        /// </summary>
        public static string UpdatesReady =>
            Of("Mises à jour disponibles : {0}. Cliquez pour les installer.", "Updates available: {0}. Click to install them.", "Actualizaciones disponibles: {0}. Haz clic para instalarlas.", "Atualizações disponíveis: {0}. Clique para as instalar.");
        public static string UpdatedQuietly => Of("Mis à jour : {0}.", "Updated: {0}.", "Actualizado: {0}.", "Atualizado: {0}.");

        /// <summary>
        /// Unlike most prompts here, this one is a question, so it is meant for a confirmation
        /// dialog.
        /// </summary>
        public static string QuitAsk => string.Format(Of(
            "Une installation est en cours. Quitter {0} quand même ? Elle reprendra plus tard.",
            "An installation is under way. Quit {0} anyway? It will continue later.",
            "Hay una instalación en curso. ¿Salir de {0} de todos modos? Continuará más tarde.",
            "Está uma instalação em curso. Sair do {0} mesmo assim? Continuará mais tarde."), Suite);
        /// <summary>
        /// The apps named in this text are written out literally in every language, so they do not
        /// follow About or the metadata. Only Suite is filled in.
        /// </summary>
        public static string UninstallAsk => string.Format(Of(
            "Désinstaller {0} ? Les applis installées (CalteVan, HeyDevice…) restent sur ce PC ; elles continuent de se mettre à jour toutes seules.",
            "Uninstall {0}? The apps installed (CalteVan, HeyDevice…) stay on this PC; they keep updating themselves.",
            "¿Desinstalar {0}? Las aplicaciones instaladas (CalteVan, HeyDevice…) se quedan en este PC; siguen actualizándose solas.",
            "Desinstalar o {0}? As aplicações instaladas (CalteVan, HeyDevice…) ficam neste PC; continuam a atualizar-se sozinhas."), Suite);
        public static string Uninstalled => string.Format(Of(
            "{0} a été désinstallé.", "{0} was uninstalled.", "{0} se ha desinstalado.", "O {0} foi desinstalado."), Suite);

        /// <summary>Nom de fichier tel qu'enregistré sur le disque : chaque caractère interdit
        /// dans un nom de fichier devient '_'.</summary>
        public static string Sanitize(string file)
        {
            // The invalid characters come from the running platform; on Windows they include
            // characters such as ':', '?', '\\' and control characters. So "a:b?.exe" becomes
            // "a_b_.exe", and the name always keeps its length. A null argument throws from Select
            // before any work is done.
            var bad = System.IO.Path.GetInvalidFileNameChars();
            return new string(file.Select(c => bad.Contains(c) ? '_' : c).ToArray());
        }

        /// <summary>Taille en Mo, au format de la culture courante.</summary>
        public static string Size(long bytes)
        {
            // 1048576 is 1024 × 1024, so the value is in binary megabytes: 5,767,168 bytes gives
            // 5.5. Values under 10 keep one decimal and larger ones are rounded to a whole number,
            // so 15.4 shows "15". The under-10 test runs before rounding, so 9.96 shows "10.0",
            // not "10".
            double mb = bytes / 1048576.0;
            // Only French gets "Mo"; Spanish and Portuguese also use "MB". The unit follows the UI
            // language (Lang), while the decimal separator below follows CurrentCulture, and the
            // two can differ.
            string unit = Lang == "fr" ? "Mo" : "MB";
            return mb.ToString(mb < 10 ? "0.0" : "0", CultureInfo.CurrentCulture) + " " + unit;
        }
    }

    /// <summary>Ce que l'ordinateur possède : une appli absente, présente, ou présente une
    /// version en retard (celle que propose le site).</summary>
    internal enum AppState { NotInstalled, Installed, UpdateAvailable }
}
